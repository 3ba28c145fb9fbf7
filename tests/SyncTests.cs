/*
 * Tests how boot dates and default hat indices travel between players through the
 * HolidayHatHandler RPCs, and how the plugin picks a hat from them. Host.Capture collects the log,
 * and Host.Receive feeds an incoming RPC with an actor number and arguments. UpdatePlayerBootDate
 * and GetHatOrDefault set and read per-player state directly. Dates are built from the current
 * year, so the expected hats do not depend on when the tests run.
 */
using System;
using HolidayHat.Behaviour;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace HolidayHat.Tests;

/// <summary>Dates and default hats synced between players.</summary>
public class SyncTests
{
    /// <summary>
    /// The current year, read once when the class is initialized.
    /// </summary>
    private static readonly int Year = DateTime.Today.Year;

    [Fact]
    public void ARemotePlayersDateAndDefaultHatArriveAndDecideTheirHat()
    {
        Host.SetDates(Host.ThisYear(8, 15));
        var newcomer = new Player(4, "Newcomer");
        // Entering the room sends the newcomer three RPCs: the room startup timestamp in ticks,
        // the local default hat (actor 1, index 3), and the local boot date as year, month and
        // day.
        string sent = Host.Capture(() => PhotonNetwork.EnterRoom(newcomer));
        Assert.Contains($"RPC_SyncRoomStartupTimestamp({Host.ThisYear(8, 15).Ticks}) sent to #04 'Newcomer'", sent);
        Assert.Contains("RPC_SyncDefaultHat(1, 3) sent to #04 'Newcomer'", sent);
        Assert.Contains($"RPC_SyncBootDate(1, {Year}, {DateTime.Today.Month}, {DateTime.Today.Day}) sent to #04 'Newcomer'", sent);

        // The newcomer's default hat 5 and a boot date of 15 August, which has no holiday, so its
        // character shows Hat_05.
        Host.Receive(nameof(HolidayHatHandler.RPC_SyncDefaultHat), 4, 5);
        Host.Receive(nameof(HolidayHatHandler.RPC_SyncBootDate), 4, Year, 8, 15);
        Character character = Host.World.SpawnCharacter("Newcomer", newcomer);
        // A character owned by the local player but made a copy of the newcomer.
        Character bot = Host.World.SpawnCharacter("Newcomer's bot", PhotonNetwork.LocalPlayer, copyOf: newcomer);
        Host.Wear(newcomer);
        Assert.Equal("Hat_05", Host.Shown(character.refs.customization.refs).name);

        PlayerCustomizationDummy statue = Host.World.CreateDummy("Statue", statueOf: character);
        // A new boot date of last Christmas redresses the character, its copy and the statue
        // without another Wear call.
        Host.Receive(nameof(HolidayHatHandler.RPC_SyncBootDate), 4, Year - 1, 12, 25);
        Assert.Equal("SantaHat", Host.Shown(character.refs.customization.refs).name);
        Assert.Equal("SantaHat", Host.Shown(bot.refs.customization.refs).name);
        Assert.Equal("SantaHat", Host.Shown(statue.refs).name);
    }

    [Fact]
    public void AnImpossibleBootDateOrAnUnknownActorIsLoggedAndChangesNothing()
    {
        Host.SetDates(Host.ThisYear(8, 15));
        string log = Host.Capture(() =>
        {
            // 29 February 2023 does not exist and month 13 is invalid, so both are logged; actor
            // 99 is unknown, so the last two calls only log.
            Host.Receive(nameof(HolidayHatHandler.RPC_SyncBootDate), 2, 2023, 2, 29);
            Host.Receive(nameof(HolidayHatHandler.RPC_SyncBootDate), 2, 2023, 13, 1);
            Host.Receive(nameof(HolidayHatHandler.RPC_SyncBootDate), 99, Year - 1, 12, 25);
            Host.Receive(nameof(HolidayHatHandler.RPC_SyncDefaultHat), 99, 7);
        });

        Assert.Contains("Invalid Boot Date (2023-2-29) received for player 2.", log);
        Assert.Contains("Invalid Boot Date (2023-13-1) received for player 2.", log);
        Assert.Contains("Player 99 doesn't exists.", log);
        Assert.Contains("Can't receive Default Hat IDX of  player 99!", log);
        Assert.Equal(3, HolidayHatPlugin.GetHatOrDefault(Host.Remote));
    }

