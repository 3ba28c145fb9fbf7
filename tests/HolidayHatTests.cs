/*
 * Checks that the plug-in adds a Holiday Hat option and nine holiday hats, both to the passport
 * and to every character's hat renderers. It also checks which hat each character shows for a
 * date, outfit, accessory, hidden body, bot copy, scoutmaster or ignored cosmetics. Most tests
 * call Host.SetDates, then Host.Wear for a player, then read the active renderer through
 * Host.Shown, in that order. The world, its characters and their flags are reached through Host's
 * static members. Whatever a test changes there is therefore shared with the tests that run after
 * it.
 */
using System;
using System.Globalization;
using System.Linq;
using HolidayHat.Example;
using HolidayHat.Patchers;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace HolidayHat.Tests;

/// <summary>The Holiday Hat in the passport and on characters.</summary>
public class HolidayHatTests
{
    /// <summary>
    /// The order fixes the indexes from 41. PartyHat is 41, BunnyEars 41 + 4 = 45, SantaHat 41 + 7
    /// = 48 and Ribbon 49, which the index asserts below rely on.
    /// </summary>
    public static readonly string[] HolidayHats = ["PartyHat", "HeartArrowHeadHat", "StPatrickHat", "FishHat", "BunnyEars", "HardHat", "PilgrimHat", "SantaHat", "Ribbon"];

    /// <summary>The hat renderers from index 40 on, once the plug-in has inserted its own.</summary>
    public static readonly string[] InsertedHats = [.. HolidayHats.Prepend("HolidayHatPlaceholder").Append("OverrideHat_0").Append("OverrideHat_1")];

    private static CustomizationRefs ScoutRefs => Host.Scout.refs.customization.refs;

    [Fact]
    public void ThePassportGetsTheHolidayOptionsAndOutfitOverridesMovePastThem()
    {
        Customization customization = Host.World.customization;
        // The passport gains "Holiday_Hat" plus the nine hats, ten options in all. Since the final
        // length is 50, VanillaHatCount is 40, matching HolidayHatCosmeticIndex.
        Assert.Equal(HolidayHats.Prepend("Holiday_Hat"), customization.hats.Skip(GameWorld.VanillaHatCount).Select(h => h.name));
        Assert.Equal((40, 41, 49), (HolidayHatPlugin.HolidayHatCosmeticIndex, HolidayHatPlugin.MinHatIndex, HolidayHatPlugin.MaxHatIndex));
        Assert.Same(HolidayHatPlugin.HolidayHatIcon, customization.hats[40].texture);
        Assert.Same(HolidayHatPlugin.SantaHatIcon, customization.hats[48].texture);
        Assert.Equal(48, HolidayHatPlugin.GetHatIndex(Host.ThisYear(12, 25)));
        Assert.Equal(45, HolidayHatPlugin.GetHatIndex(HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year)));
        // Outfit 1's override hat is moved past the ten inserted options, to 40 + 10 = 50. That is
        // where "OverrideHat_0" sits in a character's renderers.
        Assert.Equal(GameWorld.VanillaHatCount + 10, customization.fits[1].overrideHatIndex);

