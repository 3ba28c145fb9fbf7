/*
 * Checks the public Oklab colour helpers: round trips through Oklab and Oklch, clamped lerps, hue
 * wrapping and gradient evaluation. It also checks the plug-in's calendar calls: Easter, the nth
 * Monday of a month, per-year holiday dates, and the month-and-day table of hat indexes that a
 * room timestamp selects from.
 */
using System;
using System.Globalization;
using HolidayHat.Utilities;
using UnityEngine;
using Xunit;

namespace HolidayHat.Tests;

/// <summary>The public Oklab colour utilities.</summary>
public class OklabTests
{
    /// <summary>
    /// Compares only r, g and b, rounded to the given number of decimal places, so alpha is never
    /// checked here.
    /// </summary>
    private static void Near(Color expected, Color actual, int precision = 3)
    {
        Assert.Equal(expected.r, actual.r, precision);
        Assert.Equal(expected.g, actual.g, precision);
        Assert.Equal(expected.b, actual.b, precision);
    }

    [Fact]
    public void ColoursRoundTripThroughOklabAndOklchAndLerpClamps()
    {
        var orange = new Color(0.8f, 0.3f, 0.1f);
        Oklab.Lab lab = orange.ToOklab();
        Near(orange, lab.ToColor());
        Near(orange, orange.ToOklch().ToColor());
        Assert.Equal(1f, Color.white.ToOklab().L, 3);
        // ToVec carries the a and b axes as x and y.
        Assert.Equal((lab.a, lab.b), (lab.ToVec().x, lab.ToVec().y));

        Oklab.Lab white = Color.white.ToOklab();
        Assert.Equal((lab.L + white.L) / 2f, Oklab.Lerp(lab, white, 0.5f).L, 5);
        // t of 2 is clamped to 1, giving white's lightness exactly rather than an overshoot.
        Assert.Equal(white.L, Oklab.Lerp(lab, white, 2f).L);
        Near(orange, Oklab.OklabLerp(orange, Color.white, 0f));
    }

    [Fact]
    public void AGreyColourHasNoHueAndStillRoundTrips()
    {
        var grey = new Color(0.5f, 0.5f, 0.5f);
        Oklab.LCH lch = grey.ToOklch();
        // An equal-channel grey has no chroma, so its hue comes out as NaN. Conversion back must
        // still give the grey.
        Assert.True(float.IsNaN(lch.h));
        Near(grey, lch.ToColor());
        Near(grey, Oklab.OklchLerp(grey, grey, 0.5f));
    }

    [Fact]
    public void HuesWrapTheShortWay()
    {
        // -30 + 360 gives 330, and 725 - 2 × 360 gives 5. NaN passes through unchanged.
        Assert.Equal(330f, Oklab.NormalizeHue(-30f), 3);
        Assert.Equal(5f, Oklab.NormalizeHue(725f), 3);
        Assert.True(float.IsNaN(Oklab.NormalizeHue(float.NaN)));

        Color a = new Oklab.LCH { L = 0.7f, C = 0.1f, h = 350f }.ToColor();
        Color b = new Oklab.LCH { L = 0.7f, C = 0.1f, h = 10f }.ToColor();
        float hue = Oklab.NormalizeHue(Oklab.OklchLerp(a, b, 0.5f).ToOklch().h);
        // 350 and 10 degrees are 20 apart across 0. Going the short way, the midpoint lands near
        // 0, not near 180.
        Assert.True(hue > 340f || hue < 20f, $"hue {hue}");
        Near(a, Oklab.OklchLerp(a, b, 0f), 2);
    }

    [Fact]
    public void AGradientIsEvaluatedInOklabAndHoldsItsEndKeysOutsideItsRange()
    {
        var red = new Color(1f, 0f, 0f);
        var blue = new Color(0f, 0f, 1f);
        var gradient = new Gradient
        {
            colorKeys = [new GradientColorKey(red, 0.2f), new GradientColorKey(blue, 0.8f)],
            alphaKeys = [new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 1f)],
        };

        // The colour keys are at 0.2 and 0.8, so t of 0 lies before the first key and holds red.
        // The alpha keys run from 0 to 1, so alpha is 0.
        Color before = gradient.EvaluateOklab(0f);
        Near(red, before);
        Assert.Equal(0f, before.a);
        // (0.5 - 0.2) / (0.8 - 0.2) = 0.5 between the colour keys, so the colour is the Oklab
        // midpoint and alpha is also 0.5.
        Color middle = gradient.EvaluateOklab(0.5f);
        Near(Oklab.OklabLerp(red, blue, 0.5f), middle);
        Assert.Equal(0.5f, middle.a, 5);
        Color after = gradient.EvaluateOklab(1f);
        Near(blue, after);
        Assert.Equal(1f, after.a);
    }
}

