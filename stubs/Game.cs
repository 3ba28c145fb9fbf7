// Stand-in for the host game's own classes that the plug-in patches and reads: plain parts that do the game's job.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace pworld.Scripts.Extensions
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component =>
            gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}

namespace Peak
{
    /// <summary>A statue of a character; its dummy shows the character's cosmetics.</summary>
    public class PetrifiedScout : MonoBehaviour
    {
        public Character spawnedFromCharacter;

        public PlayerCustomizationDummy customization;

        private void Awake() => customization = GetComponent<PlayerCustomizationDummy>();
    }
}

public enum ACHIEVEMENTTYPE
{
    NONE,
}

public class CustomizationOption : ScriptableObject
{
    public Color color;
    public Texture texture;
    public Customization.Type type;
    public ACHIEVEMENTTYPE requiredAchievement;
    public bool overrideHat;
    public int overrideHatIndex;
    public Material fitHatMaterial;
    public Material fitMaterialShoes;
    public Material fitMaterialOverrideHat;
}

/// <summary>The cosmetic options of the passport, in option order.</summary>
public class Customization : Singleton<Customization>
{
    public enum Type
    {
        Skin,
        Accessory,
        Fit,
        Hat,
    }

    public CustomizationOption[] skins = [];
    public CustomizationOption[] fits = [];
    public CustomizationOption[] hats = [];
}

public class PassportManager : MonoBehaviour
{
    public static PassportManager instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;
}

public class CharacterCustomizationData
{
    public int currentSkin;
    public int currentAccessory;
    public int currentOutfit;
    public int currentHat;
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new();
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<Player, PersistentPlayerData> playerData = [];

    public PersistentPlayerData GetPlayerData(Player player) =>
        playerData.TryGetValue(player, out PersistentPlayerData data) ? data : playerData[player] = new PersistentPlayerData();

    /// <summary>The game's way of setting a player's data: each character of that player, and each copy of it, is told.</summary>
    public void SetPlayerData(Player player, PersistentPlayerData data)
    {
        playerData[player] = data;
        foreach (CharacterCustomization customization in Object.FindObjectsByType<CharacterCustomization>(FindObjectsSortMode.None))
        {
            if ((customization.overridePhotonPlayer ?? customization.view.Owner) == player)
            {
                customization.OnPlayerDataChange(data);
            }
        }
    }
}

public class GameHandler : MonoBehaviour
{
    private static readonly Dictionary<System.Type, object> services = [];

    public static T GetService<T>() where T : new() =>
        (T)(services.TryGetValue(typeof(T), out object service) ? service : services[typeof(T)] = new T());
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;
}

public static class PlayerHandler
{
    /// <summary>The player's own character; bots are not theirs.</summary>
    public static Character GetPlayerCharacter(Player player) =>
        Object.FindObjectsByType<Character>(FindObjectsSortMode.None).FirstOrDefault(c => !c.isBot && c.view.Owner == player);
}

/// <summary>The player object behind a character.</summary>
public class CharacterPlayer(PhotonView view)
{
    public int GetActorNumber() => view.Owner.ActorNumber;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public static List<Character> AllBotCharacters = [];

    public CharacterRefs refs = new();
    public CharacterData data = new();
    public bool isBot;
    public string characterName;
    public PhotonView view;

    public PhotonView photonView => view;

    public CharacterPlayer player => new(view);

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        refs.customization = GetComponent<CharacterCustomization>();
        refs.hideTheBody = GetComponent<HideTheBody>();
        if (isBot)
        {
            AllBotCharacters.Add(this);
        }
        else if (view.Owner.IsLocal)
        {
            localCharacter = this;
        }
    }

    public class CharacterRefs
    {
        public CharacterCustomization customization;
        public HideTheBody hideTheBody;
    }

    public class CharacterData
    {
        public bool isScoutmaster;
        public bool isSkeleton;
    }
}

/// <summary>Hides a character's own body parts from its player's camera, through the materials' ghost value.</summary>
public class HideTheBody : MonoBehaviour
{
    private static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");

    public bool isShowing = true;

    public void SetShowing(Renderer renderer, float value)
    {
        foreach (Material material in renderer.materials)
        {
            material.SetFloat(VertexGhost, value);
        }
    }
}

/// <summary>The renderers of a character, a passport dummy or a cutscene copy.</summary>
public class CustomizationRefs : MonoBehaviour
{
    public Renderer[] playerHats = [];
    public Renderer[] PlayerRenderers = [];
    public Renderer skeletonRenderer;
    public MeshFilter hatShadowMeshFilter;
    public CharacterCustomization customization;

