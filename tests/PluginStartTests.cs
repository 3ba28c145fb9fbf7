/*
 * Checks the state that the plugin's Awake leaves behind once the Host harness has loaded it. It
 * covers the load log line, the default-hat setting, the exact set of methods patched under the
 * plugin's Harmony id, and three date-to-hat lookups. It also checks the bundled materials and
 * shaders, the nine custom hats with their icons, and the client date.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HolidayHat.Tests;

public class PluginStartTests
{
    [Fact]
    public void AwakeBindsTheConfigPatchesTheGameRegistersTheDatesAndLoadsTheBundle()
    {
        Assert.Contains("HolidayHatPlugin HolidayHat is loaded!", Host.LoadLog);
        Assert.Equal(3, HolidayHatPlugin.DefaultPlayerHatIndex.Value);

        // Only methods whose patch owners include the plugin's id are kept, formatted as
        // Type.Method and sorted, so the comparison does not depend on patch order.
        string[] patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(HolidayHatPlugin.Id))
            .Select(m => $"{m.DeclaringType.Name}.{m.Name}").Order().ToArray();
        Assert.Equal(new[]
        {
            "CharacterCustomization.Awake", "CharacterCustomization.OnPlayerDataChange", "CharacterCustomization.PulseStatus",
            "CustomizationRefs.SetSkeleton", "GameUtils.Awake", "PassportManager.Awake", "PeakHandler.SetCosmetics",
            "PlayerCustomizationDummy.SetPlayerColor", "PlayerCustomizationDummy.UpdateDummy",
        }, patched);

        Assert.Equal(27, HolidayHatPlugin.GetHatIndex(Host.ThisYear(10, 31)));
        Assert.Equal(7, HolidayHatPlugin.GetHatIndex(Host.ThisYear(11, 11)));
        // The fourth Thursday of November this year plus one day.
        DateTime blackFriday = HolidayHatPlugin.GetThursdayOfMonth(DateTime.Today.Year, 11, 4, new GregorianCalendar()).AddDays(1);
        Assert.Equal(21, HolidayHatPlugin.GetHatIndex(blackFriday));

        Assert.Equal("M_NoRender", HolidayHatPlugin.NoRenderMaterial.name);
        foreach (Material material in new[] { HolidayHatPlugin.DefaultPilgrimHatMaterial, HolidayHatPlugin.DefaultRibbonHatMaterial, HolidayHatPlugin.DefaultPartyHatMaterial })
        {
            // Each default material's shader must be the same object that Shader.Find returns for
            // its name.
            Assert.Same(Shader.Find(material.shader.name), material.shader);
        }

        Assert.Equal(new[] { "PartyHat", "HeartArrowHeadHat", "StPatrickHat", "FishHat", "BunnyEars", "HardHat", "PilgrimHat", "SantaHat", "Ribbon" },
            HolidayHatPlugin.customHolidayHats.Select(h => h.name));
        // The fish hat's first child is checked along with the nine hats; every material on all of
        // them must use the W/Character shader.
        Assert.All(HolidayHatPlugin.customHolidayHats.Append(HolidayHatPlugin.FishHatPrefab.transform.GetChild(0).gameObject),
            hat => Assert.All(hat.GetComponent<Renderer>().materials, m => Assert.Same(Shader.Find("W/Character"), m.shader)));
        Assert.All(new[] { HolidayHatPlugin.HolidayHatIcon, HolidayHatPlugin.PartyHatIcon, HolidayHatPlugin.BunnyEarsIcon, HolidayHatPlugin.RibbonHatIcon }, Assert.NotNull);
        Assert.Equal(DateTime.Today, HolidayHatPlugin.ClientDate);
    }
}
