// The example plays the host's part: it builds a small game world from the stand-ins, loads
// HolidayHatPlugin through the stand-in loader, lets the game's events happen in order and prints
// what the plug-in did. Arguments: remote players' boot dates (yyyy-MM-dd, any number), and
// --skin-color-sliders to load the SkinColorSliders stand-in first.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using DG.Tweening;
using HolidayHat;
using HolidayHat.Behaviour;
using HolidayHat.Example;
using Photon.Pun;
using Photon.Realtime;
using SkinColorSliders;
using UnityEngine;

bool skinColorSliders = args.Contains("--skin-color-sliders");
// Each boot date goes as the three numbers a remote client sends; the plug-in itself refuses an
// impossible one.
int[][] remoteBootDates = args.Where(a => a != "--skin-color-sliders").Select(a => a.Split('-').Select(int.Parse).ToArray()).ToArray();

var world = new GameWorld();
if (skinColorSliders)
{
    Chainloader.LoadPlugin(typeof(SkinColorSlidersPlugin));
    SkinColorManager.SetColor(PhotonNetwork.LocalPlayer.ActorNumber, SkinColorManager.SkinPart.Face, new Color(0.2f, 0.8f, 0.4f));
}

Chainloader.LoadPlugin(typeof(HolidayHatPlugin));
Say($"Today is {DateTime.Today:yyyy-MM-dd}; Default Hat Index = {HolidayHatPlugin.DefaultPlayerHatIndex.Value}");

world.Wake();
Say($"Hat options added: {string.Join(", ", world.customization.hats.Skip(GameWorld.VanillaHatCount).Select((h, i) => $"[{GameWorld.VanillaHatCount + i}] {h.name}"))}");

// The local player creates the room; the handler's own RPCs reach it at once.
PhotonNetwork.LocalPlayer.NickName = "Scout";
PhotonNetwork.CreateRoom("Example");
var service = GameHandler.GetService<PersistentPlayerDataService>();
var characters = new List<Character> { world.SpawnCharacter("Scout", PhotonNetwork.LocalPlayer) };
Character bot = world.SpawnCharacter("Scout's bot", PhotonNetwork.LocalPlayer, copyOf: PhotonNetwork.LocalPlayer);

// Each remote player enters, sends what its client would send, and spawns.
for (int i = 0; i < remoteBootDates.Length; i++)
{
    var remote = new Player(i + 2, $"Remote{i + 1}");
    PhotonNetwork.EnterRoom(remote);
    world.View.RPC(nameof(HolidayHatHandler.RPC_SyncDefaultHat), PhotonNetwork.LocalPlayer, remote.ActorNumber, i + 1);
    int[] date = remoteBootDates[i];
    world.View.RPC(nameof(HolidayHatHandler.RPC_SyncBootDate), PhotonNetwork.LocalPlayer, remote.ActorNumber, date[0], date[1], date[2]);
    characters.Add(world.SpawnCharacter(remote.NickName, remote));
}

// Every player picks the Holiday Hat in the passport.
foreach (Character character in characters)
{
    var data = new PersistentPlayerData();
    data.customizationData.currentHat = HolidayHatPlugin.HolidayHatCosmeticIndex;
    service.SetPlayerData(character.view.Owner, data);
}

foreach (Character character in characters.Append(bot))
{
    Say($"{character.characterName} wears {GameWorld.ShownHat(character.refs.customization.refs)}");
}

// The game's settings menu changes the local Default Hat Index (set back at the end).
int defaultHatIndex = HolidayHatPlugin.DefaultPlayerHatIndex.Value;
HolidayHatPlugin.DefaultPlayerHatIndex.Value = (HolidayHatPlugin.DefaultPlayerHatIndex.Value + 1) % GameWorld.VanillaHatCount;
Say($"After Default Hat Index = {HolidayHatPlugin.DefaultPlayerHatIndex.Value}, Scout wears {GameWorld.ShownHat(characters[0].refs.customization.refs)}");

// The passport opens for the local player, then for a statue of the local character.
foreach (PlayerCustomizationDummy dummy in new[] { world.CreateDummy("PassportDummy"), world.CreateDummy("Statue", statueOf: characters[0]) })
{
    dummy.UpdateDummy(PhotonNetwork.LocalPlayer);
    Renderer shown = dummy.refs.playerHats.First(h => h.gameObject.activeSelf);
    Say($"{dummy.name} shows {shown.name}; its materials: {string.Join(", ", shown.materials.Select(m => $"{HolidayHatPlugin.CleanedName(m.name)} skin {m.GetColor(CharacterCustomization.SkinColor)}"))}");
}

// A status pulse on the local character, then the host advances time.
Renderer hat = characters[0].refs.customization.refs.playerHats.First(h => h.gameObject.activeSelf);
characters[0].refs.customization.PulseStatus(new Color(1f, 0.2f, 0.2f), 1f);
Say($"Pulse on {hat.name}: {Glow(hat)}");
DOTween.ManualUpdate(0.5f);
Say($"Half a second later: {Glow(hat)}");

// The local character turns into a skeleton and back.
foreach (bool skeleton in new[] { true, false })
{
    characters[0].refs.customization.refs.SetSkeleton(skeleton, true);
    Renderer[] parts = characters[0].refs.customization.refs.playerHats.First(h => h.gameObject.activeSelf).GetComponentsInChildren<Renderer>(true);
    Say($"Skeleton {skeleton}: {string.Join("; ", parts.Select(r => $"{r.name} {(r.enabled && r.gameObject.activeSelf ? "shown" : "hidden")} [{string.Join(", ", r.materials.Select(m => HolidayHatPlugin.CleanedName(m.name)))}]"))}");
}

// The ending: each character's hat goes on its cutscene copies.
PeakHandler peak = world.CreatePeakHandler(characters.Count);
peak.SetCosmetics(characters);
for (int i = 0; i < characters.Count; i++)
{
    Say($"Cutscene copy of {characters[i].characterName} shows {GameWorld.ShownHat(peak.cutsceneScoutRefs[i])} (first copy: {GameWorld.ShownHat(peak.firstCutsceneScout)})");
}

HolidayHatPlugin.DefaultPlayerHatIndex.Value = defaultHatIndex;

static string Glow(Renderer hat) => string.Join(", ", hat.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials)
    .Select(m => $"{m.name} colour {m.GetColor(CharacterCustomization.StatusColor)} glow {m.GetFloat(CharacterCustomization.StatusGlow):F2}"));

static void Say(string line) => Console.WriteLine("==> " + line);
