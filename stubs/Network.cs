// Stand-ins for Photon (the room the players share) and Steam (its lobby). No network: the host
// arranges being offline, hosting a room or being in another player's room, and the head count.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Steamworks;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Room
    {
        public int PlayerCount { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsOpen { get; set; } = true;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable properties)
        {
            foreach (KeyValuePair<object, object> property in properties) CustomProperties[property.Key] = property.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static bool IsMasterClient { get; set; }
    }
}

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid { get { return Value != 0; } }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        // Kept on Steam's side by lobby id, so a call made on a copy of the struct still counts.
        private static readonly Dictionary<ulong, bool> Joinable = new Dictionary<ulong, bool>();
        public Lobby(ulong id) { Id = new SteamId { Value = id }; Joinable[id] = true; }
        public SteamId Id { get; }
        public bool IsJoinable { get { return Joinable.TryGetValue(Id.Value, out bool joinable) && joinable; } }
        public bool SetJoinable(bool joinable)
        {
            if (!Id.IsValid) return false;
            Joinable[Id.Value] = joinable;
            return true;
        }
    }
}
