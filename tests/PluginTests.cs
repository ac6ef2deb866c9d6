/*
 * Exercises the plug-in end to end: each test gets a fresh temporary config folder and a booted
 * game, loads the dependency plug-ins and the plug-in through the loader, and opens the lobby
 * page. It then drives the page by hosting, joining, clicking, typing and running frames, and
 * reads back panel texts, room state and the dependencies' config entries. Dispose unloads the
 * plug-ins before quitting the game and deleting the folder. The loader's plug-in table, the
 * player loop, the config path and the room are shared static state, which is why test
 * parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dependencies;
using EvreVan.REPO.MultiplayerPlus;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test for each thing the plug-in does, each through the loader, the game and a user's clicks.
public sealed class PluginTests : IDisposable
{
    private const string Players = DependencySettings.MorePlayersGuid, LateJoin = DependencySettings.LateJoinGuid;
    private const string Sharing = DependencySettings.SharedGuid, Compatibility = DependencySettings.CompatibilityGuid;
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _config = Directory.CreateTempSubdirectory("multiplayerplus-tests").FullName;
    private GameObject _loader;

    /// <summary>
    /// The path must be set before Start, since each plug-in's constructor combines it with the
    /// plug-in's GUID to name its config file.
    /// </summary>
    public PluginTests() { Paths.ConfigPath = _config; Game.Boot(); }

    public void Dispose()
    {
        // Unloading first lets the plug-ins' OnDisable and OnDestroy run while the game still
        // exists; if Start never ran, _loader is null and Destroy returns at once.
        UnityEngine.Object.Destroy(_loader);
        Game.Quit();
        Directory.Delete(_config, true);
    }

    private void Start(params Type[] dependencies)
    {
        // With no types given, all dependencies load; Plugin goes last, so every dependency is
        // already in PluginInfos when its Awake runs, while its own entry is added only after that
        // Awake.
        _loader = Chainloader.Load((dependencies.Length == 0 ? DependencyPlugins.All : dependencies).Append(typeof(Plugin)).ToArray());
        Game.OpenLobbyPage();
    }

    private static ConfigEntryBase Entry(string guid, string section, string key)
    {
        // An unloaded GUID or an unbound section and key throws KeyNotFoundException rather than
        // giving null.
        return Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];
    }

    private static object Setting(string guid, string section, string key) { return Entry(guid, section, key).BoxedValue; }

    private static string[] Values()
    {
        return new[] { "ServerName.Value", "SharedUpgrades.Value", "MaxPlayers.Value", "LateJoining.Value" }.Select(Game.Text).ToArray();
    }

    [Fact]
    public void Load_puts_the_defaults_in_force_and_the_lobby_page_carries_the_panel()
    {
        Start();
        Assert.Equal(true, Setting(Sharing, "General", "EnableSharedUpgrades"));
        // The plug-in's value of 10 is in force here, against the 6 these entries hold in the next
        // test and after unloading.
        Assert.Equal(10, Setting(Players, "常规", "公开房人数上限"));
        Assert.Equal(10, Setting(Players, "常规", "私人房人数上限"));
        Assert.Equal(true, Setting(LateJoin, "场景白名单", "关卡中允许加入"));
        Assert.True(Game.LobbyPage.GetComponent<LobbyPanel>() != null);
    }

    [Fact]
    public void Load_without_a_dependency_names_it_and_the_panel_waits()
    {
        // With LateJoinPlugin left out, the status names its GUID, no host settings are shown, and
        // the player limit stays at 6 because the plug-in's defaults are not put in force.
        Start(DependencyPlugins.All.Where(type => type != typeof(LateJoinPlugin)).ToArray());
        Assert.Contains(LateJoin, Game.Text("Status"));
        Assert.Equal("WAITING FOR HOST SETTINGS", Game.Text("Authority"));
        Assert.Equal(6, Setting(Players, "常规", "公开房人数上限"));
    }

    [Fact]
    public void Panel_shows_the_settings_links_navigation_and_gives_the_page_back()
    {
        Start();
        Game.Host(1); PlayerLoop.Frame(0.02f);
        Assert.Equal("HOST CONTROLS", Game.Text("Authority"));
        Assert.Equal(new[] { "R.E.P.O.", "ON", "10", "ON" }, Values());
        Assert.Equal("R.E.P.O.", Game.Text("RoomName"));
        var invite = Game.LobbyPage.inviteButton.GetComponent<MenuSelectableElement>();
        // Moving right from the invite button leads into the panel's first row.
        Assert.Equal("ServerName", invite.navigation.selectOnRight.gameObject.name);
        // Attaching to a page that already has a panel must not leave two, or destroying the one
        // found below would not give the page back.
        LobbyPanel.Attach(Game.LobbyPage);

        // Removing the panel restores the room name text and the invite button's automatic
        // navigation.
        UnityEngine.Object.Destroy(Game.LobbyPage.GetComponent<LobbyPanel>());
        PlayerLoop.Frame(0.02f);
        Assert.Equal("Lobby", Game.Text("RoomName"));
        Assert.Equal(Navigation.Mode.Automatic, invite.navigation.mode);
        Assert.Null(invite.navigation.selectOnRight);
    }

    [Fact]
    public void Rename_lays_out_the_popup_applies_a_valid_name_and_refuses_a_bad_one()
    {
        Start();
        Game.Host(1);
        Game.Click("ServerName");
        MenuPagePopUpTextInput popup = MenuPagePopUpTextInput.instance;
        var prompt = popup.bodyTextMesh.rectTransform;
        var field = (RectTransform)popup.menuTextInput.transform;
        Assert.Equal("RENAME LOBBY", popup.bodyTextMesh.text);
        // localPosition.y plus rect.yMin is the prompt's bottom edge in the popup's space, and the
        // field's y plus yMax is the field's top edge, so the prompt must sit at least 4 units
        // above the field.
        Assert.True(prompt.localPosition.y + prompt.rect.yMin >= field.localPosition.y + field.rect.yMax + 4f);
        var hover = popup.menuTextInput.GetComponent<MenuElementHover>();
        // Clicking into the field turns its hover effect off until the pointer leaves it.
        Game.Click("TextInput");
        Assert.False(hover.hasHoverEffect);
        Game.MovePointerAway();
        Assert.True(hover.hasHoverEffect);

        // Surrounding spaces are trimmed; item 2 of the room payload is the name, as in the layout
        // used in the client test.
        Game.Type("  Night shift  ");
        Assert.Equal("Night shift", Game.Text("ServerName.Value"));
        Assert.Equal("Night shift", Game.Text("RoomName"));
        Assert.Equal("Night shift", ((object[])PhotonNetwork.CurrentRoom.CustomProperties[LobbySettings.WireMarker])[2]);

        // A name with markup is refused: the old name stays and the status shows "< >".
        Game.Click("ServerName"); Game.Type("<b>Loud</b>");
        Assert.Equal("Night shift", Game.Text("ServerName.Value"));
        Assert.Contains("< >", Game.Text("Status"));
    }

    [Fact]
    public void Max_players_reaches_the_game_the_room_and_the_player_count_settings()
    {
        Start();
        // Hosting with room for six and then choosing 4 lowers the game's limit and both
        // player-count settings, but the room's own limit stays at 6.
        Game.Host(6);
        Game.Click("MaxPlayers"); Game.Type("4");
        Assert.Equal(4, GameManager.instance.maxPlayers);
        Assert.Equal(6, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Equal(4, Setting(Players, "常规", "公开房人数上限"));
        Assert.Equal(4, Setting(Players, "常规", "私人房人数上限"));

        // 11 lies outside 1 through 10, so the limit stays at 4 and the message shows; after 6.1
        // seconds it is gone.
        Game.Click("MaxPlayers"); Game.Type("11");
        Assert.Equal("1 through 10", Game.Text("Status"));
        Assert.Equal("4", Game.Text("MaxPlayers.Value"));
        Game.Wait(6.1f);
        Assert.NotEqual("1 through 10", Game.Text("Status"));
    }

    [Fact]
    public void Shared_upgrades_drive_the_sharing_settings_in_memory_only()
    {
        Start();
        Game.Host(1);
        // While the max-players popup is open, a click on shared upgrades changes nothing; typing
        // 10 then closes the popup.
        Game.Click("MaxPlayers");
        Game.Click("SharedUpgrades");
        Assert.Equal(true, Setting(Sharing, "General", "EnableSharedUpgrades"));
        Game.Type("10");

        Game.Click("SharedUpgrades");
        Assert.Equal(false, Setting(Sharing, "General", "EnableSharedUpgrades"));
        // Turning sharing off also turns off history granting in the compatibility plug-in;
        // turning it back on sets the whole group of sharing values checked below.
        Assert.Equal(false, Setting(Compatibility, "Consumable charges", "GrantHistoryOnJoin"));
        Game.Click("SharedUpgrades");
        Assert.Equal(new object[] { true, 100, true, true }, new[] { "EnableSharedUpgrades", "SharedUpgradesChance", "LateJoinSync", "EnableModdedUpgrades" }.Select(key => Setting(Sharing, "General", key)));
        Assert.Equal(true, Setting(Sharing, "Modded Upgrades", "Health"));
        Assert.Equal(0, Setting(Sharing, "Vanilla Upgrades", "Health Share Limit"));
        Assert.Equal(5, Setting(Sharing, "Vanilla Upgrades", "Health Price"));
        Assert.Equal(true, Setting(Compatibility, "Upgrade - Health", "Health - Allow sharing"));
        Assert.Equal(true, Setting(Compatibility, "Reconciliation", "MatchHighestPermanentLevel"));
        // The stub's BoxedValue setter saves whenever SaveOnConfigSet is on, so an empty folder
        // shows these changes stayed in memory only.
        Assert.Empty(Directory.GetFiles(_config));
    }

    [Fact]
    public void Late_joining_off_keeps_a_run_scene_closed_and_on_opens_it_again()
    {
        Start();
        Game.Host(1);
        // Turning late joining off clears the truck-phase whitelist entry, yet the room stays open
        // while the scene is not a run level.
        Game.Click("LateJoining");
        Assert.Equal(false, Setting(LateJoin, "场景白名单", "卡车阶段允许加入"));
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);

        // In a level scene, both the Photon room and the Steam lobby close within a second.
        RunManager.instance.scene = "level";
        Game.Wait(1f);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.False(SteamLobbyManager.instance.Lobby.IsJoinable);
        // Reopening the Steam lobby by hand and then calling LockRoomNow locks it again and sets
        // its lock flag.
        SteamLobbyManager.instance.Lobby.SetJoinable(true);
        AccessTools.Method(typeof(LateJoinPlugin), "LockRoomNow").Invoke(null, null);
        Assert.False(SteamLobbyManager.instance.Lobby.IsJoinable);
        Assert.Equal(true, AccessTools.Field(typeof(LateJoinPlugin), "_steamLobbyLocked").GetValue(null));

        Game.Click("LateJoining");
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.True(SteamLobbyManager.instance.Lobby.IsJoinable);
    }

    [Fact]
    public void Client_waits_for_the_host_settings_then_shows_them_read_only()
    {
        Start();
        Game.Join(); PlayerLoop.Frame(0.02f);
        Assert.Equal("WAITING FOR HOST SETTINGS", Game.Text("Authority"));
        Assert.Equal(new[] { "-", "-", "-", "-" }, Values());

        var properties = PhotonNetwork.CurrentRoom.CustomProperties;
        // A payload whose first item is another marker, and then one with a newer protocol in item
        // 1, are both ignored.
        properties[LobbySettings.WireMarker] = new object[] { "Another.Plugin", LobbySettings.Protocol, "Theirs", false, 4, false };
        PlayerLoop.Frame(0.02f);
        properties[LobbySettings.WireMarker] = new object[] { LobbySettings.WireMarker, LobbySettings.Protocol + 1, "Theirs", false, 4, false };
        PlayerLoop.Frame(0.02f);
        Assert.Equal("WAITING FOR HOST SETTINGS", Game.Text("Authority"));

        // Items in order: marker, protocol, name, shared upgrades, max players, late joining.
        properties[LobbySettings.WireMarker] = new object[] { LobbySettings.WireMarker, LobbySettings.Protocol, "Theirs", false, 4, false };
        PlayerLoop.Frame(0.02f);
        Assert.Equal("HOST SETTINGS - VIEW ONLY", Game.Text("Authority"));
        Assert.Equal(new[] { "Theirs", "OFF", "4", "OFF" }, Values());
        // A client's click changes neither the shown value nor its own config.
        Game.Click("SharedUpgrades");
        Assert.Equal("OFF", Game.Text("SharedUpgrades.Value"));
        Assert.Equal(true, Setting(Sharing, "General", "EnableSharedUpgrades"));
    }

    [Fact]
    public void Host_puts_changed_settings_back_every_half_second_and_the_room_limit_follows_the_head_count()
    {
        Start();
        Game.Host(1);
        Game.Click("MaxPlayers"); Game.Type("4");
        // An outside change to 8 still stands after 0.3 s but is put back to 4 by 0.6 s, and with
        // six players present the room's limit is 6, above the chosen 4.
        Entry(Players, "常规", "公开房人数上限").BoxedValue = 8;
        PhotonNetwork.CurrentRoom.PlayerCount = 6;
        PlayerLoop.Frame(0.3f);
        Assert.Equal(8, Setting(Players, "常规", "公开房人数上限"));
        PlayerLoop.Frame(0.3f);
        Assert.Equal(4, Setting(Players, "常规", "公开房人数上限"));
        Assert.Equal(6, PhotonNetwork.CurrentRoom.MaxPlayers);
    }

    [Fact]
    public void Unload_restores_and_saves_the_original_settings_and_removes_the_patches()
    {
        Start();
        Game.Host(1);
        // Unloading after some frames puts back and saves the dependencies' own values, 6 players
        // and a sharing chance of 50, as "Key = Value" lines, and leaves no postfix on the patched
        // methods.
        Game.Wait(1.5f);
        UnityEngine.Object.Destroy(_loader);
        Assert.Equal(6, Setting(Players, "常规", "公开房人数上限"));
        Assert.Contains("公开房人数上限 = 6", File.ReadAllText(Path.Combine(_config, Players + ".cfg")));
        Assert.Contains("SharedUpgradesChance = 50", File.ReadAllText(Path.Combine(_config, Sharing + ".cfg")));
        foreach (MethodBase patched in new[] { AccessTools.Method(typeof(LateJoinPlugin), "LockRoomNow"), AccessTools.Method(typeof(MenuPageLobby), "Start") })
            Assert.Equal(0, Harmony.GetPatchInfo(patched)?.Postfixes.Count ?? 0);
    }
}
