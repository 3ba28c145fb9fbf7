using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HolidayHat.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HolidayHat.Tests;

/// <summary>
/// The plug-in's statics and Harmony patches are per process: the example's world is built, and the
/// plug-in loaded into it, once for every test. The config file says Default Hat Index = 3.
/// </summary>
public static class Host
{
    public static readonly GameWorld World = new();
    public static readonly string LoadLog;
    public static readonly Character Scout;
    public static readonly Character RemoteCharacter;
    public static readonly Player Remote = new(2, "Remote");

    static Host()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, HolidayHatPlugin.Id + ".cfg"), "[General]\nDefault Hat Index = 3\n");
        LoadLog = Capture(() =>
        {
            Chainloader.LoadPlugin(typeof(HolidayHatPlugin));
            World.Wake();
            PhotonNetwork.CreateRoom("Tests");
            PhotonNetwork.EnterRoom(Remote);
        });
        Scout = World.SpawnCharacter("Scout", PhotonNetwork.LocalPlayer);
        RemoteCharacter = World.SpawnCharacter("Remote", Remote);
    }

    public static PersistentPlayerDataService Service => GameHandler.GetService<PersistentPlayerDataService>();

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return writer.ToString();
    }

    public static int HatIndex(string name) => Array.FindIndex(World.customization.hats, h => h.name == name);

    /// <summary>An RPC as it reaches this client.</summary>
    public static void Receive(string method, params object[] parameters) => World.View.RPC(method, PhotonNetwork.LocalPlayer, parameters);

    /// <summary>The room's date, and every player's boot date and default hat 3, as received.</summary>
    public static void SetDates(DateTime date)
    {
        HolidayHatPlugin.ReceiveTimestamp(date.Ticks);
        foreach (Player player in new[] { PhotonNetwork.LocalPlayer, Remote })
        {
            HolidayHatPlugin.UpdatePlayerDefaultHatIndex(player, 3);
            HolidayHatPlugin.UpdatePlayerBootDate(player, date);
        }
    }

    /// <summary>The player picks that hat (the Holiday Hat unless named) in the game's usual way.</summary>
    public static void Wear(Player player, string hat = "Holiday_Hat", int outfit = 0, int accessory = 0, int skin = 0)
    {
        var data = new PersistentPlayerData();
        data.customizationData.currentHat = HatIndex(hat);
        data.customizationData.currentOutfit = outfit;
        data.customizationData.currentAccessory = accessory;
        data.customizationData.currentSkin = skin;
        Service.SetPlayerData(player, data);
    }

    public static Renderer Shown(CustomizationRefs refs) => refs.playerHats.Single(h => h.gameObject.activeSelf);

    public static DateTime ThisYear(int month, int day) => new(DateTime.Today.Year, month, day);
}
