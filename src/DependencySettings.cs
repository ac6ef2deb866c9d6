/*
 * Lets a host drive the settings of four other BepInEx plugins at runtime: the player cap, whether
 * late joining is allowed, and whether upgrades are shared. Configure must run first. It finds the
 * plugins, checks that every needed setting exists with the expected type, resolves private
 * late-join and Steam lobby members by reflection, and patches the late-join plugin's room lock.
 * Apply stores the chosen values, writes them into the dependencies' configs with auto-save
 * suppressed, and closes admission when late joining is off. Tick repeats that while hosting.
 * Original values are recorded on first write and put back by RestoreLocalSettings or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace EvreVan.REPO.MultiplayerPlus
{
    internal static class DependencySettings
    {
        /// <summary>
        /// These GUIDs are looked up in Chainloader.PluginInfos and must match the loaded plugins
        /// exactly, or Configure throws.
        /// </summary>
        internal const string MorePlayersGuid = "dyxc666.MorePlayersSimple";
        internal const string LateJoinGuid = "cn_xc.LateJoinSimple";
        internal const string SharedGuid = "Vippy.SharedUpgradesPlus";
        internal const string CompatibilityGuid = "ByteSizeMetal.SharedUpgradesPlusCompatibilityTweaks";

        /// <summary>
        /// Holds each entry's value from before this class first wrote to it. Only the first write
        /// is recorded, so repeated Apply and Tick calls keep the true original until
        /// RestoreLocalSettings clears the map.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> OriginalValues = new Dictionary<ConfigEntryBase, object>();
        private static ManualLogSource _log;
        private static Harmony _harmony;
        private static ConfigFile _players;
        private static ConfigFile _lateJoin;
        private static ConfigFile _sharing;
        private static ConfigFile _compatibility;
        /// <summary>
        /// Reflection handles are filled by Configure and stay null until then, so Apply must not
        /// run before Configure.
        /// </summary>
        private static MethodInfo _enforceLateJoin;
        private static FieldInfo _sceneCacheUntil;
        private static FieldInfo _lateJoinSteamLocked;
        private static FieldInfo _steamLobby;
        private static PropertyInfo _steamLobbyId;
        private static PropertyInfo _steamIdValid;
        private static MethodInfo _steamJoinable;
        /// <summary>
        /// Set by Apply and cleared by RestoreLocalSettings; Tick and EnforceDisabledLateJoining do
        /// nothing while it is false.
        /// </summary>
        private static bool _applied;
        private static bool _shared;
        private static bool _lateJoining;
        private static int _maxPlayers = 10;
        /// <summary>
        /// This is unscaled time, so pausing or slowing the game does not delay the half-second
        /// Tick cadence; Apply resets it to 0 so the next Tick runs at once.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// Any missing plugin, setting or member throws here, so a changed dependency fails when
        /// loading instead of partway through a session.
        /// </summary>
        internal static void Configure(ManualLogSource log)
        {
            _log = log;
            _players = RequirePlugin(MorePlayersGuid).Config;
            var lateJoin = RequirePlugin(LateJoinGuid);
            _lateJoin = lateJoin.Config;
            _sharing = RequirePlugin(SharedGuid).Config;
            _compatibility = RequirePlugin(CompatibilityGuid).Config;
            ValidateRequiredSettings();

            var type = lateJoin.GetType();
            _enforceLateJoin = AccessTools.Method(type, "EnforceLobbyState")
                ?? throw new MissingMethodException(type.FullName, "EnforceLobbyState");
            _sceneCacheUntil = AccessTools.Field(type, "_sceneAllowedCacheUntil")
                ?? throw new MissingFieldException(type.FullName, "_sceneAllowedCacheUntil");
            _lateJoinSteamLocked = AccessTools.Field(type, "_steamLobbyLocked")
                ?? throw new MissingFieldException(type.FullName, "_steamLobbyLocked");
            // The field is later written with SetValue(null, true), so it has to be a static bool.
            if (!_lateJoinSteamLocked.IsStatic || _lateJoinSteamLocked.FieldType != typeof(bool))
            {
                throw new InvalidOperationException("LateJoinSimple Steam lock state API changed.");
            }
            var lockRoom = AccessTools.Method(type, "LockRoomNow")
                ?? throw new MissingMethodException(type.FullName, "LockRoomNow");

            // Resolves the path currentLobby, then Id, then IsValid, plus SetJoinable(bool), which
            // EnforceDisabledLateJoining walks to close the Steam lobby.
            var lobbyType = typeof(SteamLobbyManager);
            _steamLobby = AccessTools.Field(lobbyType, "currentLobby")
                ?? throw new MissingFieldException(lobbyType.FullName, "currentLobby");
            _steamLobbyId = _steamLobby.FieldType.GetProperty("Id")
                ?? throw new MissingMemberException(_steamLobby.FieldType.FullName, "Id");
            _steamIdValid = _steamLobbyId.PropertyType.GetProperty("IsValid")
                ?? throw new MissingMemberException(_steamLobbyId.PropertyType.FullName, "IsValid");
            _steamJoinable = _steamLobby.FieldType.GetMethod("SetJoinable", new[] { typeof(bool) })
                ?? throw new MissingMethodException(_steamLobby.FieldType.FullName, "SetJoinable");
            _harmony = new Harmony("EvreVan.REPO.MultiplayerPlus.DependencySettings");
            // The postfix re-runs the closing logic every time the late-join plugin's LockRoomNow
            // finishes.
            _harmony.Patch(lockRoom, postfix: new HarmonyMethod(typeof(DependencySettings), "AfterLateJoinLock"));
        }

        private static BaseUnityPlugin RequirePlugin(string guid)
        {
            // A plugin that is registered but has no instance counts as not loaded.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null)
            {
                throw new InvalidOperationException("Required dependency is not loaded: " + guid);
            }
            return info.Instance;
        }

        /// <summary>
        /// The type must match exactly; for example, an int setting redeclared as float throws
        /// instead of being coerced.
        /// </summary>
        private static ConfigEntryBase Require(ConfigFile config, string section, string key, Type type)
        {
            var definition = new ConfigDefinition(section, key);
            if (!config.ContainsKey(definition))
            {
                throw new InvalidOperationException("Required setting is missing: " + section + "/" + key);
            }
            var entry = config[definition];
            if (entry.SettingType != type)
            {
                throw new InvalidOperationException("Dependency setting type changed: " + section + "/" + key);
            }
            return entry;
        }

        private static void ValidateRequiredSettings()
        {
            Require(_players, "常规", "公开房人数上限", typeof(int));
            Require(_players, "常规", "私人房人数上限", typeof(int));
            foreach (var key in new[] { "卡车阶段允许加入", "商店阶段允许加入", "关卡中允许加入" })
            {
                Require(_lateJoin, "场景白名单", key, typeof(bool));
            }
            Require(_sharing, "General", "EnableSharedUpgrades", typeof(bool));
            Require(_sharing, "General", "SharedUpgradesChance", typeof(int));
            Require(_sharing, "General", "LateJoinSync", typeof(bool));
            Require(_sharing, "General", "EnableModdedUpgrades", typeof(bool));
            Require(_compatibility, "Consumable charges", "GrantHistoryOnJoin", typeof(bool));
            Require(_compatibility, "Reconciliation", "MatchHighestPermanentLevel", typeof(bool));
        }

        /// <summary>
        /// Outside a room any caller may apply; inside a room only the master client may. A value
        /// such as 11 throws before any state changes.
        /// </summary>
        internal static void Apply(bool shared, int maxPlayers, bool lateJoining)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) throw new InvalidOperationException("Only the current host can apply multiplayer settings.");
            if (maxPlayers < 1 || maxPlayers > 10) throw new ArgumentOutOfRangeException(nameof(maxPlayers), "Max players must be between 1 and 10.");
            ValidateRequiredSettings();

            _shared = shared;
            _maxPlayers = maxPlayers;
            _lateJoining = lateJoining;
            _applied = true;
            ApplyConfigValues();
            UpdatePlayerLimit();
            // Zeroes the late-join plugin's static _sceneAllowedCacheUntil right after its
            // whitelist settings change and before its EnforceLobbyState is invoked.
            _sceneCacheUntil.SetValue(null, 0f);
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) _enforceLateJoin.Invoke(null, null);
            EnforceDisabledLateJoining();
            _nextTick = 0f;
        }

        /// <summary>
        /// The setting type comes from the value's runtime type, so a boxed 100 requires an int
        /// setting.
        /// </summary>
        private static void Set(ConfigFile config, string section, string key, object value)
        {
            Set(Require(config, section, key, value.GetType()), value);
        }

        /// <summary>
        /// Writes only when the value differs. The read-back catches values the entry altered or
        /// refused, for example one clamped by an acceptable-value range, and turns them into an
        /// exception.
        /// </summary>
        private static void Set(ConfigEntryBase entry, object value)
        {
            if (!OriginalValues.ContainsKey(entry)) OriginalValues.Add(entry, entry.BoxedValue);
            if (!Equals(entry.BoxedValue, value)) entry.BoxedValue = value;
            if (!Equals(entry.BoxedValue, value)) throw new InvalidOperationException("Dependency rejected " + entry.Definition.Section + "/" + entry.Definition.Key);
        }

        /// <summary>
        /// The previous SaveOnConfigSet flag is restored even if the action throws.
        /// </summary>
        private static void WithoutSaving(ConfigFile config, Action action)
        {
            var savesOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try { action(); }
            finally { config.SaveOnConfigSet = savesOnSet; }
        }

        private static void ApplyConfigValues()
        {
            WithoutSaving(_players, delegate
            {
                Set(_players, "常规", "公开房人数上限", _maxPlayers);
                Set(_players, "常规", "私人房人数上限", _maxPlayers);
            });
            WithoutSaving(_lateJoin, delegate
            {
                foreach (var key in new[] { "卡车阶段允许加入", "商店阶段允许加入", "关卡中允许加入" })
                {
                    Set(_lateJoin, "场景白名单", key, _lateJoining);
                }
            });
            WithoutSaving(_sharing, delegate
            {
                Set(_sharing, "General", "EnableSharedUpgrades", _shared);
                Set(_sharing, "General", "LateJoinSync", _shared);
                // With sharing off, only the two flags above are cleared; the per-upgrade values
                // keep whatever they last held.
                if (!_shared) return;
                Set(_sharing, "General", "SharedUpgradesChance", 100);
                Set(_sharing, "General", "EnableModdedUpgrades", true);
                foreach (var pair in _sharing.ToArray())
                {
                    if (pair.Key.Section == "Vanilla Upgrades" || pair.Key.Section == "Modded Upgrades")
                    {
                        // Bool entries in the upgrade sections become true, and int entries whose
                        // key ends in " Share Limit" become 0; other int entries are left alone.
                        if (pair.Value.SettingType == typeof(bool)) Set(pair.Value, true);
                        else if (pair.Value.SettingType == typeof(int) && pair.Key.Key.EndsWith(" Share Limit", StringComparison.Ordinal)) Set(pair.Value, 0);
                    }
                }
            });
            WithoutSaving(_compatibility, delegate
            {
                Set(_compatibility, "Consumable charges", "GrantHistoryOnJoin", _shared);
                Set(_compatibility, "Reconciliation", "MatchHighestPermanentLevel", _shared);
                if (!_shared) return;
                foreach (var pair in _compatibility.ToArray())
                {
                    // Matches only bool entries such as section "Upgrade - X" with a key ending "
                    // - Allow sharing".
                    if (pair.Key.Section.StartsWith("Upgrade - ", StringComparison.Ordinal) &&
                        pair.Key.Key.EndsWith(" - Allow sharing", StringComparison.Ordinal) &&
                        pair.Value.SettingType == typeof(bool))
                    {
                        Set(pair.Value, true);
                    }
                }
            });
        }

        /// <summary>
        /// Does nothing before GameManager exists; outside a room anyone may set the cap, inside
        /// one only the host.
        /// </summary>
        private static void UpdatePlayerLimit()
        {
            if (GameManager.instance == null) return;
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                GameManager.instance.SetMaxPlayers(_maxPlayers);
            }
        }

        /// <summary>
        /// Runs at most every 0.5 s of unscaled time, and only while hosting after Apply. It
        /// rewrites the config values in case the dependencies changed them.
        /// </summary>
        internal static void Tick()
        {
            if (!_applied || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.5f;
            ApplyConfigValues();

            // The expected room cap is the larger of the chosen cap and the current head count.
            // With a cap of 4 and 6 players, a room reporting 6 passes, while any other room
            // value, or a GameManager value other than 4, triggers UpdatePlayerLimit.
            var effective = Math.Max(_maxPlayers, PhotonNetwork.CurrentRoom.PlayerCount);
            if (GameManager.instance != null && (GameManager.instance.maxPlayers != _maxPlayers || PhotonNetwork.CurrentRoom.MaxPlayers != effective))
            {
                UpdatePlayerLimit();
            }
            EnforceDisabledLateJoining();
        }

        /// <summary>
        /// True only while a run manager exists and the run is in the lobby, shop, level or arena.
        /// </summary>
        private static bool InRunScene()
        {
            return RunManager.instance != null && (
                SemiFunc.RunIsLobby() || SemiFunc.RunIsShop() || SemiFunc.RunIsLevel() || SemiFunc.RunIsArena()
            );
        }

        /// <summary>
        /// Acts only when late joining is off and the host is in a run scene. It closes the Photon
        /// room, then closes the Steam lobby when its id is valid, then sets the late-join plugin's
        /// static lock flag.
        /// </summary>
        private static void EnforceDisabledLateJoining()
        {
            if (!_applied || _lateJoining || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !InRunScene()) return;
            if (PhotonNetwork.CurrentRoom.IsOpen) PhotonNetwork.CurrentRoom.IsOpen = false;

            if (SteamLobbyManager.instance == null) return;
            var lobby = _steamLobby.GetValue(SteamLobbyManager.instance);
            var id = _steamLobbyId.GetValue(lobby, null);
            if (!(bool)_steamIdValid.GetValue(id, null)) return;
            var changed = _steamJoinable.Invoke(lobby, new object[] { false });
            // A false return from SetJoinable throws; any non-bool return is accepted as success.
            if (changed is bool accepted && !accepted)
            {
                throw new InvalidOperationException("Steam rejected closing the lobby to late joins.");
            }
            _lateJoinSteamLocked.SetValue(null, true);
        }

        /// <summary>
        /// Errors are logged rather than rethrown, so a failure here never propagates into
        /// LockRoomNow's caller.
        /// </summary>
        private static void AfterLateJoinLock()
        {
            try { EnforceDisabledLateJoining(); }
            catch (Exception e) { _log.LogError("Could not close late-join admission: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Clears _applied first so Tick stops rewriting values. It groups entries by config file
        /// so each file has saving suppressed once and is saved once. A failing file is logged and
        /// the remaining files are still restored.
        /// </summary>
        internal static void RestoreLocalSettings()
        {
            _applied = false;
            var groups = OriginalValues.GroupBy(pair => pair.Key.ConfigFile).ToArray();
            for (var i = 0; i < groups.Length; i++)
            {
                var group = groups[i];
                try
                {
                    WithoutSaving(group.Key, delegate
                    {
                        foreach (var pair in group)
                        {
                            pair.Key.BoxedValue = pair.Value;
                        }
                    });
                    // An explicit save is needed because automatic saving was off while the
                    // originals were written back.
                    group.Key.Save();
                }
                catch (Exception e)
                {
                    _log?.LogWarning("Could not persist restored dependency settings in " + group.Key.ConfigFilePath + ": " + e.GetBaseException().Message);
                }
            }
            // Originals are forgotten even when a save failed, so a later Apply records the
            // restored values as new originals.
            OriginalValues.Clear();
        }

        internal static void Dispose()
        {
            RestoreLocalSettings();
            // UnpatchSelf removes only the patches made under this Harmony id; the null check
            // covers a Configure that failed before creating it.
            _harmony?.UnpatchSelf();
            _harmony = null;
        }
    }
}