        // A second option of the same name is refused.
        Assert.False(HolidayHatPatcher.CreateHatOption(customization, "SantaHat", null));
        Assert.Equal(50, customization.hats.Length);
    }

    [Fact]
    public void EachCharacterGetsThePlaceholderAndTheNineHatsBeforeItsOverrideHats()
    {
        // A character spawned as a copy of a player who is not otherwise in the room must still
        // get the inserted renderers.
        Character copy = Host.World.SpawnCharacter("Copy", PhotonNetwork.LocalPlayer, copyOf: new Player(9, "Nobody"));
        Renderer[] hats = copy.refs.customization.refs.playerHats;

        Assert.Equal(52, hats.Length);
        Assert.Equal(InsertedHats, hats.Skip(40).Select(h => h.name));
        Transform bone = copy.transform.Find(GameWorld.HatBonePath);
        // Only the nine hats at 41 to 49 are checked. Each one, with all its children, starts
        // inactive, hangs directly on the hat bone and uses the hat layer.
        Assert.All(hats.Skip(41).Take(9), hat =>
        {
            Assert.False(hat.gameObject.activeSelf);
            Assert.Same(bone, hat.transform.parent);
            Assert.All(hat.GetComponentsInChildren<Transform>(true), t => Assert.Equal(GameWorld.HatLayer, t.gameObject.layer));
        });
        Material[] scoutFish = ScoutRefs.playerHats[44].materials;
        // The inserted fish hat must hold its own material instances. None may be shared with the
        // scout's fish hat or with the prefab's renderer, so changing one character's colours
        // leaves the others alone.
        Assert.DoesNotContain(hats[44].materials, m => scoutFish.Contains(m) || HolidayHatPlugin.FishHatPrefab.GetComponent<Renderer>().materials.Contains(m));
    }

    [Fact]
    public void WearingTheHolidayHatShowsTheHatOfThePlayersDateInTheirSkinColour()
    {
        Host.SetDates(HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year));
        Host.Wear(PhotonNetwork.LocalPlayer, skin: 1);

        Renderer hat = Host.Shown(ScoutRefs);
        Assert.Equal("BunnyEars", hat.name);
        Material[] materials = hat.materials;
        // Material 1 of the bunny ears takes the colour of the skin chosen in Wear, here skin 1.
        Assert.Equal(Host.World.customization.skins[1].color, materials[1].GetColor(CharacterCustomization.SkinColor));
        // Material names from the materials getter carry " (Instance)", so the name is cleaned
        // before comparing.
        Assert.Equal("M_BunnyNoseVisible", HolidayHatPlugin.CleanedName(materials[0].name));
        // The hat shadow is made to use the shown hat's mesh. Its renderer is expected to hold 3
        // materials.
        Assert.Same(hat.GetComponent<MeshFilter>().sharedMesh, ScoutRefs.hatShadowMeshFilter.sharedMesh);
        Assert.Equal(3, ScoutRefs.hatShadowMeshFilter.GetComponent<Renderer>().materials.Length);
    }

    [Fact]
    public void OnAnOrdinaryDayTheDefaultHatShowsAndOnAGameHatHolidayTheGameHat()
    {
        Host.SetDates(Host.ThisYear(8, 15));
        Host.Wear(PhotonNetwork.LocalPlayer);
        // A date with no holiday entry falls back to the default game hat.
        Assert.Equal("Hat_03", Host.Shown(ScoutRefs).name);

        Host.SetDates(Host.ThisYear(10, 31));
        Host.Wear(PhotonNetwork.LocalPlayer);
        Renderer hat = Host.Shown(ScoutRefs);
        // On a date the game itself marks with one of its hats, that game hat is shown and its
        // mesh goes to the shadow.
        Assert.Equal("Hat_27", hat.name);
        Assert.Same(hat.GetComponent<MeshFilter>().sharedMesh, ScoutRefs.hatShadowMeshFilter.sharedMesh);
    }

    [Fact]
    public void OutfitAccessoryAndHiddenBodyRulesShapeTheHat()
    {
        // An outfit that overrides the hat keeps its own hat.
        Host.SetDates(Host.ThisYear(12, 25));
        // Without outfit 1 this date would give the SantaHat, but the outfit's own override hat
        // wins.
        Host.Wear(PhotonNetwork.LocalPlayer, outfit: 1);
        Assert.Equal("OverrideHat_0", Host.Shown(ScoutRefs).name);

        // The pilgrim hat takes the outfit's hat and shoe materials.
        Host.SetDates(HolidayHatPlugin.GetThursdayOfMonth(DateTime.Today.Year, 11, 4, new GregorianCalendar()));
        Host.Wear(PhotonNetwork.LocalPlayer);
        Material[] pilgrim = Host.Shown(ScoutRefs).materials;
        CustomizationOption fit = Host.World.customization.fits[0];
        Assert.Equal(fit.fitHatMaterial.GetColor("_BaseColor"), pilgrim[0].GetColor("_BaseColor"));
        Assert.Same(fit.fitMaterialShoes.GetTexture("_MainTex"), pilgrim[1].GetTexture("_MainTex"));
        // The pilgrim's second material takes the shoe texture and the shoe tint darkened to a
        // quarter.
        Assert.Equal(fit.fitMaterialShoes.GetColor("_Tint") * 0.25f, pilgrim[1].GetColor("_Tint"));
        // The third material reuses the first material's texture.
        Assert.Same(pilgrim[0].GetTexture("_MainTex"), pilgrim[2].GetTexture("_MainTex"));

        // Accessory 17 hides the bunny's nose; a hidden body hides the bunny with 100, other hats with 1.
        Host.SetDates(HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year));
        Host.Scout.refs.hideTheBody.isShowing = false;
        Host.Wear(PhotonNetwork.LocalPlayer, accessory: 17);
        Host.Scout.refs.hideTheBody.isShowing = true;
        Material[] bunny = Host.Shown(ScoutRefs).materials;
        // With accessory 17 worn, the nose material is replaced by one named exactly "M_NoRender".
        Assert.Equal("M_NoRender", bunny[0].name);
        Assert.Equal(100f, bunny[1].GetFloat("_VertexGhost"));
    }

    [Fact]
    public void ABotCopyFollowsItsPlayerWhileTheScoutmasterAndIgnoredCosmeticsAreSkipped()
    {
        Host.SetDates(Host.ThisYear(12, 25));
        // The bot is owned by the local player but copies Remote, so it must follow Remote's hat
        // rather than its owner's.
        Character bot = Host.World.SpawnCharacter("Remote's bot", PhotonNetwork.LocalPlayer, copyOf: Host.Remote);
        var owner = new Player(10, "Scoutmaster's owner");
        Character scoutmaster = Host.World.SpawnCharacter("Scoutmaster", owner);
        // Scoutmaster and ignored characters are both owned by the player dressed below. They are
        // still expected to keep the placeholder at 40.
        scoutmaster.data.isScoutmaster = true;
        Character ignored = Host.World.SpawnCharacter("Ignored", owner);
        ignored.refs.customization.ignorePlayerCosmetics = true;

        Host.Wear(Host.Remote);
        Host.Wear(owner);

        Assert.Equal("SantaHat", Host.Shown(Host.RemoteCharacter.refs.customization.refs).name);
        Assert.Equal("SantaHat", Host.Shown(bot.refs.customization.refs).name);
        Assert.Equal("HolidayHatPlaceholder", Host.Shown(scoutmaster.refs.customization.refs).name);
        Assert.Equal("HolidayHatPlaceholder", Host.Shown(ignored.refs.customization.refs).name);
    }
}
