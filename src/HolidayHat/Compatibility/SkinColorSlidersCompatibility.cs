/*
 * Optional bridge to the SkinColorSliders plugin. enabled looks once for that plugin in BepInEx's
 * loaded plugin list and caches the answer. The other two methods read face colors from it: one
 * for the customization dummy's holiday hats, one for a networked player, falling back to the
 * game's stock skin palette.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HolidayHat.Patchers;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace HolidayHat.Compatibility;

public static class SkinColorSlidersCompatibility
{
    /// <summary>
    /// Null means the plugin lookup has not run yet.
    /// </summary>
    private static bool? _enabled;
    public static bool enabled
    {
        get
        {
            if (_enabled == null)
            {
                _enabled = Chainloader.PluginInfos.ContainsKey("com.snosz.skincolorsliders");
                HolidayHatPlugin.Log.LogInfo($"SkinColorSliders support is {(_enabled.Value ? "enabled" : "disabled")}");
            }

            return _enabled.Value;
        }
    }

    /// <summary>
    /// No inlining, so the SkinColorSliders types in this body are only resolved by the JIT when
    /// the method itself runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static void ApplySkinColorToHolidayHats(PlayerCustomizationDummy pcd, int skinIndex)
    {
        SkinColorSliders.SkinColorManager.SkinPartColorSet playerColorSet = SkinColorSliders.SkinColorManager.dummyColors;
        Color faceColor = playerColorSet.colors[SkinColorSliders.SkinColorManager.SkinPart.Face];

        // Bounded by both the configured hat range and the array length, so a short playerHats
        // array just ends the loop early.
        for (int hatIndex = HolidayHatPlugin.MinHatIndex; hatIndex <= HolidayHatPlugin.MaxHatIndex && hatIndex < pcd.refs.playerHats.Length; hatIndex++)
        {
            Material[] holidayHatMaterials = pcd.refs.playerHats[hatIndex].materials;
            foreach (Material material in holidayHatMaterials)
            {
                // Each material gets the face color as adapted by HolidayHatPatcher for that
                // material.
                material.SetColor(CharacterCustomization.SkinColor, HolidayHatPatcher.AdaptSkinColor(faceColor, material));
            }

            pcd.refs.playerHats[hatIndex].SetMaterials(new List<Material>(holidayHatMaterials));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static Color GetPlayerSkinColor(PersistentPlayerData data, Player player)
    {
        HolidayHatPlugin.Log.LogDebug($"Fetching {player.NickName}'s face color..");

        // Null when the plugin holds no face color for this actor number.
        Color? customColor = SkinColorSliders.SkinColorManager.GetColor(player.ActorNumber, SkinColorSliders.SkinColorManager.SkinPart.Face);

        if (customColor != null)
        {
            HolidayHatPlugin.Log.LogDebug($"Found face color {customColor.Value} for {player.NickName}.");
            return customColor.Value;
        }


        HolidayHatPlugin.Log.LogWarning($"No skin colors found for {player.NickName}. Using skin color [{data.customizationData.currentSkin}]!");
        // Falls back to the game's skin palette entry selected by the player's saved skin index.
        return Singleton<Customization>.Instance.skins[data.customizationData.currentSkin].color;
    }
}
