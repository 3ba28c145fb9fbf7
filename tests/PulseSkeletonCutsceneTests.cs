/*
 * Tests the patched status pulse, the skeleton toggle and the cosmetics copied onto the peak
 * cutscene characters. Each test sets dates, boot dates and worn hats through Host, then calls
 * PulseStatus, SetSkeleton or PeakHandler.SetCosmetics and inspects the renderers and materials
 * that result. DOTween is advanced by hand with ManualUpdate, so the pulse fade is checked without
 * waiting in real time. The cutscene tests compare hat-name order across the copies and read log
 * output captured by Host.Capture.
 */
using System;
using System.Linq;
using DG.Tweening;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace HolidayHat.Tests;

/// <summary>The status pulse, the skeleton and the ending cutscene.</summary>
public class PulseSkeletonCutsceneTests
{
    private static readonly Color Red = new(1f, 0.2f, 0.2f);

    /// <summary>
    /// The customization refs of the scout character that the local player wears hats on.
    /// </summary>
    private static CustomizationRefs ScoutRefs => Host.Scout.refs.customization.refs;

    /// <summary>
    /// Uses 15 August this year with a boot date of 1 April last year, then wears the default hat
    /// so that Host.Shown returns the fish hat.
    /// </summary>
    private static Renderer WearFishHat()
    {
        Host.SetDates(Host.ThisYear(8, 15));
        HolidayHatPlugin.UpdatePlayerBootDate(PhotonNetwork.LocalPlayer, new DateTime(DateTime.Today.Year - 1, 4, 1));
        Host.Wear(PhotonNetwork.LocalPlayer);
        return Host.Shown(ScoutRefs);
    }