/// <summary>The public calendar calls of the plug-in.</summary>
public class CalendarTests
{
    /// <summary>
    /// Reading Host.World loads the plug-in before any calendar call is made.
    /// </summary>
    public CalendarTests() => _ = Host.World; // the plug-in, and its log, are loaded

    [Fact]
    public void EasterAndTheNthMondayOfAMonthFallOnTheirKnownDates()
    {
        Assert.Equal(new DateTime(2008, 3, 23), HolidayHatPlugin.GetGregorianEaster(2008));
        Assert.Equal(new DateTime(2019, 4, 21), HolidayHatPlugin.GetGregorianEaster(2019));
        Assert.Equal(new DateTime(2024, 3, 31), HolidayHatPlugin.GetGregorianEaster(2024));
        Assert.Equal(new DateTime(2038, 4, 25), HolidayHatPlugin.GetGregorianEaster(2038));

        var calendar = new GregorianCalendar();
        // These cases cover a month whose first Monday falls on the 2nd, and one whose first day
        // is a Monday and counts as the first. They also check that the third Monday lies two
        // weeks after the first.
        Assert.Equal(new DateTime(2026, 11, 2), HolidayHatPlugin.GetMondayOfMonth(2026, 11, 1, calendar));
        Assert.Equal(new DateTime(2026, 6, 1), HolidayHatPlugin.GetMondayOfMonth(2026, 6, 1, calendar));
        Assert.Equal(new DateTime(2026, 6, 15), HolidayHatPlugin.GetMondayOfMonth(2026, 6, 3, calendar));
        Assert.Equal(new DateTime(2026, 12, 7), HolidayHatPlugin.GetMondayOfMonth(2026, 12, 1, calendar));
    }

    [Fact]
    public void MothersAndFathersDayAndUSThanksgivingFallOnTheirRealDatesInAnyYear()
    {
        int HatOn(DateTime date)
        {
            Host.SetDates(date);
            // Sets the room dates, then reads the hat that Remote would get, falling back to a
            // default.
            return HolidayHatPlugin.GetHatOrDefault(Host.Remote);
        }

        // The years differ from the current one, so these holidays must be worked out for each
        // year rather than fixed.
        Assert.Equal(8, HatOn(new DateTime(2027, 5, 9)));
        Assert.Equal(33, HatOn(new DateTime(2025, 6, 15)));
        Assert.Equal(Host.HatIndex("PilgrimHat"), HatOn(new DateTime(2028, 11, 23)));
    }

    [Fact]
    public void HatIndexesAreKeyedByMonthAndDayAndARoomTimestampPicksThem()
    {
        // Entries are keyed by month and day only, so a year-1999 entry answers for 2031.
        HolidayHatPlugin.SetHatIndex(new DateTime(1999, 7, 7), 12);
        Assert.Equal(12, HolidayHatPlugin.GetHatIndex(new DateTime(2031, 7, 7)));
        // The same month and day again replaces 12 with 13, as the room check below shows.
        HolidayHatPlugin.SetHatIndex(new DateTime(2010, 7, 7), 13);
        // The time of day is ignored, and a day without an entry reports false.
        Assert.True(HolidayHatPlugin.HasHatIndex(new DateTime(2031, 7, 7, 23, 0, 0)));
        Assert.False(HolidayHatPlugin.HasHatIndex(new DateTime(2031, 7, 8)));

        // Ticks are turned back into a date with the time dropped, which picks index 13. A day
        // without an entry gives -1.
        HolidayHatPlugin.ReceiveTimestamp(new DateTime(2031, 7, 7, 18, 30, 0).Ticks);
        Assert.Equal((new DateTime(2031, 7, 7), 13), (HolidayHatPlugin.RoomDate, HolidayHatPlugin.HolidayHatIndex));
        HolidayHatPlugin.ReceiveTimestamp(new DateTime(2031, 7, 8).Ticks);
        Assert.Equal(-1, HolidayHatPlugin.HolidayHatIndex);

        // Both the instance and clone suffixes are removed.
        Assert.Equal("M_Fish", HolidayHatPlugin.CleanedName("M_Fish (Instance)(Clone)"));
    }
}
