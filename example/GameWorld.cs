/*
 * Builds the scene the example runs in. The constructor makes every material and two inactive
 * objects: the passport, with its cosmetic option lists, and GameUtils, with a PhotonView. Wake
 * activates them, so their Awake methods run only after everything is filled in. Characters and
 * dummies are built in the same order: an inactive root gets its components and a body from
 * AddBody, and is then activated so that each Awake finds its sibling components.
 */
using System.Linq;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HolidayHat.Example;

/// <summary>
/// The small game world that the host builds from the stand-ins: the passport with its vanilla hats,
/// outfits and skins, the GameUtils object with its PhotonView, characters, passport dummies, statues
/// and the ending's cutscene copies.
/// </summary>
public class GameWorld
{
    /// <summary>
    /// The passport offers hats 0 to 39, and hatMaterials holds two more after them. Index 40 is
    /// the hat the cargo outfit forces.
    /// </summary>
    public const int VanillaHatCount = 40;

    public const string HatBonePath = "Armature/Hip/Mid/AimJoint/Torso/Head/Hat";

    public const int HatLayer = 9;

    private readonly Shader shader = new("W/Character");
    /// <summary>
    /// Holds forty-two materials in hat-index order. AddBody makes hat renderer i from entry i, so
    /// an index means the same hat on every body.
    /// </summary>
    private readonly Material[] hatMaterials;
    private readonly Material body, skeleton, shadow, stone;

    public readonly Customization customization;
    public readonly GameObject passport = new("Passport");
    public readonly GameObject gameUtils = new("GameUtils");