    [Fact]
    public void APulseReachesEveryMaterialOfTheFishHatAndFadesOverHalfASecond()
    {
        Renderer fish = WearFishHat();
        Host.Scout.refs.customization.PulseStatus(Red, 0.8f);

        // Passing true includes inactive children, so the inactive bones' material is counted too,
        // making two in all.
        Material[] materials = fish.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials).ToArray();
        Assert.Equal(2, materials.Length);
        Assert.All(materials, m => Assert.Equal((Red, 0.8f), (m.GetColor(CharacterCustomization.StatusColor), m.GetFloat(CharacterCustomization.StatusGlow))));
        // Advancing tweens by 0.5 s must bring every glow back to 0.
        DOTween.ManualUpdate(0.5f);
        Assert.All(materials, m => Assert.Equal(0f, m.GetFloat(CharacterCustomization.StatusGlow)));
    }

    [Fact]
    public void APulseLeavesOtherHatsAlone()
    {
        Host.SetDates(Host.ThisYear(12, 25));
        Host.Wear(PhotonNetwork.LocalPlayer);
        Host.Scout.refs.customization.PulseStatus(Red, 1f);

        // On 25 December the shown hat's first material keeps the default status colour, while the
        // body renderer does turn red.
        Assert.Equal(default, Host.Shown(ScoutRefs).materials[0].GetColor(CharacterCustomization.StatusColor));
        Assert.Equal(Red, ScoutRefs.PlayerRenderers[0].materials[0].GetColor(CharacterCustomization.StatusColor));
    }

    [Fact]
    public void TurningIntoASkeletonAndBackSwapsTheFishForItsBones()
    {
        Renderer fish = WearFishHat();
        Renderer bones = fish.transform.GetChild(0).GetComponent<Renderer>();

        // Going skeleton disables the fish renderer, activates the bones with M_Skeleton, and
        // points the hat shadow at the bones' mesh; turning back reverses all three.
        ScoutRefs.SetSkeleton(true, true);
        Assert.False(fish.enabled);
        Assert.True(bones.gameObject.activeSelf);
        Assert.Equal("M_Skeleton", HolidayHatPlugin.CleanedName(bones.materials[0].name));
        Assert.Same(bones.GetComponent<MeshFilter>().sharedMesh, ScoutRefs.hatShadowMeshFilter.sharedMesh);

        ScoutRefs.SetSkeleton(false, true);
        Assert.True(fish.enabled);
        Assert.False(bones.gameObject.activeSelf);
        Assert.Same(fish.GetComponent<MeshFilter>().sharedMesh, ScoutRefs.hatShadowMeshFilter.sharedMesh);
    }

    [Fact]
    public void ARemoteSkeletonIsFoundByActorNumberAndAPlayerWhoLeftIsSkipped()
    {
        // A remote player at Easter: after SetSkeleton, the first material becomes M_NoRender and
        // the middle one becomes M_Skeleton.
        Host.SetDates(HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year));
        Host.Wear(Host.Remote);
        CustomizationRefs remote = Host.RemoteCharacter.refs.customization.refs;
        remote.SetSkeleton(true, false);
        Assert.Equal(new[] { "M_NoRender", "M_Skeleton", "M_BunnyNoseVisible" }, Host.Shown(remote).materials.Select(m => HolidayHatPlugin.CleanedName(m.name)));
        remote.SetSkeleton(false, false);

        // Actor 12 is given a character and a boot date but never enters the room, so SetSkeleton
        // skips it and the second material stays M_BunnyEars.
        var gone = new Player(12, "Gone");
        HolidayHatPlugin.UpdatePlayerBootDate(gone, HolidayHatPlugin.GetGregorianEaster(DateTime.Today.Year));
        CustomizationRefs refs = Host.World.SpawnCharacter("Gone", gone).refs.customization.refs;
        Host.Wear(gone);
        refs.SetSkeleton(true, false);
        Assert.Equal("M_BunnyEars", HolidayHatPlugin.CleanedName(Host.Shown(refs).materials[1].name));
    }

    [Fact]
    public void CutsceneCopiesGetTheMissingHatsInOrderAndShowEachCharactersHat()
    {
        Host.SetDates(Host.ThisYear(12, 25));
        Host.Wear(PhotonNetwork.LocalPlayer);
        Host.Wear(Host.Remote, "Hat_05");
        PeakHandler peak = Host.World.CreatePeakHandler(2);
        peak.SetCosmetics([Host.Scout, Host.RemoteCharacter]);

        // Every cutscene copy must end up with the scout's hat names in the same order, so the
        // same index picks the same hat on the original and on each copy.
        string[] names = ScoutRefs.playerHats.Select(h => h.name).ToArray();
        Assert.All(peak.cutsceneScoutRefs.Concat(peak.finalCutsceneScoutRefs).Append(peak.firstCutsceneScout), copy => Assert.Equal(names, copy.playerHats.Select(h => h.name)));
        Assert.Equal("SantaHat", Host.Shown(peak.firstCutsceneScout).name);
        Assert.Equal("SantaHat", Host.Shown(peak.cutsceneScoutRefs[0]).name);
        Assert.Equal("Hat_05", Host.Shown(peak.finalCutsceneScoutRefs[1]).name);
    }

    [Fact]
    public void ACopyThatHasEveryHatIsLeftAloneAndOneWithoutRenderersIsReported()
    {
        PeakHandler peak = Host.World.CreatePeakHandler(1);
        peak.SetCosmetics([Host.Scout]);
        // The first copy already has every hat, so the second SetCosmetics must leave this exact
        // array in place.
        Renderer[] synced = peak.cutsceneScoutRefs[0].playerHats;
        // Emptying one final copy's hats makes the hat lookup fail; it is logged with the copy's
        // field name and index, and the call still returns.
        peak.finalCutsceneScoutRefs[0].playerHats = [];

        string log = Host.Capture(() => peak.SetCosmetics([Host.Scout]));
        Assert.Same(synced, peak.cutsceneScoutRefs[0].playerHats);
        Assert.Contains("Cannot find renderer in dst", log);
        Assert.Contains("Something went wrong [finalCutsceneScoutRefs-0]...", log);
    }
}
