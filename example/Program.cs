// Example host: does the loader's and the game's part around the plug-in, takes one command a line
// from standard input, and after each prints what a user would see. The commands are in README.md.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dependencies;
using EvreVan.REPO.MultiplayerPlus;
using Photon.Pun;
using UnityEngine;

// Runs the plug-in in a scripted session: config goes to a fresh temporary folder, the game boots,
// the dependencies and then the plug-in load, the lobby page opens and a one-player room is
// hosted. Each input line then acts on the game, the room or a setting, one 0.02-second frame
// runs, and the panel, room and dependency settings are printed. Quit unloads the plug-ins and
// prints each saved config file.
Paths.ConfigPath = Directory.CreateTempSubdirectory("multiplayerplus").FullName;
Game.Boot();
// The plug-in comes last, so every dependency is already loaded and registered when its Awake
// runs.
GameObject loader = Chainloader.Load(DependencyPlugins.All.Append(typeof(Plugin)).ToArray());
Game.OpenLobbyPage();
Game.Host(1);
PlayerLoop.Frame(0.02f);
Print();
string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting into at most two parts keeps the spaces inside the argument, so "type Night shift"
    // passes "Night shift".
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "click": Game.Click(rest); break;
        case "type": Game.Type(rest); break;
        case "host": Game.Host(int.Parse(rest)); break;
        case "join": Game.Join(); break;
        case "offline": Game.Leave(); break;
        case "remote": Remote(rest.Split(' ')); break;
        case "players": PhotonNetwork.CurrentRoom.PlayerCount = int.Parse(rest); break;
        case "scene": RunManager.instance.scene = rest; break;
        case "wait": Game.Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
        case "set": Set(rest.Split('|')); break;
        case "quit":
            UnityEngine.Object.Destroy(loader);
            foreach (string file in Directory.GetFiles(Paths.ConfigPath)) Console.WriteLine(Path.GetFileName(file) + ":\n" + File.ReadAllText(file));
            return;
        default: Console.WriteLine("unknown command"); continue;
    }
    // Without this frame the plug-in's Update would not yet have reacted when the state is
    // printed.
    PlayerLoop.Frame(0.02f);
    Print();
}

// The other room's host publishes its settings as its plug-in would: NAME SHARED MAX LATE, on or off.
static void Remote(string[] words)
{
    LobbySettings settings; string error;
    // All but the last three words form the name, so "remote Their room on 4 off" gives the name
    // "Their room", shared upgrades on, a limit of 4 and late joining off; any word but "on" means
    // off. A refused set prints the reason and leaves the room's properties as they were.
    if (!LobbySettings.TryCreate(string.Join(" ", words[..^3]), words[^3] == "on", int.Parse(words[^2]), words[^1] == "on", out settings, out error)) Console.WriteLine(error);
    else PhotonNetwork.CurrentRoom.CustomProperties[LobbySettings.WireMarker] = settings.ToPayload();
}

// A dependency's setting changed from outside: GUID|SECTION|KEY|VALUE.
static void Set(string[] parts)
{
    ConfigEntryBase entry = Chainloader.PluginInfos[parts[0]].Instance.Config[new ConfigDefinition(parts[1], parts[2])];
    // The text is converted to the entry's own type, so a bool entry takes "false" and an int
    // entry "8"; setting BoxedValue also saves that plug-in's file when the file saves on set.
    entry.BoxedValue = Convert.ChangeType(parts[3], entry.SettingType, CultureInfo.InvariantCulture);
}

static void Print()
{
    Console.WriteLine("panel: " + Game.Text("Authority") + " | SERVER NAME " + Game.Text("ServerName.Value") + " | SHARED UPGRADES " + Game.Text("SharedUpgrades.Value") +
        " | MAX PLAYERS " + Game.Text("MaxPlayers.Value") + " | LATE JOINING " + Game.Text("LateJoining.Value") + " | status: " + Game.Text("Status"));
    Console.WriteLine("room name text: " + Game.Text("RoomName"));
    var room = PhotonNetwork.CurrentRoom;
    Console.WriteLine(room == null ? "room: none" : "room: open " + room.IsOpen + ", max players " + room.MaxPlayers + ", players " + room.PlayerCount +
        " | Steam lobby joinable " + SteamLobbyManager.instance.Lobby.IsJoinable);
    foreach (BaseUnityPlugin plugin in Chainloader.PluginInfos.Values.Select(info => info.Instance).Where(plugin => !(plugin is Plugin)))
        Console.WriteLine(plugin.GetType().Name + ": " + string.Join(", ", plugin.Config.Select(pair => pair.Key.Section + "/" + pair.Key.Key + " = " + pair.Value.BoxedValue)));
}