    [Fact]
    public void ABootDateInAnotherYearIsWorkedOutAnew()
    {
        Host.SetDates(Host.ThisYear(8, 15));
        // Sets the remote player's boot date and returns the hat that date resolves to.
        int HatFor(DateTime date)
        {
            HolidayHatPlugin.UpdatePlayerBootDate(Host.Remote, date);
            return HolidayHatPlugin.GetHatOrDefault(Host.Remote);
        }

        // Steps forward to a later year whose Easter falls on a different day of the year from
        // this year's Easter and not on 1 April.
        int otherYear = Year + 1;
        // Easter on 1 April is April Fools' Day, which gives the fish hat.
        while (HolidayHatPlugin.GetGregorianEaster(otherYear).DayOfYear == HolidayHatPlugin.GetGregorianEaster(Year).DayOfYear
               || HolidayHatPlugin.GetGregorianEaster(otherYear) is { Month: 4, Day: 1 })
        {
            otherYear++;
        }

        Assert.Equal(Host.HatIndex("BunnyEars"), HatFor(HolidayHatPlugin.GetGregorianEaster(otherYear)));
        // Boot dates from last year still give the ribbon on 26 December and 27 on 31 October,
        // while 15 August falls back to the default 3.
        Assert.Equal(Host.HatIndex("Ribbon"), HatFor(new DateTime(Year - 1, 12, 26)));
        Assert.Equal(27, HatFor(new DateTime(Year - 1, 10, 31)));
        Assert.Equal(3, HatFor(new DateTime(Year - 1, 8, 15)));
    }

    [Fact]
    public void ABootDateWithoutAHolidayOrNoBootDateGivesThePlayersDefaultHat()
    {
        Host.SetDates(Host.ThisYear(12, 25));
        // Even though the set date is 25 December, a boot date of 24 December gives the default 3,
        // so the boot date decides.
        HolidayHatPlugin.UpdatePlayerBootDate(Host.Remote, Host.ThisYear(12, 24));
        Assert.Equal(3, HolidayHatPlugin.GetHatOrDefault(Host.Remote));

        var undated = new Player(6, "Undated");
        HolidayHatPlugin.UpdatePlayerDefaultHatIndex(undated, 5);
        // Without a boot date, the set date of 25 December gives the Santa hat; once a timestamp
        // of 15 August arrives, the player's default 5 applies.
        Assert.Equal(Host.HatIndex("SantaHat"), HolidayHatPlugin.GetHatOrDefault(undated));
        HolidayHatPlugin.ReceiveTimestamp(Host.ThisYear(8, 15).Ticks);
        Assert.Equal(5, HolidayHatPlugin.GetHatOrDefault(undated));
    }

    [Fact]
    public void AChangedDefaultHatSettingIsSentUntilTheHandlerIsDestroyed()
    {
        Host.SetDates(Host.ThisYear(8, 15));
        Host.Wear(PhotonNetwork.LocalPlayer);
        // Changing the setting sends the new index to the other players and redresses the local
        // scout with Hat_06.
        string log = Host.Capture(() => HolidayHatPlugin.DefaultPlayerHatIndex.Value = 6);
        Assert.Contains("RPC RPC_SyncDefaultHat(1, 6) sent to the other players", log);
        Assert.Equal("Hat_06", Host.Shown(Host.Scout.refs.customization.refs).name);

        // Once the handler is destroyed, a change to 8 no longer reaches the player state; adding
        // a handler back makes the next change, 3, apply again.
        UnityEngine.Object.Destroy(Host.World.gameUtils.GetComponent<HolidayHatHandler>());
        HolidayHatPlugin.DefaultPlayerHatIndex.Value = 8;
        Assert.Equal(6, HolidayHatPlugin.GetDefaultPlayerHat(PhotonNetwork.LocalPlayer));

        Host.World.gameUtils.AddComponent<HolidayHatHandler>();
        HolidayHatPlugin.DefaultPlayerHatIndex.Value = 3;
        Assert.Equal(3, HolidayHatPlugin.GetDefaultPlayerHat(PhotonNetwork.LocalPlayer));
    }
}
