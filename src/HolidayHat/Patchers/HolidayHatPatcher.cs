/*
 * Adds holiday hat options to the game's customization list and builds matching hat renderers on
 * characters and passport dummies through Harmony patches. It then picks the hat each player shows
 * and restyles its materials. The PassportManager.Awake postfix appends the options and records
 * the hat indices, including MinHatIndex and MaxHatIndex. The CharacterCustomization.Awake postfix
 * and the UpdateDummy prefix insert a placeholder and one renderer per hat prefab ahead of the
 * last two playerHats entries, since option indices later index playerHats directly. Data changes,
 * skeleton toggles and dummy updates swap the Holiday_Hat choice for the dated hat and recolor it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DG.Tweening;
using HarmonyLib;
using HolidayHat.Extensions;
using HolidayHat.Compatibility;
using HolidayHat.Utilities;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using BepInEx.Logging;
using HolidayHat.Behaviour;
using Object = UnityEngine.Object;
using pworld.Scripts.Extensions;

namespace HolidayHat.Patchers;

/// <summary>
/// Holds static state only: the cached shader property IDs and the last dummy whose hat array was
/// extended. Every patch reads the hat indices and prefab list kept on HolidayHatPlugin.
/// </summary>
public static class HolidayHatPatcher {
    
    public static bool dummyPatched;
    
    /// <summary>
    /// Shader property names are turned into integer IDs once, so the many per-material Get and Set
    /// calls below skip a string lookup each time.
    /// </summary>
    private static readonly int UseSkinTone = Shader.PropertyToID("_UseSkinTone");
    private static readonly int HueStr      = Shader.PropertyToID("_HueStr");
    private static readonly int HueShifts   = Shader.PropertyToID("_HueShifts");
    private static readonly int BaseColor   = Shader.PropertyToID("_BaseColor");
    
    /// <summary>
    /// Lets the UpdateDummy prefix extend a dummy's playerHats only when the dummy differs from the
    /// previous one. Extending the same dummy twice would insert a second placeholder and a second
    /// set of hats.
    /// </summary>
    private static PlayerCustomizationDummy? lastModifiedDummy;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Transform? GetHatObject(Transform baseHat) {
        // Characters have either a plain Hip bone or a "Hip (RIGIDBODY)" bone, so both paths are
        // tried. The result is null when neither exists, and every caller here dereferences it
        // with the null-forgiving operator.
        return baseHat.Find("Armature/Hip/Mid/AimJoint/Torso/Head/Hat") ??
               baseHat.Find("Armature/Hip (RIGIDBODY)/Mid/AimJoint/Torso/Head/Hat");
    }

    /// <summary>
    /// Registers a new hat option in the customization system.
    /// </summary>
    /// <param name="customization">The Customization instance that will store the hat option.</param>
    /// <param name="name">The unique name for the hat option (used for lookup and debugging).</param>
    /// <param name="icon">The texture displayed in the customization UI for this hat.</param>
    public static bool CreateHatOption(Customization customization, string name, Texture2D icon) {
        // A name already in the list leaves the array untouched and returns false.
        // PassportManagerAwakePostfix ignores this result and reads hats.Length - 1 straight after
        // each call.
        if (Array.Exists(customization.hats, hat => hat.name == name)) {
            HolidayHatPlugin.Log.LogWarning("Trying to add " + name + " a second time.");
            return false;
        }

        // The option is created at runtime as a ScriptableObject instance, not loaded from an
        // asset, and it is filled in field by field below.
        var newHat = ScriptableObject.CreateInstance<CustomizationOption>();
        newHat.color = Color.white;
        newHat.name = name;
        newHat.texture = icon;
        newHat.type = (Customization.Type)50;
        newHat.requiredAchievement = ACHIEVEMENTTYPE.NONE;
        // AddToArray returns a new array with the option appended, so the new option always sits
        // at index hats.Length - 1 right after this line.
        customization.hats = customization.hats.AddToArray(newHat);
        HolidayHatPlugin.Log.LogDebug($"Added Hat Option {name} in PassportManager @ {customization.hats.Length - 1}!");
        return true;
    }

    /// <summary>
    /// Postfix patch for <see cref="PassportManager.Awake"/>.
    /// Registers all holiday hat options with the game's Customization system and calculates
    /// which hats should automatically rotate based on real-world dates.
    /// </summary>
    /// <param name="__instance">The PassportManager instance being initialized.</param>
    [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.Awake))]
    [HarmonyPostfix]
    [HarmonyBefore(["hatmaker1.hats", "hatmaker2.smorehats", "unknown.flarebits-who_up_pea-ing_their_king-moremustommats", "hatmaker3.BigHamHats", 
        "hatmaker4.crumphats", "my.hatmaker5.MyMousyWig", "hatmaker3.HatEmporium", "BobaHats", "hatmaker6.toomanyhats", "MoreCustomizations"])]
    public static void PassportManagerAwakePostfix(PassportManager __instance) {
        HolidayHatPlugin.Log.LogInfo("INIT PASPORT");
        HolidayHatPlugin.Log.LogDebug("Adding Holiday Hat option...");
        // This calendar is passed to the weekday helpers that work out the movable dates below.
        var gregCal = new System.Globalization.GregorianCalendar();
        // The Customization component lives on the same GameObject as the PassportManager being
        // patched.
        Customization customization = __instance.GetComponent<Customization>();

        // Holiday_Hat is the one generic option. Its index is stored so the other patches can spot
        // it and replace it with whichever dated hat GetHatOrDefault returns.
        CreateHatOption(customization, "Holiday_Hat", HolidayHatPlugin.HolidayHatIcon);
        HolidayHatPlugin.HolidayHatCosmeticIndex = customization.hats.Length - 1;
        
        // Each concrete hat follows the same three steps. The option is appended, its index is
        // tied to a date of the current year through SetHatIndex, and the index is recorded under
        // the hat's name through SetHatLookup.
        CreateHatOption(customization, "PartyHat", HolidayHatPlugin.PartyHatIcon);
        HolidayHatPlugin.SetHatIndex(new DateTime(DateTime.Today.Year, 1, 1), customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("PartyHat", customization.hats.Length - 1);
        // MinHatIndex marks the first concrete holiday hat. When all ten options are added,
        // Holiday_Hat sits one below it and is left out of the Min..Max range that
        // IsWearingCustomHolidayHat tests.
        HolidayHatPlugin.MinHatIndex = customization.hats.Length - 1;
        
        CreateHatOption(customization, "HeartArrowHeadHat", HolidayHatPlugin.HeartArrowHeadHatIcon);
        HolidayHatPlugin.SetHatIndex(new DateTime(DateTime.Today.Year, 2, 14), customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("HeartArrowHeadHat", customization.hats.Length - 1);
            
        CreateHatOption(customization, "StPatrickHat", HolidayHatPlugin.StPatrickHatIcon);
        HolidayHatPlugin.SetHatIndex(new DateTime(DateTime.Today.Year, 3, 17), customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("StPatrickHat", customization.hats.Length - 1);
            
        CreateHatOption(customization, "FishHat", HolidayHatPlugin.FishHatIcon);
        HolidayHatPlugin.SetHatIndex(new DateTime(DateTime.Today.Year, 4, 1), customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("FishHat", customization.hats.Length - 1);

        // Easter moves from year to year, so its date is computed for DateTime.Today.Year and not
        // fixed like the others.
        var easterDate = HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year);
        CreateHatOption(customization, "BunnyEars", HolidayHatPlugin.BunnyEarsIcon);
        HolidayHatPlugin.SetHatIndex(easterDate, customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("BunnyEars", customization.hats.Length - 1);
        
        // GetMondayOfMonth is called for months 5 and 9. Both results are given the HardHat index
        // below, which shows that one option can be tied to several dates.
        var mondayMay = HolidayHatPlugin.GetMondayOfMonth(DateTime.Today.Year, 5, 1, gregCal);
        var mondaySept = HolidayHatPlugin.GetMondayOfMonth(DateTime.Today.Year, 9, 1, gregCal);
        CreateHatOption(customization, "HardHat", HolidayHatPlugin.HardHatIcon);
        HolidayHatPlugin.SetHatIndex(mondayMay, customization.hats.Length - 1);
        HolidayHatPlugin.SetHatIndex(mondaySept, customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("HardHat", customization.hats.Length - 1);
        
        // PilgrimHat is likewise tied to two computed dates: a Thursday from month 11 and a Monday
        // from month 10.
        var fourthThursNov = HolidayHatPlugin.GetThursdayOfMonth(DateTime.Today.Year, 11, 4, gregCal);
        var secondMondayOct = HolidayHatPlugin.GetMondayOfMonth(DateTime.Today.Year, 10, 2, gregCal);
        CreateHatOption(customization, "PilgrimHat", HolidayHatPlugin.PilgrimHatIcon);
        HolidayHatPlugin.SetHatIndex(fourthThursNov, customization.hats.Length - 1);
        HolidayHatPlugin.SetHatIndex(secondMondayOct, customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("PilgrimHat", customization.hats.Length - 1);
        
        CreateHatOption(customization, "SantaHat", HolidayHatPlugin.SantaHatIcon);
        HolidayHatPlugin.SetHatIndex(new DateTime(DateTime.Today.Year, 12, 25), customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("SantaHat", customization.hats.Length - 1);
            
        // Ribbon gets the day after SantaHat's date. Since it is appended last, its index becomes
        // MaxHatIndex.
        CreateHatOption(customization, "Ribbon", HolidayHatPlugin.RibbonHatIcon);
        HolidayHatPlugin.SetHatIndex(new DateTime(DateTime.Today.Year, 12, 26), customization.hats.Length - 1);
        HolidayHatPlugin.SetHatLookup("Ribbon", customization.hats.Length - 1);
        HolidayHatPlugin.MaxHatIndex = customization.hats.Length - 1;
        
        // Outfits that force a hat have their forced index moved up by customHolidayHats.Count +
        // 1, which is the placeholder plus one renderer per prefab inserted into each playerHats
        // array. With nine prefabs, an override index of 5 becomes 15.
        foreach (var fit in customization.fits) {
            if (fit.overrideHat) {
                // Shift pre-existing hats overrides to avoid overriding our own
                fit.overrideHatIndex += HolidayHatPlugin.customHolidayHats.Count + 1;
            }
        }

    }

    /// <summary>
    /// Ensures the destination character has all hat renderers.
    /// Many mods separately call SetCosmetics for crew cutscenes. We should be good
    /// but an extra check never hurt anyone, right?
    /// </summary>
    private static bool syncHats(CustomizationRefs dst, CustomizationRefs? src = null) {
        // With no source given, the local character's refs become the template. When there is no
        // local character or it has no CharacterCustomization, the method logs and returns false,
        // leaving dst untouched.
        if (src == null) {
            var character = Character.localCharacter;
            if (character is not null && character.TryGetComponent<CharacterCustomization>(out var characterCustomization)) {
                src = characterCustomization.refs;
            }
            else {
                HolidayHatPlugin.Log.LogError("CharacterCustomization component is missing.");
                return false;
            }
        }
        var sh = src.playerHats;
        var dh = dst.playerHats;

        // yay quick exits
        if (sh.Length == dh.Length) return true;

        // The first destination renderer provides the layer for the copies. An empty array, or a
        // destroyed first entry (Unity's implicit bool is false), ends the sync with false.
        var firstDst = dh.FirstOrDefault();
        if (!firstDst) {
            HolidayHatPlugin.Log.LogError("Cannot find renderer in dst");
            return false;
        }
        var layer = firstDst.gameObject.layer;
        var source = GetHatObject(src.transform)!;
        var parent = GetHatObject(dst.transform)!;

        var added = new List<Renderer>();
        // The last two entries of each array are left out so that only the hats before them are
        // compared and copied. Both arrays need at least two entries for these ranges.
        var existing = sh[..^2];
        var existingDst = dh[..^2];

        // Only the source hats past the destination's count are copied. With a 30-entry source and
        // a 20-entry destination, existing holds 28 entries and existingDst holds 18, so source
        // indices 18 to 27 are cloned (ten hats).
        for (var i = existingDst.Length; i < existing.Length; i++) {
            // The loop climbs from the renderer to the direct child of the source Hat bone. That
            // way the whole hat object, including any nested children, is cloned and not just the
            // renderer's own object.
            var tr = existing[i].transform;
            while (tr.parent != source) tr = tr.parent;

            // worldPositionStays is false, so the clone keeps its local pose relative to the
            // destination Hat bone and lines up the same way it does on the source.
            var newHat = Object.Instantiate(tr.gameObject, parent, false);
            newHat.name = tr.name;

            // Only the first renderer found, inactive ones included, is re-layered and listed.
            // Other child renderers keep the layer they were cloned with.
            var rend = newHat.GetComponentInChildren<Renderer>(true);
            rend.gameObject.layer = layer;

            added.Add(rend);
        }

        // preserve original order
        var orderedOld = dst.playerHats[^2..];
        var prefix     = dst.playerHats[..^2];
        dst.playerHats = prefix.AddRangeToArray(added.ToArray()).AddRangeToArray(orderedOld);

        return true;
    }
    
    /// <summary>
    /// Before the game applies cosmetics to the cutscene scouts, each scout's hat array is filled
    /// out to match the local character's. A failure is only logged, and the remaining scouts are
    /// still synced.
    /// </summary>
    [HarmonyPatch(typeof(PeakHandler), nameof(PeakHandler.SetCosmetics))]
    [HarmonyPrefix]
    public static void PeakHandlerSetCosmeticsPrefix(PeakHandler __instance, List<Character> characters) {
        if (!syncHats(__instance.firstCutsceneScout)) {
            HolidayHatPlugin.Log.LogError("Something went wrong [firstCutsceneScout]...");
        }
        for (var i = 0; i < __instance.cutsceneScoutRefs.Count(); i++) {
            if (!syncHats(__instance.cutsceneScoutRefs[i])) {
                HolidayHatPlugin.Log.LogError($"Something went wrong [cutsceneScoutRefs-{i}]...");
            }
        }
        for (var i = 0; i < __instance.finalCutsceneScoutRefs.Count(); i++) {
            if (!syncHats(__instance.finalCutsceneScoutRefs[i])) {
                HolidayHatPlugin.Log.LogError($"Something went wrong [finalCutsceneScoutRefs-{i}]...");
            }
        }
    }

    /// <summary>
    /// After the game flashes a status color, the same color and glow are applied to every material
    /// of a Bunny or Fish holiday hat, including inactive children. Each glow is tweened back to 0
    /// over half a second.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.PulseStatus))]
    [HarmonyPostfix]
    public static void PulseStatusPostfix(CharacterCustomization __instance, Color c, float intensity = 1f) {
        if (__instance._character) {
            // overridePhotonPlayer, when set, takes priority over the view owner as the player
            // whose customization decides the hat.
            var p = __instance.overridePhotonPlayer ?? __instance._character.view.Owner;
            CharacterCustomizationData d = CharacterCustomization.GetCustomizationData(p);
            int outfit = d.currentOutfit;
            int currentHat = d.currentHat;
            // If this outfit overrides the hat, we make the patch recognize the new hat index
            if (Singleton<Customization>.Instance.fits[outfit].overrideHat)
                currentHat = Singleton<Customization>.Instance.fits[outfit].overrideHatIndex;
            // The generic Holiday_Hat index is swapped for the dated hat before the range test, so
            // the glow reaches the hat actually shown.
            if (currentHat == HolidayHatPlugin.HolidayHatCosmeticIndex)
                currentHat = HolidayHatPlugin.GetHatOrDefault(p);

            if (IsWearingCustomHolidayHat(currentHat)) {
                // Only hats whose object name starts with Bunny or Fish get the glow; the other
                // holiday hats are left as they are.
                if (__instance.refs.playerHats[currentHat].name.StartsWith("Bunny") || __instance.refs.playerHats[currentHat].name.StartsWith("Fish")) {
                    var renderers = __instance.refs.playerHats[currentHat].gameObject.GetComponentsInChildren<Renderer>(true);
                    foreach (var renderer in renderers) {
                        for (var j = 0; j < renderer.materials.Length; j++) {
                            renderer.materials[j].SetColor(CharacterCustomization.StatusColor, c);
                            renderer.materials[j].SetFloat(CharacterCustomization.StatusGlow, intensity);
                            renderer.materials[j].DOFloat(0f, CharacterCustomization.StatusGlow, 0.5f);
                        }
                    }
                }
            }
        }
    }
    
    [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.OnPlayerDataChange))]
    [HarmonyPostfix]
    [HarmonyAfter(["hatmaker1.hats", "hatmaker2.smorehats", "unknown.flarebits-who_up_pea-ing_their_king-moremustommats", "hatmaker3.BigHamHats", 
        "hatmaker4.crumphats", "my.hatmaker5.MyMousyWig", "hatmaker3.HatEmporium", "BobaHats", "hatmaker6.toomanyhats", "MoreCustomizations"])]
    public static void CharacterCustomizationPlayerDataChangedPostfix(CharacterCustomization __instance, PersistentPlayerData playerData) {
        // Without a first player renderer, the character is only logged. This check runs before
        // any branch reads the character's data.
        if (__instance.refs.PlayerRenderers[0] != null) {
            // The bot check comes first so that a bot copying a player is restyled from the copied
            // player's data and not from the view owner's.
            if (__instance._character.isBot && __instance.overridePhotonPlayer is not null) {
                HolidayHatPlugin.Log.LogDebug("Received character changes for Bot copy of " + __instance.overridePhotonPlayer.NickName);
                UpdateHolidayHat(__instance, playerData, __instance.overridePhotonPlayer);
            }
            else if (!__instance._character.data.isScoutmaster && !__instance.ignorePlayerCosmetics ) {
                HolidayHatPlugin.Log.LogDebug("Received character changes for " + __instance.view.Owner.NickName);
                UpdateHolidayHat(__instance, playerData, __instance.view.Owner);
            }
            else if(__instance._character.data.isScoutmaster) {
                HolidayHatPlugin.Log.LogDebug("Bot is SCOUTMASTER. Skipping...");
            }
            else if (__instance.ignorePlayerCosmetics) {
                HolidayHatPlugin.Log.LogDebug("Ignoring player cosmetics. Skipping...");
            }
        }
        else
            HolidayHatPlugin.Log.LogWarning("Can't receive changes for " + (__instance._character.isBot
                ? (__instance.overridePhotonPlayer != null ? "Copy of " + __instance.overridePhotonPlayer.NickName : __instance.view.Owner.NickName) + "(BOT)": __instance.view.Owner.NickName)
                + ". No renderers are present.");
    }
    
    /// <summary>
    /// Runs once per character as it wakes. It inserts a placeholder renderer for the Holiday_Hat
    /// option, then one hidden renderer per hat prefab, all before the last two playerHats entries.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.Awake))]
    [HarmonyPostfix]
    [HarmonyBefore(["hatmaker1.hats", "hatmaker2.smorehats", "unknown.flarebits-who_up_pea-ing_their_king-moremustommats", "hatmaker3.BigHamHats", 
        "hatmaker4.crumphats", "my.hatmaker5.MyMousyWig", "hatmaker3.HatEmporium", "BobaHats", "hatmaker6.toomanyhats", "MoreCustomizations"])]
    public static void CharacterCustomizationAwakePostfix(CharacterCustomization __instance) {
        Transform hatObject = GetHatObject(__instance.refs.transform)!;

        string characterName = __instance.overridePhotonPlayer != null ? __instance._character.characterName + " (copy of " + __instance.overridePhotonPlayer.NickName + ")" : __instance._character.characterName;

        // it's added at the end, so they colide with other mods; we need to insert them BEFORE
        Renderer[] beforeHats = __instance.refs.playerHats[^2..];
        Renderer[] originalHats = __instance.refs.playerHats[..^2];

        // The placeholder is a clone of the first vanilla hat with the same parent and local pose.
        // It gives the Holiday_Hat option's index a real renderer to toggle.
        GameObject placeholder = Object.Instantiate(originalHats[0].gameObject, originalHats[0].transform.parent, false);
        placeholder.name = "HolidayHatPlaceholder";
        placeholder.transform.SetLocalPositionAndRotation(originalHats[0].transform.localPosition, originalHats[0].transform.localRotation);
        
        __instance.refs.playerHats = originalHats.AddToArray(placeholder.GetComponent<Renderer>()).AddRangeToArray(beforeHats);
        
        HolidayHatPlugin.Log.LogInfo($"Inserted Hat '{placeholder.name}' @ [{originalHats.Length+1}] for {characterName}!");
        
        for (var index = 0; index < HolidayHatPlugin.customHolidayHats.Count; index++) {
            GameObject hatPrefab = HolidayHatPlugin.customHolidayHats[index];

            // worldPositionStays is true here, but the local position, rotation and scale are
            // overwritten further down. That makes the prefab's own world placement act as an
            // offset from the Hat bone.
            GameObject hatObj = Object.Instantiate(hatPrefab, hatObject, true);
            // Every child is moved to the Hat bone's layer so the hat renders wherever the
            // character's own hats render.
            SetLayerRecursively(hatObj.transform, hatObject.gameObject.layer);
            hatObj.name = HolidayHatPlugin.CleanedName(hatObj.name);

            // The first renderer, in depth-first order with inactive ones included, becomes this
            // hat's playerHats entry. For Fish, its first child holds the bones renderer that
            // UpdateHolidayHat toggles.
            Renderer renderer = hatObj.GetComponentsInChildren<Renderer>(true)[0];

            // Unity being poorly coded, it overwrites ALL MATERIAL'S SHADERS via the shaders
            // when you instantiate a material for some unknown reason.
            // So we restore to the original shader, then instantiate the material.
            // Else, crash.
            
            foreach (Renderer childRenderer in hatObj.GetComponentsInChildren<Renderer>(true)) {
                Material[] materials = childRenderer.materials;
                for (int i = 0, len = materials.Length; i < len; i++) {
                    materials[i].shader = Shader.Find(materials[i].shader.name);
                    materials[i] = Object.Instantiate(materials[i]);
                }
                // The copied materials are written back so that each character owns its hat
                // materials. Later edits in UpdateHolidayHat then affect only this character.
                childRenderer.SetMaterials(materials.ToList());
            }
                
            HolidayHatPlugin.Log.LogDebug(
                    $"Adding Hat '{hatObj.name}' for {characterName}...");
            
            Transform prefabTransform = hatPrefab.transform;

            // The prefab's world position and rotation are assigned as local values under the Hat
            // bone, along with its local scale.
            hatObj.transform.localPosition = prefabTransform.position;
            hatObj.transform.localRotation = prefabTransform.rotation;
            hatObj.transform.localScale = prefabTransform.localScale;

            // New hats start hidden; UpdateHolidayHat turns on only the active entry for the
            // chosen index.
            hatObj.SetActive(false);
            
            // The array grows on every pass, so the two trailing entries are split off again each
            // time. The hats thus land in prefab order right after the placeholder. With 20
            // vanilla entries, the placeholder goes to index 18, the first hat to 19 and so on.
            beforeHats = __instance.refs.playerHats[^2..];
            originalHats = __instance.refs.playerHats[..^2];
            __instance.refs.playerHats = originalHats.AddToArray(renderer).AddRangeToArray(beforeHats);
            
            HolidayHatPlugin.Log.LogInfo($"Inserted Hat '{hatObj.name}' @ [{originalHats.Length+1}] for {characterName}!");
        }
    }
    
    /// <summary>
    /// Prepares the hat's correct material for when its shown on the character.
    /// </summary>
    /// <param name="ms">Materials to replace.</param>
    /// <param name="playerData">Player Data for the holiday hat.</param>
    /// <param name="hatP">Prototype hat object.</param>
    private static void SetHatMaterial(Material[] ms, PersistentPlayerData playerData, GameObject hatP, bool isSkel = false, bool isLocal = false) {
        // Edits ms in place and assigns nothing, so callers must pass the result to SetMaterials.
        // Bunny needs at least three slots, and slot 0 holds the nose.
        if (hatP.name.StartsWith("Bunny")) {    // the hat is the ears for the Rabbit Ears
            var accessoryIndex = CharacterCustomization.GetAccessoryIndex(playerData);

            // The bunny hat also has a nose, we need to make sure to not show that.
            if (accessoryIndex == 17 || isSkel) {
                // Disable Nose
                HolidayHatPlugin.Log.LogDebug("Hiding bunny nose!");
                // A skeleton, or accessory index 17, gets the no-render material in the nose slot.
                ms[0] = HolidayHatPlugin.NoRenderMaterial;
            }
            else {
                HolidayHatPlugin.Log.LogDebug("Showing bunny nose!");
                // Otherwise the nose slot reuses the slot 2 material instance, so both slots share
                // one material.
                ms[0] = ms[2];
            }

            // For the local player, _VertexGhost is set to 100 on the first three slots. When the
            // nose shares slot 2, that material is set twice.
            if (isLocal) {
                ms[0].SetFloat("_VertexGhost", 100f);
                ms[1].SetFloat("_VertexGhost", 100f);
                ms[2].SetFloat("_VertexGhost", 100f);
            }
        }
        else if(hatP.name.StartsWith("Pilgrim")) {
            var shoeMaterial = Singleton<Customization>.Instance.fits[playerData.customizationData.currentOutfit]
                .fitMaterialShoes;
            var fitHatMaterial =
                Singleton<Customization>.Instance.fits[playerData.customizationData.currentOutfit].fitHatMaterial;
            // The Pilgrim band (slot 1) follows the outfit's shoe material. If there is none, or
            // its name ends in Castaway, the default pilgrim material is used instead.
            if (!shoeMaterial || shoeMaterial.name.EndsWith("Castaway")) {
                shoeMaterial = HolidayHatPlugin.DefaultPilgrimHatMaterial;
            }
            if (shoeMaterial) {
                ms[1].SetTexture(CharacterCustomization.MainTex, shoeMaterial.GetTexture(CharacterCustomization.MainTex));

                // The shoe tint is scaled by 0.25 unless the shoe is one of the three named
                // materials, which keep it unchanged. Color times float scales alpha too, so a
                // tint of (0.8, 0.4, 0.2, 1) becomes (0.2, 0.1, 0.05, 0.25).
                var brightnessMul = 0.25f;

                var keepsFullTint = shoeMaterial.name is "M_AviatorFur" or "M_Tarnished Gold Starboy Fit" or "M_Willow_Swamp_MassChara";
 
                if (keepsFullTint) {
                    brightnessMul = 1f;
                }

                // The listed properties and textures are copied from the shoe material onto the
                // band before the tint is scaled again and the texture scale is set.
                ms[1].CopyPropsListFromMaterial(shoeMaterial, [
                        "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement",
                        "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                    ], 
                    [
                        "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On",
                        "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular",
                        "_NoShadowSpec", "_Stepalphabyvertexcolor"
                    ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                
                ms[1].SetColor("_Tint", shoeMaterial.GetColor("_Tint") * brightnessMul);

                // One named shoe material has its main texture squeezed to 0.75 on the x axis; all
                // others use a scale of 1.
                ms[1].SetTextureScale(CharacterCustomization.MainTex,
                    shoeMaterial.name == "M_Tarnished Gold Starboy Fit" ? new Vector2(0.75f, 1f) : Vector2.one);
            }
            if (fitHatMaterial) {
                // For these two outfit hat materials, every listed property is copied onto the hat
                // slot (slot 0), including _MainTex.
                if (fitHatMaterial.name == "M_Scout_Starboy" || fitHatMaterial.name == "M_Scout_Tropical") {
                    ms[0].CopyPropsListFromMaterial(fitHatMaterial, [
                            "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement",
                            "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                        ], 
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On",
                            "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular",
                            "_NoShadowSpec", "_Stepalphabyvertexcolor"
                        ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                }
                else {
                    // For other outfit hat materials, all properties are copied first. The color,
                    // remap, height and texture 1-4 entries are then overwritten from the default
                    // pilgrim material, while _MainTex, _BaseColor, _Tint and _HueShifts stay the
                    // outfit's.
                    ms[0].CopyPropsListFromMaterial(fitHatMaterial, [
                            "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement",
                            "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                        ], 
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On",
                            "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular",
                            "_NoShadowSpec", "_Stepalphabyvertexcolor"
                        ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                    ms[0].CopyPropsListFromMaterial(HolidayHatPlugin.DefaultPilgrimHatMaterial, 
                        new List<string> {
                            "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", 
                        },
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_Smooth1", "_Smooth2", "_Smooth3",
                            "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4",
                            "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4" ],["_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                }

                // Castaway outfit hats shift the main texture by 0.09 on the y axis; all others
                // reset the offset to zero.
                ms[0].SetTextureOffset(CharacterCustomization.MainTex, 
                    new Vector2(0f, fitHatMaterial.name.EndsWith("Castaway") ? 0.09f : 0f));
            }
            
            // Hat will have same texture as the hat & mask, but with fix lighting
            // Should fix lighting issues with some modded accessories as they all have limited materials available
            ms[2].SetTexture(CharacterCustomization.MainTex, ms[0].GetTexture(CharacterCustomization.MainTex));
            ms[2].SetFloat("_SpecularPower", ms[0].GetFloat("_SpecularPower"));
            // Slot 2 gets slot 0's added specular plus 10, so a value of 0.5 becomes 10.5.
            ms[2].SetFloat("_AddSpecular", ms[0].GetFloat("_AddSpecular") + 10);
            ms[2].SetFloat("_NoShadowSpec", ms[0].GetFloat("_NoShadowSpec"));
        }
        else if(hatP.name.StartsWith("Party")) {
            // Party follows the same two-way copy rule as Pilgrim's hat slot, using the default
            // party material as the second source. It sets no texture offset.
            var fitHatMaterial =
                Singleton<Customization>.Instance.fits[playerData.customizationData.currentOutfit].fitHatMaterial;
            if (fitHatMaterial) {
                if (fitHatMaterial.name == "M_Scout_Starboy" || fitHatMaterial.name == "M_Scout_Tropical") {
                    ms[0].CopyPropsListFromMaterial(fitHatMaterial, [
                            "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement", "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                        ], 
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular", "_NoShadowSpec", "_Stepalphabyvertexcolor"
                        ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                }
                else {
                    ms[0].CopyPropsListFromMaterial(fitHatMaterial, [
                            "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement", "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                        ], 
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular", "_NoShadowSpec", "_Stepalphabyvertexcolor"
                        ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                    ms[0].CopyPropsListFromMaterial(HolidayHatPlugin.DefaultPartyHatMaterial, 
                        new List<string> {
                            "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", 
                        },
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_Smooth1", "_Smooth2", "_Smooth3",
                            "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4",
                            "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4" ],[
                            "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                }
            }
        }
        else if(hatP.name.StartsWith("Ribbon")) {
            // Ribbon copies materials the same way and then places its texture according to the
            // outfit's hat-override material.
            var fitHatMaterial =
                Singleton<Customization>.Instance.fits[playerData.customizationData.currentOutfit].fitHatMaterial;
            if (fitHatMaterial) {
                if (fitHatMaterial.name == "M_Scout_Starboy" || fitHatMaterial.name == "M_Scout_Tropical") {
                    ms[0].CopyPropsListFromMaterial(fitHatMaterial, [
                            "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement", "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                        ], 
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular", "_NoShadowSpec", "_Stepalphabyvertexcolor"
                        ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                }
                else {
                    ms[0].CopyPropsListFromMaterial(fitHatMaterial, [
                            "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", "_MainTexMovement", "_Tex1Movement", "_Tex2Movement", "_Tex3Movement", "_Tex4Movement", "_Tint", "_HueShifts"
                        ], 
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_HueStr", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4", "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4", "_SpecularPower", "_AddSpecular", "_NoShadowSpec", "_Stepalphabyvertexcolor"
                        ],["_MainTex", "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                    ms[0].CopyPropsListFromMaterial(HolidayHatPlugin.DefaultRibbonHatMaterial, 
                        new List<string> {
                            "_Color1", "_Color2", "_Color3", "_Color4", "_Remap1", "_Remap2", "_Remap3", "_Remap4", 
                        },
                        [
                            "_Height1", "_Height2", "_Height3", "_Height4", "_Smooth1", "_Smooth2", "_Smooth3",
                            "_Smooth4", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_Triplanar4On", "_UV1", "_UV2", "_UV3", "_UV4",
                            "_UseHeightMask1", "_UseHeightMask2", "_UseHeightMask3", "_UseHeightMask4" ], 
                        [
                            "_Texture1", "_Texture2", "_Texture3", "_Texture4"]);
                }

                CustomizationOption fit =
                    Singleton<Customization>.Instance.fits[playerData.customizationData.currentOutfit];
                
                // By default there is no offset and the scale is 1. A hat-override material that
                // matches none of the branches below keeps these values.
                Vector2 offset = new Vector2(0f, 0f);
                Vector2 scale = new Vector2(1f, 1f);
                // The null test comes first, so the name checks after it never read the name of a
                // missing material.
                if (fit.fitMaterialOverrideHat == null || fit.fitMaterialOverrideHat.name.EndsWith("CookieHat")) {
                    // Under the hat
                    if (fitHatMaterial.name.EndsWith("Toga")) {
                        offset.x = 0.6821f;
                        offset.y = -0.4f;
                        scale.x = -scale.x;
                        scale.y = -scale.y;
                    }
                    else {
                        offset.x = - 0.64f;
                        offset.y = 0.1355f;
                    }

                }
                else if (fit.fitMaterialOverrideHat.name.EndsWith("ScoutHat") ||
                         fit.fitMaterialOverrideHat.name.EndsWith("HatOverride") ||
                         fit.fitMaterialOverrideHat.name.EndsWith("AviatorHat") ||
                         fit.fitMaterialOverrideHat.name.EndsWith("CargoOverride")
                        ) {
                    // On top of default hat
                    offset = Vector2.zero;
                
                    // We can't stand this behavior. mirrored hat, what the fuck
                    if (fit.fitMaterialOverrideHat.name is 
                        "M_Scout_JesterHatOverride" or "M_Scout_SleepyGuyHatOverride" 
                        or "M_Scout_GreenTeeCargoOverride" or "M_Scout_AviatorHat") {
                            // These four override materials get a scale of 1.003 on both axes
                            // instead of 1.
                            scale.y = scale.x = 1.003f;
                    }
                
                }
                else if (fit.fitMaterialOverrideHat.name == "M_BigGallonHat") {
                    // The BigGallonHat override gets its own fixed offset and keeps a scale of 1.
                    offset.x = -0.3828f;
                    offset.y = -0.4141f;
                }

                ms[0].SetTextureOffset(CharacterCustomization.MainTex, offset);
                ms[0].SetTextureScale(CharacterCustomization.MainTex, scale);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsWearingCustomHolidayHat(int currentHatIndex) {
        // The test is inclusive at both ends, so every concrete holiday hat counts. The
        // Holiday_Hat option is excluded when it sits just below MinHatIndex.
        return currentHatIndex >= HolidayHatPlugin.MinHatIndex && currentHatIndex <= HolidayHatPlugin.MaxHatIndex;
    }

    /// <summary>
    /// Attempts to add a "Holiday Hat" to the dummy hats for the passport.
    /// </summary>
    /// <param name="__instance"></param>
    /// <param name="player"></param>
    [HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.UpdateDummy))]
    [HarmonyPostfix]
    [HarmonyBefore(["hatmaker1.hats", "hatmaker2.smorehats", "unknown.flarebits-who_up_pea-ing_their_king-moremustommats", "hatmaker3.BigHamHats", 
        "hatmaker4.crumphats", "my.hatmaker5.MyMousyWig", "hatmaker3.HatEmporium", "BobaHats", "hatmaker6.toomanyhats", "MoreCustomizations"])]
    public static void PlayerCustomizationDummyPostfix(PlayerCustomizationDummy __instance, Player player) {
        // A null player means the dummy shows the local player.
        Player dummyPlayer = player ?? PhotonNetwork.LocalPlayer;
        PersistentPlayerData pData = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(dummyPlayer);
        int outfit = CharacterCustomization.GetFitIndex(pData);
        
        // The fit override and the Holiday_Hat swap follow the same order as in UpdateHolidayHat,
        // so the dummy shows the same hat as the character.
        int currentHat = pData.customizationData.currentHat;
        // If this outfit overrides the hat, we make the patch recognize the new hat index
        if (Singleton<Customization>.Instance.fits[outfit].overrideHat)
            currentHat = Singleton<Customization>.Instance.fits[outfit].overrideHatIndex;
        

        if (currentHat == HolidayHatPlugin.HolidayHatCosmeticIndex) {
            currentHat = HolidayHatPlugin.GetHatOrDefault(dummyPlayer);
            HolidayHatPlugin.Log.LogDebug(
                    $"Showing Hat '{__instance.refs.playerHats[currentHat].gameObject.name}' on Dummy of {dummyPlayer.NickName}...");
            // Only the generic choice needs this call: the game's UpdateDummy already showed the
            // stored index, which for Holiday_Hat is the placeholder.
            __instance.SetPlayerHat(currentHat);
        }

        if (IsWearingCustomHolidayHat(currentHat)) {
            // Petrified-scout dummies swap every skin-toned material (_UseSkinTone at least 1) on
            // the hat for the statue material read from a fixed child path, so the hat matches the
            // statue.
            if (__instance.TryGetComponent(out Peak.PetrifiedScout ps)) {
                Material statueMaterial = ps.transform.GetChild(0).GetChild(4).GetComponent<Renderer>().materials[0];
                var materials = __instance.refs.playerHats[currentHat].materials;


                for (int j = 0, l = materials.Length; j < l; j++) {
                    if (materials[j].GetFloat(UseSkinTone) >= 1) {
                        materials[j] = statueMaterial;
                    }
                }

                __instance.refs.playerHats[currentHat].SetMaterials(materials.ToList());
            }
            
            // The prefab index is the distance from MinHatIndex, which relies on the prefabs being
            // in the same order as the options. With MinHatIndex 40 and currentHat 44, prefab 4 is
            // used.
            int index = currentHat - HolidayHatPlugin.MinHatIndex;
            Material[] materialsD = __instance.refs.playerHats[currentHat].materials;
            // Create a copy of the material to preserve the original ones
            for (int j = 0, l = materialsD.Length; j < l; j++) {
                materialsD[j] = Object.Instantiate(materialsD[j]);
            }

            // Dummies are styled with isSkel and isLocal left false, so the Bunny nose depends
            // only on the accessory and no _VertexGhost is set.
            SetHatMaterial(materialsD, pData, HolidayHatPlugin.customHolidayHats[index]);

            // Fish dummies always show the fish's own renderer and hide the bones child.
            if (HolidayHatPlugin.customHolidayHats[index].name.StartsWith("Fish")) {
                __instance.refs.playerHats[currentHat].enabled = true;
                __instance.refs.playerHats[currentHat].transform.GetChild(0).gameObject.SetActive(false);
                
                HolidayHatPlugin.Log.LogDebug($"Hiding Fish Bones on Dummy of {dummyPlayer.NickName}...");
            }
            
            __instance.refs.playerHats[currentHat].SetMaterials(materialsD.ToList());
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.SetPlayerColor))]
    [HarmonyPostfix]
    [HarmonyAfter(["hatmaker1.hats", "hatmaker2.smorehats", "unknown.flarebits-who_up_pea-ing_their_king-moremustommats", "hatmaker3.BigHamHats", 
        "hatmaker4.crumphats", "my.hatmaker5.MyMousyWig", "hatmaker3.HatEmporium", "BobaHats", "hatmaker6.toomanyhats", "MoreCustomizations"])]
    public static void PlayerCustomizationDummyPColorPostfix(PlayerCustomizationDummy __instance, int index) {
        // When the skin-slider compatibility is on, it recolors the hats itself and the vanilla
        // skin table below is skipped.
        if (SkinColorSlidersCompatibility.enabled) {
            SkinColorSlidersCompatibility.ApplySkinColorToHolidayHats(__instance, index);
            return;
        }

        Color skinColor = Singleton<Customization>.Instance.skins[index].color;
        // Only the concrete holiday hat slots are recolored. The loop also stops at the array's
        // length, which covers a dummy whose hats have not been inserted yet.
        for (int i= HolidayHatPlugin.MinHatIndex, len = __instance.refs.playerHats.Length; i <= HolidayHatPlugin.MaxHatIndex && i < len; i++) {
            var materials = __instance.refs.playerHats[i].materials;
            
            foreach (var m in materials) {
                // Each material gets the skin color after AdaptSkinColor has matched it to that
                // material's hue shift.
                m.SetColor(CharacterCustomization.SkinColor, AdaptSkinColor(skinColor, m));
            }
            __instance.refs.playerHats[i].SetMaterials(materials.ToList());
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Color GetPlayerSkinColor(PersistentPlayerData data, Player player) {
        // The compatibility layer supplies the color when enabled; otherwise the vanilla skin
        // table is indexed by the player's current skin, with a warning logged on every call.
        if (SkinColorSlidersCompatibility.enabled) {
            return SkinColorSlidersCompatibility.GetPlayerSkinColor(data, player);
        }
        HolidayHatPlugin.Log.LogWarning($"Using {player.NickName}'s skin color ([{data.customizationData.currentSkin}])!");
        return Singleton<Customization>.Instance.skins[data.customizationData.currentSkin].color;
    }
    
    [HarmonyPatch(typeof(GameUtils), nameof(GameUtils.Awake))]
    [HarmonyPostfix]
    public static void GameUtilsAwakePost(GameHandler __instance) {
        // A HolidayHatHandler is added to the GameObject once; GetOrAddComponent reuses one that
        // is already there.
        __instance.gameObject.GetOrAddComponent<HolidayHatHandler>();
    }
    
    [HarmonyPatch(typeof(CustomizationRefs), nameof(CustomizationRefs.SetSkeleton))]
    [HarmonyPostfix]
    public static void SetSkelPost(CustomizationRefs __instance, bool active, bool isLocal) {
        Player targetPlayer;
        // The local player is used directly. A remote player is looked up by actor number, and if
        // the lookup fails the hat is left as it is.
        if (isLocal) {
            targetPlayer = PhotonNetwork.LocalPlayer;
        }
        else if(!PhotonNetwork.TryGetPlayer(__instance.customization._character.player.GetActorNumber(), out targetPlayer)) {
            return;
        }
        
        var playerData = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(targetPlayer);
        
        HolidayHatPlugin.Log.LogInfo(
            $"Player {targetPlayer} turned {(active ? "into a skeleton" : "human")}. Updating their hat.");
        // Re-running the hat update switches the skin-toned materials and the Fish bones between
        // the skeleton and human looks.
        UpdateHolidayHat(__instance.customization, playerData, targetPlayer);
    }
    
    public static Color AdaptSkinColor(Color skinColor, Material m) {
        Color adapted = new (skinColor.r, skinColor.g, skinColor.b, skinColor.a);
        // The first non-zero component of _HueShifts, x and then y, is the shift used. Without a
        // positive _HueStr and a non-zero shift, the skin color comes back unchanged.
        var shiftVector = m.GetVector(HueShifts);
        float shiftVal = 0f;
        if (!Mathf.Approximately(shiftVector.x, 0f)) {
            shiftVal = shiftVector.x;
        }
        else if (!Mathf.Approximately(shiftVector.y, 0f)) {
            shiftVal = shiftVector.y;
        }
        
        if (m.GetFloat(HueStr) > 0f && !Mathf.Approximately(shiftVal, 0f)) {
            // The shift is read as a fraction of a turn, so 0.25 becomes 90 degrees.
            var hueShiftDeg = shiftVal * 360f;

            var skinLch = Oklab.ToOklch(adapted);
            // When the skin color has a hue in OKLCH, that hue is rotated and converted back. Only
            // the saturation and value of the result are then kept.
            if (!float.IsNaN(skinLch.h)) {
                skinLch.h += hueShiftDeg; 
                var alteredSkinColor = Oklab.ToColor(skinLch);
                
                // Hue of new skin color – knowing unchanged skin color hues...
                Color.RGBToHSV(alteredSkinColor, out _, out var s, out var v);
                Color.RGBToHSV(adapted, out var h, out var s2, out var v2);
                
                // Calculate skin color delta
                var sd = s - s2;
                var vd = v - v2;
                
                // Adapt skin color to vanilla hue shift
                adapted = Color.HSVToRGB(h, s2 + sd, v2 + vd);
            }
            else {
                // When ToOklch gives no hue (NaN), the default skin (index 0) is rotated instead
                // and blended in Oklab with the player's color at 0.75.
                var vanillaSkinColor = Singleton<Customization>.Instance.skins[0].color;
                // Hue of hue-shifted vanilla skin color
                var vanillaLch = Oklab.ToOklch(vanillaSkinColor);
                vanillaLch.h += hueShiftDeg;
                
                var alteredSkinColor = Oklab.Lerp(Oklab.ToOklab(vanillaLch), Oklab.ToOklab(skinLch), 0.75f);
                
                // Hue of new skin color – knowing unchanged skin color hues...
                Color.RGBToHSV(Oklab.ToColor(alteredSkinColor), out var h, out var s, out var v);
                Color.RGBToHSV(adapted, out _, out var s2, out var v2);
                
                // Calculate skin color delta
                var sd = s - s2;
                var vd = v - v2;
                
                // Adapt skin color to vanilla hue shift
                adapted = Color.HSVToRGB(h, s2 + sd, v2 + vd);
            }
        }

        return adapted;
    }
    
    
    public static void UpdateHolidayHat(CharacterCustomization c, PersistentPlayerData data, Player player = null) {
        // Without an explicit player, the owner of the customization's view is used, falling back
        // to the character's photonView.
        player ??= (c.view ?? c._character.photonView).Owner;
        int fitIndex = CharacterCustomization.GetFitIndex(data);
        int currentHat = data.customizationData.currentHat;
        MeshFilter? meshFilter = null;
        // If this outfit overrides the hat, we make the patch recognize the new hat index
        if (Singleton<Customization>.Instance.fits[fitIndex].overrideHat)
            currentHat = Singleton<Customization>.Instance.fits[fitIndex].overrideHatIndex;

        // Only the generic option needs active toggling here: exactly the resolved index is
        // enabled and every other hat is disabled.
        if (currentHat == HolidayHatPlugin.HolidayHatCosmeticIndex) {
            currentHat = HolidayHatPlugin.GetHatOrDefault(player);

            for (int i = 0, len = c.refs.playerHats.Length; i < len; i++) {
                c.refs.playerHats[i].gameObject.SetActive(currentHat == i);
                if (currentHat == i) {
                    meshFilter = c.refs.playerHats[i].GetComponent<MeshFilter>();
                    HolidayHatPlugin.Log.LogDebug(
                        $"Showing Hat '{c.refs.playerHats[i].name}' for {player.NickName}...");
                }
            }
            
            // When the resolved hat is a vanilla one, its shadow and hide state are set here,
            // because the holiday styling below is skipped for it.
            if (!IsWearingCustomHolidayHat(currentHat)) {
                UpdateHatShadow(meshFilter ?? c.refs.playerHats[currentHat].GetComponent<MeshFilter>(), c);
                RefreshHolidayHatHide(c.refs.playerHats[currentHat].GetComponent<Renderer>(), c._character);
            }
        }
        
        if (IsWearingCustomHolidayHat(currentHat)) {
            bool isSkel = false;
            if (c._character) {
                isSkel = c._character.data.isSkeleton;
            }
            // These are the hat renderer's current materials, so the per-slot checks below see any
            // earlier skeleton swap.
            var materials = c.refs.playerHats[currentHat].materials;
            Color skinColor = GetPlayerSkinColor(data, player);
            Material skelMat = c.refs.skeletonRenderer.material;
            // The skeleton material's cleaned name is compared with each hat material's cleaned
            // name to find slots that are already skeleton materials.
            string skelName = HolidayHatPlugin.CleanedName(skelMat.name);
            var index = currentHat - HolidayHatPlugin.MinHatIndex;
            var shouldBeFish = false;
            // On a skeleton, the Fish hat's own renderer is turned off and its first child (the
            // bones) is shown; that child's materials are then edited instead. Otherwise the bones
            // are hidden again.
            if (HolidayHatPlugin.customHolidayHats[index].name.StartsWith("Fish")) {
                var fishBones = c.refs.playerHats[currentHat].transform.GetChild(0).gameObject;
                if (isSkel) {
                    c.refs.playerHats[currentHat].enabled = false;
                    fishBones.SetActive(true);
                    materials = fishBones.GetComponent<Renderer>().materials;
                    shouldBeFish = true;
                    HolidayHatPlugin.Log.LogDebug($"Showing Fish Bones on {player.NickName}...");
                }
                else {
                    c.refs.playerHats[currentHat].enabled = true;
                    fishBones.SetActive(false);
                    HolidayHatPlugin.Log.LogDebug($"Hiding Fish Bones on {player.NickName}...");
                }
            }
            
            SetHatMaterial(materials, data, HolidayHatPlugin.customHolidayHats[index], isSkel, player.IsLocal);


            // Each slot is either left as it is, retinted, or replaced by a fresh material. Slots
            // that are neither skeleton material nor skin-toned are not touched.
            for (int i = 0, len = materials.Length; i < len; i++) {
                // Preserve material name by removing (Instance) suffix
                var hatMatName = HolidayHatPlugin.CleanedName(materials[i].name);
                if(hatMatName == skelName) {
                    if (isSkel) {
                        // An existing skeleton slot that hue-shifts is retinted only when its base
                        // color differs from the skeleton's. Its chroma moves 12.5% toward the
                        // player's, so 0.02 and 0.10 give 0.03, and it takes the player's hue when
                        // one exists.
                        if (IsHueShifting(materials[i])) {
                            var headColor = materials[i].GetColor(BaseColor);
                            if (!headColor.Equals(skelMat.GetColor(BaseColor))) {
                                var targetLch = Oklab.ToOklch(skelMat.GetColor(BaseColor));
                                var playerColor = Oklab.ToOklch(skinColor);
                                targetLch.C = Mathf.Lerp(targetLch.C, playerColor.C, 0.125f);
                                
                                if (!float.IsNaN(playerColor.h)) targetLch.h = playerColor.h;
                                materials[i].SetColor(BaseColor, Oklab.ToColor(targetLch));
                            }
                        }
                    } else {
                        // Leaving skeleton form restores the prefab's material for this slot from
                        // the same renderer (bones child or root), keeping three properties from
                        // the current material. The prefab renderer needs at least as many slots.
                        var mat = Object.Instantiate(shouldBeFish
                            ? HolidayHatPlugin.customHolidayHats[index].transform.GetChild(0).gameObject.GetComponent<Renderer>().materials[i]
                            : HolidayHatPlugin.customHolidayHats[index].GetComponent<Renderer>().materials[i]);
                        
                        mat.CopyPropsListFromMaterial(materials[i], ["_HeightMaskSmoothness"], ["_VertexGhost", "_FlipHeightMask"], []);
                        materials[i] = mat;
                        materials[i].SetColor(CharacterCustomization.SkinColor, AdaptSkinColor(skinColor, materials[i]));
                    }
                }
                else if (materials[i].GetFloat(UseSkinTone) >= 1f) {
                    // The hat is using skinColor, we therefore change the texture of the hat
                    if (isSkel) {
                        // Skin-toned slots on a skeleton get a copy of the skeleton material.
                        // Hue-shifting slots other than M_Fish and M_BunnyEars are also tinted
                        // toward the player's chroma and hue.
                        var mat = Object.Instantiate(skelMat);
                        
                        if (IsHueShifting(materials[i]) && hatMatName is not "M_Fish" and not "M_BunnyEars") {
                            var targetLch = Oklab.ToOklch(mat.GetColor(BaseColor));
                            var playerColor = Oklab.ToOklch(skinColor);
                            targetLch.C = Mathf.Lerp(targetLch.C, playerColor.C, 0.125f);
                        
                            if (!float.IsNaN(playerColor.h)) targetLch.h = playerColor.h;
                            mat.SetColor(BaseColor, Oklab.ToColor(targetLch));
                        }
                        
                        var oldMat = (shouldBeFish
                            ? HolidayHatPlugin.customHolidayHats[index].transform.GetChild(0).gameObject.GetComponent<Renderer>().materials[i]
                            : HolidayHatPlugin.customHolidayHats[index].GetComponent<Renderer>().materials[i]);
                        // Vanilla skeleton will otherwise conflict with *somewhat* modded ones, keep theirs
                        mat.CopyPropsListFromMaterial(oldMat, ["_HueShifts"], ["_VertexGhost", "_HueStr"], []);
                        materials[i] = mat;
                    } else {
                        // A skin-toned slot on a living character gets a fresh prefab material
                        // with the player's adapted skin color. This also undoes an earlier
                        // skeleton swap.
                        var mat = Object.Instantiate(shouldBeFish
                            ? HolidayHatPlugin.customHolidayHats[index].transform.GetChild(0).gameObject.GetComponent<Renderer>().materials[i]
                            :HolidayHatPlugin.customHolidayHats[index].GetComponent<Renderer>().materials[i]);
                        
                        
                        mat.CopyPropsListFromMaterial(materials[i], ["_HeightMaskSmoothness"], ["_VertexGhost", "_FlipHeightMask"], []);
                        materials[i] = mat;
                        materials[i].SetColor(CharacterCustomization.SkinColor, AdaptSkinColor(skinColor, materials[i]));
                    }
                }
            }

            // For the Fish skeleton, the edited materials go on the bones renderer. The shadow
            // uses the bones mesh placed at the hat's root transform.
            if (shouldBeFish) {
                var fishBonesRenderer = c.refs.playerHats[currentHat].transform.GetChild(0).GetComponent<Renderer>();
                fishBonesRenderer.SetMaterials(materials.ToList());
                
                RefreshHolidayHatHide(c.refs.playerHats[currentHat].transform.GetChild(0).GetComponent<Renderer>(), c._character, showOff: 100f);
                UpdateHatShadow(c.refs.playerHats[currentHat].transform.GetChild(0).GetComponent<MeshFilter>(), c, c.refs.playerHats[currentHat].transform);
            }
            else {
                c.refs.playerHats[currentHat].SetMaterials(materials.ToList());
                // Bunny and Fish pass 100 as the hidden-state value to RefreshHolidayHatHide,
                // while the other hats pass 1.
                RefreshHolidayHatHide(c.refs.playerHats[currentHat], c._character, showOff: HolidayHatPlugin.customHolidayHats[index].name.StartsWith("Bunny") || HolidayHatPlugin.customHolidayHats[index].name.StartsWith("Fish")? 100f : 1f);
                UpdateHatShadow(c.refs.playerHats[currentHat].GetComponent<MeshFilter>(), c);
            }
        }
    }

    /// <summary>
    /// Checks if the material "hue shifts", you know, for the skin color reastons.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsHueShifting(Material material) {
        // Uses the same rule as AdaptSkinColor: the first non-zero of x and y, together with a
        // positive _HueStr.
        var hueShiftVector = material.GetVector(HueShifts);
        var shiftVal = 0f;

        // Compare individual components of the hue shift vector
        if (!Mathf.Approximately(hueShiftVector.x, 0f)) {
            shiftVal = hueShiftVector.x;
        }
        else if(!Mathf.Approximately(hueShiftVector.y, 0f)) {
            shiftVal = hueShiftVector.y;
        }

        return material.GetFloat(HueStr) > 0f && !Mathf.Approximately(shiftVal, 0f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void RefreshHolidayHatHide(Renderer r, Character? character, float showOn = 0, float showOff = 1) {
        // Does nothing when there is no character or it has no hideTheBody. Otherwise showOn is
        // passed while the body is showing and showOff when it is not.
        if (character && character.refs.hideTheBody) {
            character.refs.hideTheBody.SetShowing(
                r,
                character.refs.hideTheBody.isShowing ? showOn : showOff);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void UpdateHatShadow(MeshFilter filter, CharacterCustomization c, Transform? tToUse = null) {
        // Copies the hat mesh and pose onto the character's hat-shadow filter. tToUse lets the
        // pose come from another transform than the mesh's own.
        if (c && c.refs.hatShadowMeshFilter) {
            var transform = tToUse?? filter.transform;
            
            c.refs.hatShadowMeshFilter.sharedMesh = filter.sharedMesh;
            // Position and rotation are copied in world space, but scale is copied from the
            // source's local scale.
            c.refs.hatShadowMeshFilter.transform.SetPositionAndRotation(transform.position, transform.rotation);
            c.refs.hatShadowMeshFilter.transform.localScale = transform.localScale;
            var rend = c.refs.hatShadowMeshFilter.GetComponent<Renderer>();
            List<Material> mats = [];
            // The shadow renderer's material is repeated once per submesh so that every submesh of
            // the new mesh gets a material.
            for (int i = 0, len = filter.sharedMesh.subMeshCount; i < len; i++) {
                mats.Add(rend.material);
            }
            
            rend.SetMaterials(mats);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SetLayerRecursively(Transform transform, int layer) {
        // Walks the hierarchy depth first, assigning the layer to each object before its children.
        transform.gameObject.layer = layer;
        foreach (Transform child in transform) {
            SetLayerRecursively(child, layer);
        }
    }
    
    /// <summary>
    /// Attempts to add a "Holiday Hat" to the dummy hats for the passport.
    /// </summary>
    /// <param name="__instance"></param>
    /// <param name="player"></param>
    [HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.UpdateDummy))]
    [HarmonyPrefix]
    [HarmonyBefore(["hatmaker1.hats", "hatmaker2.smorehats", "unknown.flarebits-who_up_pea-ing_their_king-moremustommats", "hatmaker3.BigHamHats", 
        "hatmaker4.crumphats", "my.hatmaker5.MyMousyWig", "hatmaker3.HatEmporium", "BobaHats", "hatmaker6.toomanyhats", "MoreCustomizations"])]
    public static void PlayerCustomizationDummyUpdateDummyPrefix(PlayerCustomizationDummy __instance, Player player) {
        // Runs before the game's UpdateDummy and before the postfix, so the postfix already sees
        // the extended array. A dummy is extended when it differs from lastModifiedDummy.
        if (__instance != lastModifiedDummy) {
            lastModifiedDummy = __instance;
            Player dummyPlayer = player ?? PhotonNetwork.LocalPlayer;
            var hatObject = GetHatObject(__instance.refs.transform)!;
            var beforeHats = __instance.refs.playerHats[^2..];
            var originalHats = __instance.refs.playerHats[..^2];

            // As on characters, a placeholder cloned from the first vanilla hat reserves the
            // Holiday_Hat slot before the hat prefabs are added.
            GameObject placeholder = Object.Instantiate(originalHats[0].gameObject, originalHats[0].transform.parent, false);
            placeholder.transform.SetLocalPositionAndRotation(originalHats[0].transform.localPosition,
                originalHats[0].transform.localRotation);
            placeholder.name = "HolidayHatPlaceholder";

            __instance.refs.playerHats = originalHats.AddToArray(placeholder.GetComponent<Renderer>())
                .AddRangeToArray(beforeHats);
            HolidayHatPlugin.Log.LogInfo(
                $"Inserted Hat '{placeholder.name}' @ [{originalHats.Length + 1}] for Dummy of {dummyPlayer.NickName}!");

            for (var index = 0; index < HolidayHatPlugin.customHolidayHats.Count; index++) {
                GameObject hat = HolidayHatPlugin.customHolidayHats[index];


                GameObject hatObj = Object.Instantiate(hat, hatObject, true);
                hatObj.name = HolidayHatPlugin.CleanedName(hatObj.name);
                
                SetLayerRecursively(hatObj.transform, hatObject.gameObject.layer);

                // Only MeshRenderers are collected here, and the first one becomes the hat's
                // playerHats entry. A hat prefab therefore needs at least one MeshRenderer.
                var renderers = hatObj.GetComponentsInChildren<MeshRenderer>(true);
                // Unity being poorly coded, it overwrites ALL MATERIAL'S SHADERS via the shaders
                // when you instantiate a material for some unknown reason.
                // So we restore to the original shader, then instantiate the material.
                // Else, crash.
                foreach (var renderer in renderers) {
                    var materials = renderer.materials;
                    for (int i = 0, len = materials.Length; i < len; i++) {
                        materials[i].shader = Shader.Find(materials[i].shader.name);
                        materials[i] = Object.Instantiate(materials[i]);
                    }

                    renderer.SetMaterials(materials.ToList());
                }
                
                HolidayHatPlugin.Log.LogDebug(
                    $"Adding Hat '{hatObj.name}' for Dummy of {dummyPlayer.NickName}...");
                var prefabTransform = hat.transform;

                // The prefab's world position and rotation become local values under the dummy's
                // Hat bone, as on characters.
                hatObj.transform.localPosition = prefabTransform.position;
                hatObj.transform.localRotation = prefabTransform.rotation;
                hatObj.transform.localScale = prefabTransform.localScale;

                hatObj.SetActive(false);
                // The trailing two entries are split off again after every insertion, so the hats
                // stay in prefab order ahead of them.
                beforeHats = __instance.refs.playerHats[^2..];
                originalHats = __instance.refs.playerHats[..^2];

                __instance.refs.playerHats = originalHats.AddToArray(renderers[0]).AddRangeToArray(beforeHats);
                HolidayHatPlugin.Log.LogInfo(
                    $"Inserted Hat '{hatObj.name}' @ [{originalHats.Length + 1}] for Dummy of {dummyPlayer.NickName}!");
            }
        }
    }
}