    public GameWorld()
    {
        // Example: i = 7 gives M_Hat_07, i = 40 gives M_OverrideHat_0 and i = 41 gives
        // M_OverrideHat_1.
        hatMaterials = Enumerable.Range(0, VanillaHatCount + 2).Select(i => NewMaterial(i < VanillaHatCount ? $"M_Hat_{i:00}" : $"M_OverrideHat_{i - VanillaHatCount}")).ToArray();
        body = NewMaterial("M_Body");
        skeleton = NewMaterial("M_Skeleton");
        skeleton.SetColor("_BaseColor", new Color(0.9f, 0.88f, 0.8f));
        shadow = NewMaterial("M_HatShadow");
        stone = NewMaterial("M_Stone");
        stone.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f));

        // The passport stays inactive while its components are added and filled. That way
        // Customization's Awake, which sets the Customization singleton instance, and
        // PassportManager's Awake both wait for Wake.
        passport.SetActive(false);
        customization = passport.AddComponent<Customization>();
        customization.hats = Enumerable.Range(0, VanillaHatCount).Select(i => Option($"Hat_{i:00}", Color.white)).ToArray();
        // Skin index 0 is peach, 1 is brown and 2 is blue. A dummy's SetPlayerColor writes the
        // chosen option's colour to the body.
        customization.skins = [Option("Skin_Peach", new Color(0.89f, 0.62f, 0.47f)), Option("Skin_Brown", new Color(0.55f, 0.36f, 0.24f)), Option("Skin_Blue", new Color(0.3f, 0.5f, 0.9f))];
        // The scout outfit brings its own hat and shoe materials but sets no override, so its
        // wearer still shows the chosen hat.
        CustomizationOption scout = Option("Fit_Scout", Color.white);
        scout.fitHatMaterial = NewMaterial("M_Scout_Hat");
        scout.fitHatMaterial.SetColor("_BaseColor", new Color(0.2f, 0.4f, 0.2f));
        scout.fitHatMaterial.SetTexture("_MainTex", new Texture2D(1, 1) { name = "T_Scout_Hat" });
        scout.fitMaterialShoes = NewMaterial("M_Scout_Shoes");
        scout.fitMaterialShoes.SetColor("_Tint", new Color(0.8f, 0.8f, 0.8f));
        scout.fitMaterialShoes.SetTexture("_MainTex", new Texture2D(1, 1) { name = "T_Scout_Shoes" });
        CustomizationOption cargo = Option("Fit_Cargo", Color.white);
        // Example: with outfit 1 and hat 5 chosen, OnPlayerDataChange and UpdateDummy show hat 40
        // instead of hat 5.
        cargo.overrideHat = true;
        cargo.overrideHatIndex = VanillaHatCount;
        cargo.fitMaterialOverrideHat = hatMaterials[VanillaHatCount];
        customization.fits = [scout, cargo];
        passport.AddComponent<PassportManager>();

        gameUtils.SetActive(false);
        gameUtils.AddComponent<PhotonView>();
        gameUtils.AddComponent<GameUtils>();
    }

    /// <summary>The game's objects wake: the GameUtils object, then the passport.</summary>
    public void Wake()
    {
        gameUtils.SetActive(true);
        passport.SetActive(true);
    }

    public PhotonView View => gameUtils.GetComponent<PhotonView>();

    /// <summary>
    /// A non-null copyOf makes a bot copy. Character.Awake then adds it to AllBotCharacters instead
    /// of making it the local character, and PlayerHandler.GetPlayerCharacter skips it.
    /// SetPlayerData reaches it through overridePhotonPlayer, with the copied player's data.
    /// </summary>
    public Character SpawnCharacter(string name, Player owner, Player copyOf = null)
    {
        var root = new GameObject(name);
        // The root stays inactive until everything is added. The Awake methods of Character and
        // CustomizationRefs look up sibling components and read isBot, which would still be
        // missing if they woke as each component was added.
        root.SetActive(false);
        // A non-bot needs an owner, because Character.Awake reads view.Owner.IsLocal.
        root.AddComponent<PhotonView>().Owner = owner;
        var character = root.AddComponent<Character>();
        character.characterName = name;
        character.isBot = copyOf != null;
        root.AddComponent<CustomizationRefs>();
        root.AddComponent<HideTheBody>();
        root.AddComponent<CharacterCustomization>().overridePhotonPlayer = copyOf;
        AddBody(root);
        root.SetActive(true);
        return character;
    }

    /// <summary>A passport dummy, or the dummy of a statue of that character.</summary>
    public PlayerCustomizationDummy CreateDummy(string name, Character statueOf = null)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        if (statueOf != null)
        {
            var statue = new GameObject("Statue");
            statue.transform.SetParent(root.transform, false);
            for (int i = 0; i < 5; i++)
            {
                AddPart(statue.transform, $"StatuePart_{i}", stone);
            }

            // This is added before the dummy, yet its Awake still finds it, because both wake only
            // when the root is activated.
            root.AddComponent<PetrifiedScout>().spawnedFromCharacter = statueOf;
        }

        root.AddComponent<CustomizationRefs>();
        var dummy = root.AddComponent<PlayerCustomizationDummy>();
        AddBody(root);
        root.SetActive(true);
        return dummy;
    }

    /// <summary>
    /// Example: scouts = 3 gives one first copy plus three in each list, seven copies in all.
    /// </summary>
    public PeakHandler CreatePeakHandler(int scouts)
    {
        var handler = new GameObject("PeakHandler").AddComponent<PeakHandler>();
        handler.firstCutsceneScout = CreateCutsceneScout("FirstCutsceneScout");
        handler.cutsceneScoutRefs = Enumerable.Range(0, scouts).Select(i => CreateCutsceneScout($"CutsceneScout_{i}")).ToArray();
        handler.finalCutsceneScoutRefs = Enumerable.Range(0, scouts).Select(i => CreateCutsceneScout($"FinalCutsceneScout_{i}")).ToArray();
        return handler;
    }

    /// <summary>
    /// The root is active, so CustomizationRefs wakes at once. With no CharacterCustomization here,
    /// its customization field stays null.
    /// </summary>
    public CustomizationRefs CreateCutsceneScout(string name)
    {
        var root = new GameObject(name);
        var refs = root.AddComponent<CustomizationRefs>();
        AddBody(root);
        return refs;
    }

    /// <summary>The name of the one hat that shows, or "no hat".</summary>
    public static string ShownHat(CustomizationRefs refs) => refs.playerHats.FirstOrDefault(h => h.gameObject.activeSelf)?.name ?? "no hat";

    /// <summary>
    /// Needs a CustomizationRefs already on the root, as every caller adds one first; without it,
    /// the assignments below throw.
    /// </summary>
    private void AddBody(GameObject root)
    {
        var refs = root.GetComponent<CustomizationRefs>();
        Transform bone = root.transform;
        foreach (string part in HatBonePath.Split('/'))
        {
            var child = new GameObject(part);
            child.transform.SetParent(bone, false);
            bone = child.transform;
        }

        bone.gameObject.layer = HatLayer;
        // Dropping the first two characters turns M_Hat_00 into Hat_00. The order is kept, so
        // playerHats[i] is hat i.
        refs.playerHats = hatMaterials.Select(m => AddPart(bone, m.name[2..], m)).ToArray();
        foreach (Renderer hat in refs.playerHats)
        {
            // All hats start hidden. A hat shows only once OnPlayerDataChange, SetPlayerHat or
            // PeakHandler.Dress picks it.
            hat.gameObject.SetActive(false);
        }

        refs.PlayerRenderers = [AddPart(root.transform, "Body", body)];
        refs.skeletonRenderer = AddPart(root.transform, "Skeleton", skeleton);
        refs.skeletonRenderer.enabled = false;
        refs.hatShadowMeshFilter = AddPart(root.transform, "HatShadow", shadow).GetComponent<MeshFilter>();
    }

    private static Renderer AddPart(Transform parent, string name, Material material)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.SetMaterials([material]);
        return renderer;
    }

    private Material NewMaterial(string name) => new(shader) { name = name };

    private static CustomizationOption Option(string name, Color color)
    {
        var option = ScriptableObject.CreateInstance<CustomizationOption>();
        option.name = name;
        option.color = color;
        option.texture = new Texture2D(1, 1) { name = name + "Icon" };
        return option;
    }
}
