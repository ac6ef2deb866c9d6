// Stand-ins for the four plug-ins whose settings MultiplayerPlus overrides. Each binds, under its
// GUID, the settings that the plug-in requires. The late-join one also opens or locks the room as
// its scene whitelist says, through the private members that the plug-in reaches.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace Dependencies
{
    public static class DependencyPlugins
    {
        public static readonly Type[] All = { typeof(PlayerCountPlugin), typeof(LateJoinPlugin), typeof(SharingPlugin), typeof(CompatibilityPlugin) };
    }

    [BepInPlugin("dyxc666.MorePlayersSimple", "Player count", "1.0.0")]
    public sealed class PlayerCountPlugin : BaseUnityPlugin
    {
        private void Awake() { Config.Bind("常规", "公开房人数上限", 6); Config.Bind("常规", "私人房人数上限", 6); }
    }

    [BepInPlugin("Vippy.SharedUpgradesPlus", "Shared upgrades", "1.0.0")]
    public sealed class SharingPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "EnableSharedUpgrades", false); Config.Bind("General", "SharedUpgradesChance", 50);
            Config.Bind("General", "LateJoinSync", false); Config.Bind("General", "EnableModdedUpgrades", false);
            foreach (string section in new[] { "Vanilla Upgrades", "Modded Upgrades" })
            { Config.Bind(section, "Health", false); Config.Bind(section, "Health Share Limit", 3); Config.Bind(section, "Health Price", 5); }
        }
    }

    [BepInPlugin("ByteSizeMetal.SharedUpgradesPlusCompatibilityTweaks", "Sharing compatibility", "1.0.0")]
    public sealed class CompatibilityPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Consumable charges", "GrantHistoryOnJoin", false); Config.Bind("Reconciliation", "MatchHighestPermanentLevel", false);
            Config.Bind("Upgrade - Health", "Health - Allow sharing", false);
        }
    }

    [BepInPlugin("cn_xc.LateJoinSimple", "Late join", "1.0.0")]
    public sealed class LateJoinPlugin : BaseUnityPlugin
    {
        private static ConfigEntry<bool> _truck, _shop, _level;
        private static float _sceneAllowedCacheUntil;
        private static bool _sceneAllowed, _steamLobbyLocked;

        private void Awake()
        {
            _truck = Config.Bind("场景白名单", "卡车阶段允许加入", false);
            _shop = Config.Bind("场景白名单", "商店阶段允许加入", false);
            _level = Config.Bind("场景白名单", "关卡中允许加入", false);
        }

        private void Update() { if (Time.unscaledTime >= _sceneAllowedCacheUntil) EnforceLobbyState(); }

        // As host: the whitelist's answer for the current scene is cached for a second; an
        // allowed scene opens the room, and the Steam lobby if it locked it; any other locks the room.
        private static void EnforceLobbyState()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            if (Time.unscaledTime >= _sceneAllowedCacheUntil)
            {
                _sceneAllowed = SemiFunc.RunIsLobby() ? _truck.Value : SemiFunc.RunIsShop() ? _shop.Value : !SemiFunc.RunIsLevel() || _level.Value;
                _sceneAllowedCacheUntil = Time.unscaledTime + 1f;
            }
            if (!_sceneAllowed) { LockRoomNow(); return; }
            PhotonNetwork.CurrentRoom.IsOpen = true;
            if (_steamLobbyLocked && SteamLobbyManager.instance != null) _steamLobbyLocked = !SteamLobbyManager.instance.currentLobby.SetJoinable(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LockRoomNow() { PhotonNetwork.CurrentRoom.IsOpen = false; }
    }
}