    private void Awake() => customization = GetComponent<CharacterCustomization>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSkeleton(bool active, bool isLocal)
    {
        customization._character.data.isSkeleton = active;
        skeletonRenderer.enabled = active;
        foreach (Renderer renderer in PlayerRenderers)
        {
            renderer.enabled = !active;
        }
    }
}

public class CharacterCustomization : MonoBehaviour
{
    public static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
    public static readonly int StatusColor = Shader.PropertyToID("_StatusColor");
    public static readonly int StatusGlow = Shader.PropertyToID("_StatusGlow");
    public static readonly int MainTex = Shader.PropertyToID("_MainTex");

    public CustomizationRefs refs;
    public Character _character;
    public PhotonView view;
    public Player overridePhotonPlayer;
    public bool ignorePlayerCosmetics;

    public static CharacterCustomizationData GetCustomizationData(Player player) =>
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(player).customizationData;

    public static int GetFitIndex(PersistentPlayerData data) => data.customizationData.currentOutfit;

    public static int GetAccessoryIndex(PersistentPlayerData data) => data.customizationData.currentAccessory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        refs = GetComponent<CustomizationRefs>();
        _character = GetComponent<Character>();
        view = GetComponent<PhotonView>();
    }

    /// <summary>Shows the chosen hat, or the outfit's override hat, and hides the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        CustomizationOption fit = Singleton<Customization>.Instance.fits[GetFitIndex(playerData)];
        int hat = fit.overrideHat ? fit.overrideHatIndex : playerData.customizationData.currentHat;
        for (int i = 0; i < refs.playerHats.Length; i++)
        {
            refs.playerHats[i].gameObject.SetActive(i == hat);
        }
    }

    /// <summary>The body takes the status colour and glow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PulseStatus(Color c, float intensity = 1f)
    {
        foreach (Material material in refs.PlayerRenderers.SelectMany(r => r.materials))
        {
            material.SetColor(StatusColor, c);
            material.SetFloat(StatusGlow, intensity);
        }
    }
}

/// <summary>The passport's (or a statue's) preview of a player.</summary>
public class PlayerCustomizationDummy : MonoBehaviour
{
    public CustomizationRefs refs;

    private void Awake() => refs = GetComponent<CustomizationRefs>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDummy(Player player = null)
    {
        CharacterCustomizationData data = CharacterCustomization.GetCustomizationData(player ?? PhotonNetwork.LocalPlayer);
        CustomizationOption fit = Singleton<Customization>.Instance.fits[data.currentOutfit];
        SetPlayerColor(data.currentSkin);
        SetPlayerHat(fit.overrideHat ? fit.overrideHatIndex : data.currentHat);
    }

    public void SetPlayerHat(int index)
    {
        for (int i = 0; i < refs.playerHats.Length; i++)
        {
            refs.playerHats[i].gameObject.SetActive(i == index);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerColor(int index)
    {
        Color skin = Singleton<Customization>.Instance.skins[index].color;
        foreach (Material material in refs.PlayerRenderers.SelectMany(r => r.materials))
        {
            material.SetColor(CharacterCustomization.SkinColor, skin);
        }
    }
}

/// <summary>The ending: cutscene copies of the scouts.</summary>
public class PeakHandler : MonoBehaviour
{
    public CustomizationRefs firstCutsceneScout;
    public CustomizationRefs[] cutsceneScoutRefs = [];
    public CustomizationRefs[] finalCutsceneScoutRefs = [];

    /// <summary>Puts each character's hat, as it shows, on its cutscene copies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCosmetics(List<Character> characters)
    {
        for (int i = 0; i < characters.Count; i++)
        {
            if (i == 0)
            {
                Dress(firstCutsceneScout, characters[i]);
            }

            if (i < cutsceneScoutRefs.Length)
            {
                Dress(cutsceneScoutRefs[i], characters[i]);
            }

            if (i < finalCutsceneScoutRefs.Length)
            {
                Dress(finalCutsceneScoutRefs[i], characters[i]);
            }
        }
    }

    private static void Dress(CustomizationRefs copy, Character character)
    {
        Renderer[] hats = character.refs.customization.refs.playerHats;
        for (int i = 0; i < copy.playerHats.Length && i < hats.Length; i++)
        {
            copy.playerHats[i].gameObject.SetActive(hats[i].gameObject.activeSelf);
            copy.playerHats[i].SetMaterials(hats[i].materials.ToList());
        }
    }
}
