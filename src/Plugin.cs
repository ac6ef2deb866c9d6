using System;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace EvreVan.REPO.MultiplayerPlus
{
    /// <summary>
    /// The class the loader starts: puts the host's settings in force through DependencySettings,
    /// shares them with the room, and hooks the lobby page so the settings panel appears on it.
    /// </summary>
    [BepInPlugin(Guid, "MultiplayerPlus", "1.0.0")]
    [BepInDependency(DependencySettings.MorePlayersGuid)]
    [BepInDependency(DependencySettings.LateJoinGuid)]
    [BepInDependency(DependencySettings.SharedGuid)]
    [BepInDependency(DependencySettings.CompatibilityGuid)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "EvreVan.REPO.MultiplayerPlus";
        private Harmony _harmony;
        private LobbySettings _local = LobbySettings.Defaults();
        private LobbySettings _remote;
        private LobbySettings _published;
        private Room _room;
        private bool _applied;

        internal static Plugin Instance { get; private set; }
        internal string Status { get; private set; } = "";
        /// <summary>
        /// Offline or master client, the two cases in which DependencySettings.Apply is allowed.
        /// </summary>
        internal bool IsHost { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }
        /// <summary>
        /// The host's own settings, or on a client the last valid settings its room's host shared.
        /// </summary>
        internal LobbySettings State { get { return IsHost ? _local : _remote; } }
        internal bool HasHostSettings { get { return IsHost ? _applied : _remote != null; } }

        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony(Guid);
            _harmony.Patch(AccessTools.Method(typeof(MenuPageLobby), "Start"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterLobbyStart)));
            try { DependencySettings.Configure(Logger); }
            catch (Exception e) { Fail(e); return; }
            TryApply(_local.ServerName, _local.SharedUpgrades, _local.MaxPlayers, _local.LateJoining);
        }

        private static void AfterLobbyStart(MenuPageLobby __instance) { LobbyPanel.Attach(__instance); }

        /// <summary>
        /// Validates, then puts the settings in force. A failure of either step goes to Status and
        /// leaves State as it was.
        /// </summary>
        internal bool TryApply(string name, bool shared, int max, bool late)
        {
            LobbySettings settings; string error;
            if (!LobbySettings.TryCreate(name, shared, max, late, out settings, out error)) { Status = error; return false; }
            try { DependencySettings.Apply(shared, max, late); }
            catch (Exception e) { Fail(e); return false; }
            _local = settings; _applied = true; Status = "Settings applied.";
            return true;
        }

        private void Fail(Exception e)
        {
            Status = e.GetBaseException().Message;
            Logger.LogError(Status);
        }

        private void Update()
        {
            Share();
            DependencySettings.Tick();
        }

        /// <summary>
        /// The host publishes its settings whenever its room or its State is new; a client takes
        /// the host's payload when it is valid and ignores anything else. A new room, or none,
        /// drops what the last one said.
        /// </summary>
        private void Share()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room != _room) { _room = room; _remote = null; _published = null; }
            if (room == null) return;
            object payload; LobbySettings settings;
            if (PhotonNetwork.IsMasterClient)
            {
                if (!_applied || _published == _local) return;
                room.SetCustomProperties(new Hashtable { { LobbySettings.WireMarker, _local.ToPayload() } });
                _published = _local;
            }
            else if (room.CustomProperties.TryGetValue(LobbySettings.WireMarker, out payload) && LobbySettings.TryFromPayload(payload, out settings))
            {
                _remote = settings;
            }
        }

        private void OnDestroy()
        {
            DependencySettings.Dispose();
            _harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }
    }
}
