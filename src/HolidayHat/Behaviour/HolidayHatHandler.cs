/*
 * Keeps three per-player values in step across a Photon room: the room's startup time, each
 * player's default hat index and each player's boot date. On creating or joining a room the
 * component broadcasts its values with RpcTarget.All, and when another player enters it sends the
 * same messages to that newcomer only. Only the master client sends the room startup time, falling
 * back to its own client date when no room date is set. Receivers store each value through
 * HolidayHatPlugin, then redraw the sender's hats if that player is wearing the holiday hat
 * cosmetic. A change to the default hat config setting re-broadcasts just the hat index.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HolidayHat.Behaviour;

public class HolidayHatHandler : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Set by the first Awake only; later instances leave it pointing at the first.
    /// </summary>
    public static HolidayHatHandler instance;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }

        // Subscribed on every instance, not just the one stored in instance; OnDestroy removes it
        // so a destroyed handler is not invoked on later setting changes.
        HolidayHatPlugin.DefaultPlayerHatIndex.SettingChanged += SyncDefaultHatIndex;
    }

    public override void OnCreatedRoom()
    {
        SendAll(RpcTarget.All);
    }

    private void OnDestroy()
    {
        HolidayHatPlugin.DefaultPlayerHatIndex.SettingChanged -= SyncDefaultHatIndex;
    }

    private void SyncDefaultHatIndex(object sender, EventArgs e)
    {
        HolidayHatPlugin.Log.LogInfo($"Sending our Default Hat IDX ([{HolidayHatPlugin.DefaultPlayerHatIndex.Value}]) to everyone...");
        photonView.RPC(
            nameof(RPC_SyncDefaultHat),
            RpcTarget.All,
            PhotonNetwork.LocalPlayer.ActorNumber,
            HolidayHatPlugin.DefaultPlayerHatIndex.Value
        );
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        SendAll(newPlayer);
    }

    private void SendAll(RpcTarget target)
    {
        if (PhotonNetwork.IsMasterClient)
        {
            HolidayHatPlugin.Log.LogInfo($"Sending the room's startup time ({(HolidayHatPlugin.RoomDate ?? HolidayHatPlugin.ClientDate):M}) to everyone...");
            // The date travels as a long tick count and is handed back to
            // HolidayHatPlugin.ReceiveTimestamp on each receiver.
            photonView.RPC(
                nameof(RPC_SyncRoomStartupTimestamp),
                target,
                (HolidayHatPlugin.RoomDate ?? HolidayHatPlugin.ClientDate).Ticks
            );
        }

        HolidayHatPlugin.Log.LogInfo($"Sending our Default Hat IDX ([{HolidayHatPlugin.DefaultPlayerHatIndex.Value}]) to everyone...");
        photonView.RPC(
            nameof(RPC_SyncDefaultHat),
            target,
            PhotonNetwork.LocalPlayer.ActorNumber,
            HolidayHatPlugin.DefaultPlayerHatIndex.Value
        );

        HolidayHatPlugin.Log.LogInfo($"Sending our Boot Date ({HolidayHatPlugin.ClientDate:M}) to everyone...");
        // Sent as three ints, so the time of day is dropped and the receiver rebuilds a midnight
        // DateTime.
        photonView.RPC(
            nameof(RPC_SyncBootDate),
            target,
            PhotonNetwork.LocalPlayer.ActorNumber,
            HolidayHatPlugin.ClientDate.Year,
            HolidayHatPlugin.ClientDate.Month,
            HolidayHatPlugin.ClientDate.Day
        );
    }

    /// <summary>
    /// Same three messages as the RpcTarget overload, but addressed to a single Player so only the
    /// newcomer receives them.
    /// </summary>
    private void SendAll(Player target)
    {
        if (PhotonNetwork.IsMasterClient)
        {
            HolidayHatPlugin.Log.LogInfo($"Sending the room's startup time ({(HolidayHatPlugin.RoomDate ?? HolidayHatPlugin.ClientDate):M}) to {target.NickName}...");
            photonView.RPC(
                nameof(RPC_SyncRoomStartupTimestamp),
                target,
                (HolidayHatPlugin.RoomDate ?? HolidayHatPlugin.ClientDate).Ticks
            );
        }

        HolidayHatPlugin.Log.LogInfo($"Sending our Default Hat IDX ([{HolidayHatPlugin.DefaultPlayerHatIndex.Value}]) to {target.NickName}...");
        photonView.RPC(
            nameof(RPC_SyncDefaultHat),
            target,
            PhotonNetwork.LocalPlayer.ActorNumber,
            HolidayHatPlugin.DefaultPlayerHatIndex.Value
        );

        HolidayHatPlugin.Log.LogInfo($"Sending our Boot Date ({HolidayHatPlugin.ClientDate:M}) to {target.NickName}...");
        photonView.RPC(
            nameof(RPC_SyncBootDate),
            target,
            PhotonNetwork.LocalPlayer.ActorNumber,
            HolidayHatPlugin.ClientDate.Year,
            HolidayHatPlugin.ClientDate.Month,
            HolidayHatPlugin.ClientDate.Day
        );
    }

    public override void OnJoinedRoom()
    {
        SendAll(RpcTarget.All);
    }

    [PunRPC]
    public void RPC_SyncRoomStartupTimestamp(long timestamp)
    {
        HolidayHatPlugin.Log.LogInfo($"Received the room's startup timestamp ({timestamp})!");
        HolidayHatPlugin.ReceiveTimestamp(timestamp);
    }

    [PunRPC]
    public void RPC_SyncDefaultHat(int actorNumber, int defaultHatIndex)
    {
        // The actor number must still match a player in the current room; otherwise nothing is
        // stored and only an error is logged.
        if (PhotonNetwork.TryGetPlayer(actorNumber, out Player player))
        {
            HolidayHatPlugin.Log.LogInfo($"Received new Default Hat IDX of {player.NickName}: [{defaultHatIndex}]!");
            HolidayHatPlugin.UpdatePlayerDefaultHatIndex(player, defaultHatIndex);
            RefreshHolidayHats(player, $"because we received {player.NickName}'s new Default Hat IDX : [{defaultHatIndex}]");
        }
        else
        {
            HolidayHatPlugin.Log.LogError($"Can't receive Default Hat IDX of  player {actorNumber}!");
        }
    }

    /// <summary>
    /// Redraws one player's holiday hat and dummies only when a character, its customization and
    /// persisted data all exist and the current hat equals HolidayHatCosmeticIndex. A missing
    /// character is logged at debug level. A character with null customization falls through both
    /// branches to the error log.
    /// </summary>
    private static void RefreshHolidayHats(Player p, string reason = "")
    {
        Character character = PlayerHandler.GetPlayerCharacter(p);

        if (character != null)
        {
            CharacterCustomization customization = character.refs.customization;

            if (customization is not null)
            {
                PersistentPlayerData playerData = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(p);

                if (playerData != null && playerData.customizationData.currentHat == HolidayHatPlugin.HolidayHatCosmeticIndex)
                {
                    HolidayHatPlugin.Log.LogDebug($"Updating character {character.characterName}'s hats {reason}...");
                    Patchers.HolidayHatPatcher.UpdateHolidayHat(customization, playerData, p);
                    HolidayHatPlugin.UpdatePlayerDummies(p);
                }
                else
                {
                    HolidayHatPlugin.Log.LogInfo($"{p.NickName} is not wearing the Holiday Hat. No need to update...");
                }

                return;
            }

        }

        if (character == null)
        {
            HolidayHatPlugin.Log.LogDebug($"{p.NickName}'s character doesn't exist yet.");
            return;
        }

        HolidayHatPlugin.Log.LogError($"Can't update {p.NickName}'s hats!");
    }

    [PunRPC]
    public void RPC_SyncBootDate(int actorNumber, int year, int month, int day)
    {
        // Checked before building the DateTime, whose constructor throws on impossible dates. The
        // year bound comes first because DaysInMonth also throws outside years 1 to 9999. For
        // example, 2023-2-29 is rejected since DaysInMonth(2023, 2) is 28.
        if (year < DateTime.MinValue.Year || year > DateTime.MaxValue.Year || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            HolidayHatPlugin.Log.LogError($"Invalid Boot Date ({year}-{month}-{day}) received for player {actorNumber}.");
            return;
        }

        if (PhotonNetwork.TryGetPlayer(actorNumber, out Player player))
        {
            DateTime date = new(year, month, day);
            HolidayHatPlugin.Log.LogInfo($"Received Boot Date for {player.NickName}: ({date:M})");
            HolidayHatPlugin.UpdatePlayerBootDate(player, date);
            RefreshHolidayHats(player, $"because we received {player.NickName}'s Boot Date : {date:M}");
        }
        else
        {
            HolidayHatPlugin.Log.LogError($"Player {actorNumber} doesn't exists.");
        }
    }
}
