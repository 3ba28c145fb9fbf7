/*
 * Registers a BepInEx plugin that maps calendar days to hat indices and decides which hat each
 * networked player wears. On startup it applies Harmony patches, fills a month-and-day table of
 * holiday hat indices, and loads an asset bundle whose callback stores hat prefabs, materials and
 * icons in static properties. The room's date arrives through ReceiveTimestamp, which sets the
 * shared HolidayHatIndex to the table's entry or to -1 when the day has none. Per-player default
 * hats and boot dates are recorded by the Update methods and read by GetHatOrDefault, which
 * recomputes the holiday from date rules when a player's boot year differs from this client's.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HolidayHat.Patchers;
using Photon.Realtime;
using Peak;
using PEAKLib.Core;
using PEAKLib.Core.Extensions;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace HolidayHat;

/// <summary>
/// Hard dependencies stop BepInEx from loading this plugin when they are absent; soft ones only
/// make those plugins load first when they are installed.
/// </summary>
[BepInDependency("com.github.PEAKModding.PEAKLib.Core", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.PEAKModding.SoftDependencyFix", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.BrivoZa.BebeilleHats", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MoreCustomizations", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.snosz.skincolorsliders", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(Id, "HolidayHat", "1.0.0")]
public class HolidayHatPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned at the start of Awake; any static method here that logs will throw if it is called
    /// before Awake has run.
    /// </summary>
    internal static ManualLogSource Log { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    
    public static int MaxHatIndex;

    public static int MinHatIndex = 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetHatIndex(DateTime date) => holidayDictionary[new(2000, date.Date.Month, date.Date.Day)];
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasHatIndex(DateTime date) => holidayDictionary.ContainsKey(new(2000, date.Date.Month, date.Date.Day));

    /// <summary>
    /// Keys always use year 2000 with the month and day of the source date, so every year shares
    /// one entry per calendar day. Because 2000 is a leap year, February 29 is also a valid key.
    /// </summary>
    private static Dictionary<DateTime, int> holidayDictionary = [];

    /// <summary>
    /// Only used for the Holiday Hats that exist in-game, for calibration
    /// </summary>
    public static int HolidayHatCosmeticIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] set; } = 0;

    /// <summary>
    /// Room-wide hat index. ReceiveTimestamp sets it to -1 when the room's date has no entry in the
    /// table, and that negative value is what ShouldUseDefaultHat tests.
    /// </summary>
    public static int HolidayHatIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = 0;

    public static bool UseCustomHolidayHat { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; }

    public static bool IsBunnyEars { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = false;

    public static Texture2D? HolidayHatIcon = null;

    public static ConfigEntry<int> DefaultPlayerHatIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static GameObject YesterdayHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static GameObject TodayHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static GameObject TomorrowHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static GameObject CurrentHolidayHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static int YesterdayHatIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = 0;

    public static int TodayHatIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = 0;

    public static int TomorrowHatIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = 0;

    /// <summary>
    /// Stays DateTime.MinValue until LoadHolidayHatAssets sets it to today. GetHatOrDefault
    /// compares boot-date years against it.
    /// </summary>
    public static DateTime ClientDate { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = new();

    /// <summary>
    /// Null until ReceiveTimestamp stores the room's date, with the time of day dropped.
    /// </summary>
    public static DateTime? RoomDate { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null;

    public static Material NoRenderMaterial { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static Material DefaultPilgrimHatMaterial { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static Material DefaultRibbonHatMaterial { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static Material DefaultPartyHatMaterial { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static GameObject PartyHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject HeartArrowHeadHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject StPatrickHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject FishHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject BunnyEarsPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject HardHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject PilgrimHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject SantaHatPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;
    public static GameObject RibbonPrefab { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set; } = null!;

    public static Texture2D? PartyHatIcon = null;
    public static Texture2D? HeartArrowHeadHatIcon = null;
    public static Texture2D? StPatrickHatIcon = null;
    public static Texture2D? FishHatIcon = null;
    public static Texture2D? BunnyEarsIcon = null;
    public static Texture2D? HardHatIcon = null;
    public static Texture2D? PilgrimHatIcon = null;
    public static Texture2D? SantaHatIcon = null;
    public static Texture2D? RibbonHatIcon = null;

    /// <summary>
    /// Useful if you use gifts for customization, which would prevent usage of the hat holiday.
    /// </summary>
    public static List<GameObject> customHolidayHats = [];

    /// <summary>
    /// Live view over the table's values, so it reflects later SetHatIndex calls without being
    /// fetched again.
    /// </summary>
    public static Dictionary<DateTime, int>.ValueCollection HolidayHatIndexes { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => holidayDictionary.Values; }

    #region Metadata

    public static string Name => "HolidayHat";

    public const string Id = "com.github.BrivoZa.HolidayHat";

    public static string Version => "1.0.0";

    #endregion Metadata

    private void Awake()
    {
        Log = Logger;

        // Resetting the list here keeps the bundle callback from appending onto entries left by an
        // earlier Awake.
        customHolidayHats = [];

        Harmony harmony = new (Id);
        // Applies only the patches declared in HolidayHatPatcher.
        harmony.PatchAll(typeof(HolidayHatPatcher));

        DefaultPlayerHatIndex = Config.Bind("General", "Default Hat Index", 0, "The index hat to use when no holidays are currently happening, as it appears in the Passport. (starts at 0)");

        GregorianCalendar cal = new ();

        // Only days whose CheckSecularHolidays result is a number are registered below, and each
        // one uses that same number. Moving holidays are resolved for the year the plugin starts
        // and then stored by month and day alone. For example, Mother's Day 2024 becomes May 12,
        // and a lookup for May 12 in any other year returns 8.
        SetHatIndex(new DateTime(DateTime.Today.Year, 4, 22), 35);
        // Second Sunday of May (Mother's Day).
        SetHatIndex(GetNbSundayAfter(new DateTime(DateTime.Today.Year, 5, 1, cal), 2, cal), 8);
        // Third Sunday of June (Father's Day). This matches the value
        // CheckSecularHolidays returns "33" for.
        SetHatIndex(GetNbSundayAfter(new DateTime(DateTime.Today.Year, 6, 1, cal), 3, cal), 33);
        // Halloween is 27, the same value CheckSecularHolidays returns for October 31.
        SetHatIndex(new DateTime(DateTime.Today.Year, 10, 31), 27);
        // One day after the fourth Thursday of November, the "US Thanksgiving" date used in
        // CheckSecularHolidays. This keys Black Friday, which returns "21" there.
        SetHatIndex(cal.AddDays(GetThursdayOfMonth(DateTime.Today.Year, 11, 4, cal), 1), 21);
        // November 11 is 7, matching the Remembrance/Veterans' Day branch.
        SetHatIndex(new DateTime(DateTime.Today.Year, 11, 11), 7);

        // Materials, prefabs, icons and ClientDate are set only inside this callback, so they keep
        // their defaults until it has run.
        BundleLoader.LoadBundleAndContentsWithName(this, "holidayhat.peakbundle", LoadHolidayHatAssets);

        Log.LogInfo($"HolidayHatPlugin {Name} is loaded!");
    }

    private void LoadHolidayHatAssets(PeakBundle bundle)
    {
        NoRenderMaterial = bundle.LoadAsset<Material>("M_NoRender.mat");

        DefaultPilgrimHatMaterial = bundle.LoadAsset<Material>("M_PilgrimHat.mat");
        DefaultRibbonHatMaterial = bundle.LoadAsset<Material>("M_Ribbon.mat");
        DefaultPartyHatMaterial = bundle.LoadAsset<Material>("M_PartyHat.mat");

        Log.LogInfo($"Loaded material {NoRenderMaterial.name}!");
        Log.LogInfo($"Loaded material {DefaultPilgrimHatMaterial.name}!");
        Log.LogInfo($"Loaded material {DefaultRibbonHatMaterial.name}!");
        Log.LogInfo($"Loaded material {DefaultPartyHatMaterial.name}!");

        // Each material from the bundle gets back the shader of the same name found at runtime.
        // Shader.Find returns null when no shader of that name is loaded.
        DefaultPilgrimHatMaterial.shader = Shader.Find(DefaultPilgrimHatMaterial.shader.name);
        DefaultRibbonHatMaterial.shader = Shader.Find(DefaultRibbonHatMaterial.shader.name);
        DefaultPartyHatMaterial.shader = Shader.Find(DefaultPartyHatMaterial.shader.name);

        PartyHatPrefab = LoadHolidayHat(bundle, "PartyHat.prefab");
        HeartArrowHeadHatPrefab = LoadHolidayHat(bundle, "HeartArrowHeadHat.prefab");
        StPatrickHatPrefab = LoadHolidayHat(bundle, "StPatrickHat.prefab");
        FishHatPrefab = LoadHolidayHat(bundle, "FishHat.prefab");
        BunnyEarsPrefab = LoadHolidayHat(bundle, "BunnyEars.prefab");
        HardHatPrefab = LoadHolidayHat(bundle, "HardHat.prefab");
        PilgrimHatPrefab = LoadHolidayHat(bundle, "PilgrimHat.prefab");
        SantaHatPrefab = LoadHolidayHat(bundle, "SantaHat.prefab");
        RibbonPrefab = LoadHolidayHat(bundle, "Ribbon.prefab");

        // The order here fixes each prefab's position in customHolidayHats: PartyHat is at 0 and
        // Ribbon is at 8.
        customHolidayHats.Add(PartyHatPrefab);
        customHolidayHats.Add(HeartArrowHeadHatPrefab);
        customHolidayHats.Add(StPatrickHatPrefab);
        customHolidayHats.Add(FishHatPrefab);
        customHolidayHats.Add(BunnyEarsPrefab);
        customHolidayHats.Add(HardHatPrefab);
        customHolidayHats.Add(PilgrimHatPrefab);
        customHolidayHats.Add(SantaHatPrefab);
        customHolidayHats.Add(RibbonPrefab);

        // Set here, not in Awake, so ClientDate is still MinValue before the bundle has loaded.
        ClientDate = DateTime.Today;

        HolidayHatIcon = bundle.LoadAsset<Texture2D>("HolidayHatOption.png");
        PartyHatIcon = bundle.LoadAsset<Texture2D>("PartyHatIcon.png");
        HeartArrowHeadHatIcon = bundle.LoadAsset<Texture2D>("HeartArrowHeadHatIcon.png");
        StPatrickHatIcon = bundle.LoadAsset<Texture2D>("StPatrickHatIcon.png");
        FishHatIcon = bundle.LoadAsset<Texture2D>("FishHatIcon.png");
        BunnyEarsIcon = bundle.LoadAsset<Texture2D>("BunnyHatIcon.png");
        HardHatIcon = bundle.LoadAsset<Texture2D>( "HardHatIcon.png");
        PilgrimHatIcon = bundle.LoadAsset<Texture2D>("PilgrimHatIcon.png");
        SantaHatIcon = bundle.LoadAsset<Texture2D>("SantaHatIcon.png");
        RibbonHatIcon = bundle.LoadAsset<Texture2D>("RibbonHatIcon.png");
    }

    /// <summary>
    /// Loads a prefab by asset name and swaps the shaders on the prefab and on its direct children.
    /// The loop goes one level deep, so grandchildren are reached only if ReplaceShaders itself
    /// recurses.
    /// </summary>
    private GameObject LoadHolidayHat(PeakBundle bundle, string hatName)
    {
        GameObject hatPrefab = bundle.LoadAsset<GameObject>(hatName);

        Log.LogInfo($"Loaded Hat {hatName}!");

        hatPrefab.ReplaceShaders();
        Transform parent = hatPrefab.transform;

        if (parent.childCount > 0)
        {

            for (int i = 0, cl = parent.childCount; i < cl; i++)
            {
                parent.GetChild(i).gameObject.ReplaceShaders();
            }
        }

        return hatPrefab;
    }

    #region Secular Date Calculations

    /// <summary>
    /// Gets the Gregorian Date of Easter Day without having to use functions from other cultures.
    /// <br/>See: <br/>
    /// - https://en.wikipedia.org/wiki/Computus <br/>
    /// - https://www.geeksforgeeks.org/dsa/calculating-easter-date-for-given-year/ <br/>
    /// </summary>
    /// <param name="year"></param>
    /// <returns>The Easter Date</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static DateTime GetGregorianEaster(int year)
    {
        // Gregorian computus in integer arithmetic. Traced for 2024: a=10, b=20, c=24, d=5, e=0,
        // g=1, f=6, h=4, i=6, k=0, l=5, m=0. That gives month 123/31=3 and day 123%31+1=31, so
        // Easter falls on March 31.
        int a = year % 19;

        int b = year / 100;
        int c = year % 100;

        int d = b / 4;

        int e = b % 4;

        int g = (8 + b) / 25;

        int f = (b - g + 1) / 3;

        int h = (19 * a + b - d - f + 15) % 30;

        int i = c / 4;

        int k = c % 4;

        int l = (32 + 2 * e + 2 * i - h - k) % 7;

        // m is nonzero only for the rare case where the h and l values would otherwise push Easter
        // past its latest date. It shifts the result back by a week.
        int m = (a + 11 * h + 22 * l) / 451;

        int month =  (h + l - 7 * m + 114) / 31;

        int day = (h + l - 7 * m + 114) % 31 + 1;

        return new (year, month, day);
    }

    /// <summary>
    /// Steps back one day and then to that day's Sunday, which gives the last Sunday strictly
    /// before date. Each extra nb moves one more week earlier, so nb=1 is that Sunday itself.
    /// </summary>
    private static DateTime GetNbSundayBefore(DateTime date, int nb, Calendar cal)
    {
        DateTime t = cal.AddDays(date, -1);
        DateTime ws = cal.AddDays(t, -(int)t.DayOfWeek);

        return cal.AddDays(ws, -(7 * nb - 7));
    }

    /// <summary>
    /// Stepping back one day and then forward to the next Sunday gives the first Sunday on or after
    /// date. For example, May 1 2024 is a Wednesday: t is Tuesday April 30, ws is May 5, and nb=2
    /// gives May 12. If date is itself a Sunday, t is a Saturday and ws equals date.
    /// </summary>
    private static DateTime GetNbSundayAfter(DateTime date, int nb, Calendar cal)
    {
        DateTime t = cal.AddDays(date, -1);
        DateTime ws = cal.AddDays(t, 7 - (int)t.DayOfWeek);

        return cal.AddDays(ws, 7 * nb - 7);
    }

    /// <summary>
    /// Returns the Saturday just before the nth Sunday on or after date.
    /// </summary>
    private static DateTime GetNbSaturdayAfter(DateTime date, int nb, Calendar cal)
    {
        DateTime ns = GetNbSundayAfter(date, nb, cal);

        return cal.AddDays(ns, -1);
    }

    /// <summary>
    /// Julian computus for the given Julian year. Building the result with JulianCalendar converts
    /// it to the proleptic Gregorian date that DateTime stores. For 2024: e=25 and f=6, which gives
    /// Julian April 22, stored as May 5 2024.
    /// </summary>
    private static DateTime GetJulianEaster(int year)
    {
        JulianCalendar c = new();

        int a = year % 4;

        int b = year % 7;

        int d = year % 19;

        int e = (19 * d + 15) % 30;

        int f = (2 * a + 4 * b - e + 34) % 7;

        int month = (e + f + 114) / 31;

        int day = ((e + f + 114) % 31) + 1;

        return new (year, month, day, c);
    }

    /// <summary>
    /// The offset moves Tuesday through Saturday (values 2 to 6) to the next week's Monday, moves
    /// Sunday forward one day, and leaves Monday as it is. For example, September 1 2024 is a
    /// Sunday, so the first Monday is September 2. Later Mondays add whole weeks.
    /// </summary>
    public static DateTime GetMondayOfMonth(int year, int month, int nbMonday, Calendar c)
    {
        DateTime firstDayOfMonth = new (year, month, 1, c);

        DateTime firstMonday = firstDayOfMonth.AddDays((int)firstDayOfMonth.DayOfWeek > 1 ? 7 + (1 - (int)firstDayOfMonth.DayOfWeek) : firstDayOfMonth.DayOfWeek == DayOfWeek.Sunday ? 1 : 0);

        return nbMonday == 1 ? firstMonday : firstMonday.AddDays(7 * (nbMonday - 1));
    }

    public static DateTime GetThursdayOfMonth(int year, int month, int nbThursday, Calendar c)
    {
        DateTime firstDayOfMonth = new (year, month, 1, c);

        // Adding 7 before the modulo keeps the day offset in the range 0 to 6. For November 1
        // 2024, a Friday, the offset is (4-5+7)%7=6, which gives November 7; nbThursday=4 then
        // gives November 28.
        DateTime firstThursday = firstDayOfMonth.AddDays(((int)DayOfWeek.Thursday - (int)firstDayOfMonth.DayOfWeek + 7) % 7);

        return firstThursday.AddDays(7 * (nbThursday - 1));
    }

    #endregion Secular Date Calculations

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string CleanedName(string dirtyString) => dirtyString.Replace("(Clone)", "").Replace("(Instanced)", "").Replace("(Instance)", "").Trim();

    #region Holiday Calculations

    /// <summary>
    /// Returns a bundle prefab asset name, a decimal hat index as a string, or null when the day
    /// matches no rule. Checks run in order and the first match wins. For example, Easter 2018 fell
    /// on April 1, so April Fool's FishHat.prefab is returned for that day.
    /// </summary>
    private static string CheckSecularHolidays(DateTime td)
    {
        GregorianCalendar cal = new ();
        var newYear = new DateTime(cal.GetYear(td), 1, 1, cal);

        if (td.Date == newYear.Date) // New Year
        {
            return "PartyHat.prefab"; // Party Hat
        }

        var valentine = new DateTime(cal.GetYear(td), 2, 14, cal);
        if (td.Date == valentine.Date) // Valentine's Day
        {
            return "HeartArrowHeadHat.prefab";
        }

        DateTime stpatrick = new (cal.GetYear(td), 3, 17, cal);
        if (td.Date == stpatrick.Date) // St. Patrick's Day
        {
            return "StPatrickHat.prefab";
        }

        DateTime aprilFools = new (cal.GetYear(td), 4, 1, cal);
        if (td.Date == aprilFools.Date) // April Fool's Day
        {
            return "FishHat.prefab"; // Fish Hat
        }

        DateTime easter = GetGregorianEaster(cal.GetYear(td));
        Log.LogDebug($"In {cal.GetYear(td)}, Easter is {easter}");
        if (td.Date == easter.Date) // Easter Day
        {
            return "BunnyEars.prefab";
        }

        DateTime earthDay = new (cal.GetYear(td), 4, 22, cal);
        if (td.Date == earthDay.Date) // Earth Day
        {
            return "35";
        }

        // This branch matches the first Monday of May, not May 1.
        DateTime mayDay = GetMondayOfMonth(cal.GetYear(td), 5, 1, cal);
        Log.LogDebug($"In {cal.GetYear(td)}, May Day is {mayDay}");
        if (td.Date == mayDay.Date) // May Day
        {
            return "HardHat.prefab"; // May Day
        }

        DateTime mothersDay = GetNbSundayAfter(new (cal.GetYear(td), 5, 1, cal), 2, cal);
        Log.LogDebug($"In {cal.GetYear(td)}, Mother's day is {mothersDay}");
        if (td.Date == mothersDay.Date) // Mother's Day
        {
            return "8";
        }

        DateTime fathersDay = GetNbSundayAfter(new (cal.GetYear(td), 6, 1, cal), 3, cal);
        Log.LogDebug($"In {cal.GetYear(td)}, Father's day is {fathersDay}");
        if (td.Date == fathersDay.Date) // Father's Day
        {
            return "33";
        }

        DateTime labourDay = GetMondayOfMonth(cal.GetYear(td), 9, 1, cal);
        Log.LogDebug($"In {cal.GetYear(td)}, Labor Day (North America) is {labourDay}");
        if (td.Date == labourDay.Date) // Labour Day
        {
            return "HardHat.prefab";
        }

        // Fourth Thursday of November. Black Friday below is one day after this value.
        DateTime thanksgivingUS = GetThursdayOfMonth(cal.GetYear(td), 11, 4, cal);
        // Canadian Thanksgiving is the second Monday of October. October 1 2024 is a Tuesday, so
        // it falls on October 14. Both Thanksgivings map to the pilgrim hat in the check below.
        DateTime thanksgiving = GetMondayOfMonth(cal.GetYear(td), 10, 2, cal);
        Log.LogDebug($"In {cal.GetYear(td)}, Thanksgiving (US) is {thanksgivingUS}");
        Log.LogDebug($"In {cal.GetYear(td)}, Thanksgiving (CA) is {thanksgiving}");
        if (td.Date == thanksgivingUS.Date || td.Date == thanksgiving.Date)
        {
            return "PilgrimHat.prefab";
        }

        DateTime halloween = new (cal.GetYear(td), 10, 31, cal);
        if (td.Date == halloween.Date) // Halloween
        {
            return "27";
        }

        // Derived from the US Thanksgiving date, the same rule Awake uses when it registers index
        // 21.
        DateTime blackFriday = cal.AddDays(thanksgivingUS, 1);
        Log.LogDebug($"In {cal.GetYear(td)}, Black Friday is {blackFriday}");
        if (td.Date == blackFriday.Date) // Black Friday
        {
            return "21";
        }

        DateTime remembranceVeterans = new (cal.GetYear(td), 11, 11, cal);
        if (td.Date == remembranceVeterans.Date) // Remembrance/Veterans' Day
        {
            return "7";
        }

        DateTime christmas = new (cal.GetYear(td), 12, 25, cal);
        if (td.Date == christmas.Date) // Christmas Day
        {
            return "SantaHat.prefab";
        }

        // Computed from Christmas, so December 26.
        DateTime boxingDay = cal.AddDays(christmas, 1);
        if (td.Date == boxingDay.Date) // US / UK / CA
        {
            return "Ribbon.prefab";
        }

        return null;
    }

    private string CheckCatholicHolidays(DateTime td)
    {
        return null;
    }

    private string CheckOrthodoxHolidays(DateTime td)
    {
        return null;
    }

    private string CheckJewishHolidays(DateTime td)
    {
        return null;
    }

    private string CheckChineseHolidays(DateTime td)
    {
        return null;
    }

    private string CheckJapaneseHolidays(DateTime td)
    {
        return null;
    }

    private string CheckIslamicHolidays(DateTime td)
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private List<string> FindPossibleHolidayHats(DateTime dayToUse)
    {
        return
        [
            CheckSecularHolidays(dayToUse),
            CheckCatholicHolidays(dayToUse),
            CheckOrthodoxHolidays(dayToUse),
            CheckJewishHolidays(dayToUse),
            CheckIslamicHolidays(dayToUse),
            CheckJapaneseHolidays(dayToUse),
            CheckChineseHolidays(dayToUse)
        ];
    }

    #endregion Holiday Calculations

    #region Player Hat Handlers

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ShouldUseDefaultHat(Player player) => HolidayHatIndex < 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetDefaultPlayerHat(Player player)
    {
        // The indexer throws KeyNotFoundException for a player never passed to
        // UpdatePlayerDefaultHatIndex.
        int idx = _defaultHatIndexes[player];

        // Falls back to hat 0 when the stored index is the in-game holiday hat's slot, is
        // negative, or is past the end of the game's hat array. For example, with 40 hats an index
        // of 40 becomes 0.
        return idx == HolidayHatCosmeticIndex || idx < 0 || idx >= Singleton<Customization>.Instance.hats.Length ?
            0 :
            idx;
    }

    public static void ReceiveTimestamp(long timestamp)
    {
        // The long is read as DateTime ticks. Only the date part is kept, so a room timestamp
        // taken late in the day still keys by its calendar day.
        RoomDate = (new DateTime(timestamp)).Date;

        if (HasHatIndex(new DateTime(timestamp).Date))
        {
            // RoomDate was just assigned, so the ClientDate fallback is not taken here.
            HolidayHatIndex = GetHatIndex(RoomDate ?? ClientDate);
        }
        else
        {
            // -1 makes ShouldUseDefaultHat true for every player until a later timestamp lands on
            // a registered day.
            HolidayHatIndex = -1;
        }
    }

    /// <summary>
    /// Re-applies hats to copies of a player's character: bots whose override player has the same
    /// UserId, and statues spawned from that character. Nothing happens, and nothing is logged,
    /// when no persistent player data is found.
    /// </summary>
    public static void UpdatePlayerDummies(Player player)
    {
        Character? playerCharacter = PlayerHandler.GetPlayerCharacter(player);
        if (playerCharacter != null && playerCharacter.refs.customization != null)
        {
            if (GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(player) is PersistentPlayerData playerData)
            {
                // Bots
                foreach (Character clone in Character.AllBotCharacters)
                {
                    CharacterCustomization? cc = clone.refs.customization;
                    if (cc != null && cc.overridePhotonPlayer != null && cc.overridePhotonPlayer.UserId == player.UserId)
                    {
                        HolidayHatPatcher.UpdateHolidayHat(cc, playerData, cc.overridePhotonPlayer);
                        Log.LogDebug($"Updated Hat for {clone} (copy of {playerCharacter})");
                    }
                }

                // Statues
                foreach (PetrifiedScout clone in FindObjectsByType<PetrifiedScout>(FindObjectsSortMode.None))
                {
                    if (clone.spawnedFromCharacter == playerCharacter)
                    {
                        clone.customization.UpdateDummy(player);
                        Log.LogDebug($"Updated Hat for {clone} (statue of {playerCharacter})");
                    }
                }
            }
        }
        else
        {
            if (playerCharacter == null)
            {
                Log.LogDebug($"{player.NickName}'s character doesn't exist yet.");
            }
            else
            {
                Log.LogError($"Can't update {player.NickName}'s hats!");
            }
        }
    }

    public static int GetHatOrDefault(Player player)
    {
        // Players without a recorded boot date follow the room-wide HolidayHatIndex, or their default
        // hat when the room has no holiday.
        if (_playerBootDates.TryGetValue(player, out var date))
        {
            // The table holds moving holidays computed for this client's year, so for a boot date
            // in another year the holiday is worked out again from the date rules.
            if (date.Year != ClientDate.Year)
            {
                Log.LogInfo($"{player.NickName}'s Boot Date Year is different from this client. Falling back to manual calculations...");

                string? s = CheckSecularHolidays(date);

                if (s == null) {
                    return GetDefaultPlayerHat(player);
                }

                if (int.TryParse(s, out int res))
                {
                    return res;
                }

                // Prefab results are mapped to indices through names registered with SetHatLookup,
                // without the extension. For example, FishHat.prefab is looked up as FishHat; an
                // unregistered name throws KeyNotFoundException.
                return _hatIndexLookup[s.Replace(".prefab", "")];
            }

            // Whenever HolidayHatIndex is negative, the player's default wins even if the player's
            // own date is a registered holiday.
            return ShouldUseDefaultHat(player) || !HasHatIndex(date) ? GetDefaultPlayerHat(player) : GetHatIndex(date);
        }
        
        Log.LogDebug($"Falling back to hat @ {HolidayHatIndex}");
        return ShouldUseDefaultHat(player) ? GetDefaultPlayerHat(player) : HolidayHatIndex;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void UpdatePlayerDefaultHatIndex(Player player, int defaultHatIndex)
    {
        // Adds the player's index on the first call and overwrites it on later calls, logging
        // which of the two happened.
        if (_defaultHatIndexes.TryAdd(player, defaultHatIndex))
        {
            Log.LogDebug($"Initialized Default Hat IDX of {player.NickName} to [{defaultHatIndex}]");
        }
        else
        {
            _defaultHatIndexes[player] = defaultHatIndex;
            Log.LogDebug($"Updated Default Hat IDX of {player.NickName} to [{defaultHatIndex}]");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void UpdatePlayerBootDate(Player player, DateTime playerDate)
    {
        // Same add-or-overwrite pattern as the default hat index. The stored date is what
        // GetHatOrDefault checks against ClientDate's year and the holiday table.
        if (_playerBootDates.TryAdd(player, playerDate))
        {
            Log.LogDebug($"Initialized Boot Date of {player.NickName} to {playerDate:m}");
        }
        else
        {
            _playerBootDates[player] = playerDate;
            Log.LogDebug($"Updated Boot Date of {player.NickName} to {playerDate:m}");
        }
    }

    private static Dictionary<Player, int> _defaultHatIndexes = [];
    /// <summary>
    /// Maps prefab names without .prefab to game hat indices. It is filled only through
    /// SetHatLookup and read only by the cross-year path in GetHatOrDefault.
    /// </summary>
    private static Dictionary<string, int> _hatIndexLookup = [];
    private static Dictionary<Player, DateTime> _playerBootDates = [];

    #endregion Player Hat Handlers

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetHatLookup(string name, int index)
    {
        if (_hatIndexLookup.TryAdd(name, index))
        {
            Log.LogInfo($"Initialized Hat IDX of {name} to [{index}]");
        }
        else
        {
            _hatIndexLookup[name] = index;
            Log.LogInfo($"Updated Hat IDX of {name} to [{index}]");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetHatIndex(DateTime date, int index)
    {
        // Discards the year, so registering the same month and day from any year overwrites the
        // earlier entry. The log still prints the original date.
        var d = new DateTime(2000, date.Date.Month, date.Date.Day);
        if(holidayDictionary.TryAdd(d, index))
        {
            Log.LogInfo($"Initialized Hat IDX of {date:m} to [{index}]");
        }
        else
        {
            holidayDictionary[d] = index;
            Log.LogInfo($"Updated Hat IDX of {date:m} to [{index}]");
        }
    }
}
