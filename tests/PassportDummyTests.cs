/*
 * Tests how the passport preview dummy and statue dummies show holiday hats and skin colours. Each
 * test prepares dates or a worn hat through the Host harness, builds a dummy from Host.World, and
 * runs UpdateDummy or SetPlayerColor on it. It then checks the renderer that Host.Shown reports,
 * or a renderer at a fixed index in the dummy's hat array, along with its materials. The expected
 * skin colours come straight from the world's customization table, and the SkinColorSliders test
 * loads and unloads that plugin around its checks.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HolidayHat.Compatibility;
using HolidayHat.Patchers;
using Photon.Pun;
using SkinColorSliders;
using UnityEngine;
using Xunit;

namespace HolidayHat.Tests;

/// <summary>The passport's preview of the player, and statues.</summary>
public class PassportDummyTests
{
    /// <summary>
    /// Reads the colour of the skin entry at the given index from the world's customization table,
    /// so expected colours follow whatever skins the world defines.
    /// </summary>
    private static Color Skin(int index) => Host.World.customization.skins[index].color;

    /// <summary>
    /// Puts the hat on the local player, then creates a dummy and updates it once with a null
    /// player, the way the passport preview is updated in these tests.
    /// </summary>
    private static PlayerCustomizationDummy OpenPassport(string hat = "Holiday_Hat")
    {
        Host.Wear(PhotonNetwork.LocalPlayer, hat);
        PlayerCustomizationDummy dummy = Host.World.CreateDummy("Passport");
        dummy.UpdateDummy(null);
        return dummy;
    }

    [Fact]
    public void TheFirstUpdateOfADummyInsertsThePlaceholderAndTheNineHatsOnce()
    {
        PlayerCustomizationDummy dummy = OpenPassport("Hat_01");
        // A second UpdateDummy on the same dummy; the next assertion still expects exactly the
        // inserted list after index 40, so a repeated insertion would lengthen that tail and fail.
        dummy.UpdateDummy(null);

        Renderer[] hats = dummy.refs.playerHats;
        Assert.Equal(HolidayHatTests.InsertedHats, hats.Skip(40).Select(h => h.name));
        Assert.Equal("Hat_01", Host.Shown(dummy.refs).name);
        // The dummy's renderer at index 48 must hold none of the Santa hat prefab renderer's
        // material objects.
        Assert.DoesNotContain(hats[48].materials, HolidayHatPlugin.SantaHatPrefab.GetComponent<Renderer>().materials.Contains);
    }

    [Fact]
    public void TheDummyShowsTheDatedHatPreparedForTheOutfitAndTheFishWithoutItsBones()
    {
        // 26 December of this year, the date on which the dummy is expected to show the ribbon.
        Host.SetDates(Host.ThisYear(12, 26));
        Renderer ribbon = Host.Shown(OpenPassport().refs);
        Assert.Equal("Ribbon", ribbon.name);
        Material fitHat = Host.World.customization.fits[0].fitHatMaterial;
        Assert.Equal(fitHat.GetColor("_BaseColor"), ribbon.materials[0].GetColor("_BaseColor"));
        Assert.Equal((-0.64f, 0.1355f), (ribbon.materials[0].GetTextureOffset(CharacterCustomization.MainTex).x, ribbon.materials[0].GetTextureOffset(CharacterCustomization.MainTex).y));

        // A boot date of 1 April last year makes the next dummy show the fish hat, whose renderer
        // is enabled while its first child stays inactive.
        HolidayHatPlugin.UpdatePlayerBootDate(PhotonNetwork.LocalPlayer, new DateTime(DateTime.Today.Year - 1, 4, 1));
        Renderer fish = Host.Shown(OpenPassport().refs);
        Assert.Equal("FishHat", fish.name);
        Assert.True(fish.enabled);
        Assert.False(fish.transform.GetChild(0).gameObject.activeSelf);
    }

    [Fact]
    public void AStatueGetsTheStoneMaterialOnEverySkinToneSlot()
    {
        // With this year's Easter date, the statue's shown hat must have its middle material
        // replaced by stone while the outer two keep their own.
        Host.SetDates(HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year));
        Host.Wear(PhotonNetwork.LocalPlayer);
        PlayerCustomizationDummy statue = Host.World.CreateDummy("Statue", statueOf: Host.Scout);
        statue.UpdateDummy(PhotonNetwork.LocalPlayer);

        // Material names go through CleanedName before they are compared with plain names.
        string[] materials = Host.Shown(statue.refs).materials.Select(m => HolidayHatPlugin.CleanedName(m.name)).ToArray();
        Assert.Equal(new[] { "M_BunnyNoseVisible", "M_Stone", "M_BunnyNoseVisible" }, materials);
    }

    [Fact]
    public void TheHolidayHatsTakeTheChosenSkinAdaptedToEachMaterialsHueShift()
    {
        PlayerCustomizationDummy dummy = OpenPassport("Hat_01");
        Renderer party = dummy.refs.playerHats[41];
        Material[] shifting = party.materials;
        // Give the first material a hue shift (_HueStr 1, shift 0.1 in the second component) and
        // write the array back to the renderer before colouring.
        shifting[0].SetFloat("_HueStr", 1f);
        shifting[0].SetVector("_HueShifts", new Vector4(0f, 0.1f, 0f, 0f));
        party.SetMaterials(shifting.ToList());

        // After SetPlayerColor(1), the unshifted hat at index 42 takes skin 1 exactly, while the
        // shifted one gets different RGB values but the same hue to four decimals.
        dummy.SetPlayerColor(1);
        Assert.Equal(Skin(1), dummy.refs.playerHats[42].materials[0].GetColor(CharacterCustomization.SkinColor));
        Color shifted = party.materials[0].GetColor(CharacterCustomization.SkinColor);
        Assert.NotEqual(Skin(1), shifted);
        Color.RGBToHSV(shifted, out float hue, out _, out _);
        Color.RGBToHSV(Skin(1), out float skinHue, out _, out _);
        Assert.Equal(skinHue, hue, 4);

        // A grey skin has no hue of its own: the shifted first vanilla skin lends it one.
        Color grey = HolidayHatPatcher.AdaptSkinColor(new Color(0.5f, 0.5f, 0.5f), shifting[0]);
        // A saturation above 0.01 shows that the grey input came back tinted.
        Color.RGBToHSV(grey, out _, out float saturation, out _);
        Assert.True(saturation > 0.01f);
    }

    [Fact]
    public void SkinColorSlidersFaceColoursAreUsedOnlyWhileThatModIsLoaded()
    {
        // The compatibility class caches whether the mod is loaded in this static field; clearing
        // it before and after forces a fresh check in both halves of the test.
        FieldInfo cache = typeof(SkinColorSlidersCompatibility).GetField("_enabled", BindingFlags.NonPublic | BindingFlags.Static)!;
        var green = new Color(0.2f, 0.8f, 0.4f);
        var data = new PersistentPlayerData();
        // Stored skin index 2 is the colour expected for any player without a slider colour.
        data.customizationData.currentSkin = 2;
        try
        {
            Chainloader.LoadPlugin(typeof(SkinColorSlidersPlugin));
            cache.SetValue(null, null);
            // The face colour is registered only for the local actor, so the remote player below
            // still resolves to skin 2.
            SkinColorManager.SetColor(PhotonNetwork.LocalPlayer.ActorNumber, SkinColorManager.SkinPart.Face, green);

            PlayerCustomizationDummy dummy = OpenPassport("Hat_01");
            dummy.SetPlayerColor(0);
            Assert.Equal(green, dummy.refs.playerHats[45].materials[1].GetColor(CharacterCustomization.SkinColor));
            Assert.Equal(green, HolidayHatPatcher.GetPlayerSkinColor(data, PhotonNetwork.LocalPlayer));
            Assert.Equal(Skin(2), HolidayHatPatcher.GetPlayerSkinColor(data, Host.Remote));
        }
        finally
        {
            // Unloading in finally keeps a failed assertion from leaving the mod registered for
            // later tests.
            Chainloader.PluginInfos.Remove("com.snosz.skincolorsliders");
            cache.SetValue(null, null);
        }

        // With the plugin removed and the cache cleared, vanilla skins apply again, even for the
        // local player whose green face colour is still set.
        PlayerCustomizationDummy vanilla = OpenPassport("Hat_01");
        vanilla.SetPlayerColor(0);
        Assert.Equal(Skin(0), vanilla.refs.playerHats[45].materials[1].GetColor(CharacterCustomization.SkinColor));
        Assert.Equal(Skin(2), HolidayHatPatcher.GetPlayerSkinColor(data, PhotonNetwork.LocalPlayer));
    }
}
