// Stand-in for the game: the menu, run, network and lobby classes the plug-in touches, and the
// game's own part (class Game) that builds its lobby page and text popup and passes on what a user
// does: pointing at and clicking a named element, typing into the popup, waiting.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MenuPage : MonoBehaviour
{
    private bool isInteractable { get { return MenuManager.instance != null && MenuManager.instance.currentMenuPage == this; } }
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny }
    public static MenuManager instance;
    internal MenuPage currentMenuPage;
    private MenuPage _pageBefore;
    private Action<string> _onSave;

    private void Awake() { instance = this; }

    // Opens the shared text popup as the current page; saving it calls onSave with the text.
    public void PagePopUpTextInput(string header, string subHeader, Color headerColor, string body, string placeholder, string text, string buttonText,
        Action onCancel, bool richText, int maxLength, bool numbersOnly, Action<string> onSave, Action onClose)
    {
        // Only body and onSave are used here; the header, placeholder, starting text, length and
        // digits-only limits, rich text and the cancel and close callbacks have no effect. The
        // game's popup shows the text fields and applies those limits.
        MenuPagePopUpTextInput.instance.bodyTextMesh.text = body;
        _pageBefore = currentMenuPage; _onSave = onSave;
        currentMenuPage = MenuPagePopUpTextInput.instance.GetComponent<MenuPage>();
    }

    internal void SavePopUp(string text)
    {
        currentMenuPage = _pageBefore;
        _onSave(text);
    }

    /// <summary>
    /// The body is empty, so no click sound or effect plays. In the game this call plays the menu's
    /// click feedback.
    /// </summary>
    public void MenuEffectClick(MenuClickEffectType type, MenuPage page, float pitch, float volume, bool soundOnly, bool forceClick) { }
}

public class MenuPageLobby : MonoBehaviour
{
    public TextMeshProUGUI roomNameText;
    public GameObject startButton, inviteButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class MenuSelectableElement : Selectable { }

public class MenuElementHover : MonoBehaviour
{
    public bool hasHoverEffect = true;
    private bool isHovering { get { return (object)Game.Pointer == gameObject; } }
}

public class MenuPagePopUpTextInput : MonoBehaviour
{
    public static MenuPagePopUpTextInput instance;
    public GameObject menuTextInput;
    public TextMeshProUGUI bodyTextMesh;
    private void Awake() { instance = this; }
}

public class SemiUI : MonoBehaviour
{
    public bool animateTheEntireObject;
    public RectTransform textRectTransform;
    public Vector3 showPosition;
}

public static class SemiFunc
{
    public static bool InputUIClick() { return Game.Clicking; }
    public static bool RunIsLobby() { return InScene("lobby"); }
    public static bool RunIsShop() { return InScene("shop"); }
    public static bool RunIsLevel() { return InScene("level"); }
    public static bool RunIsArena() { return InScene("arena"); }
    private static bool InScene(string scene) { return RunManager.instance != null && RunManager.instance.scene == scene; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int maxPlayers = 6;
    private void Awake() { instance = this; }

    // As host, the room's limit follows, never below the players already in it.
    public void SetMaxPlayers(int max)
    {
        maxPlayers = max;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.MaxPlayers = Math.Max(max, PhotonNetwork.CurrentRoom.PlayerCount);
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public string scene = "menu";
    private void Awake() { instance = this; }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    internal Lobby currentLobby;
    private void Awake() { instance = this; }
    public Lobby Lobby { get { return currentLobby; } }
}

public static class Game
{
    private static GameObject _root;
    private static ulong _lobbies;
    internal static GameObject Pointer;
    internal static bool Clicking;
    public static MenuPageLobby LobbyPage { get; private set; }

    // The managers and the text popup, on a 1920 x 1080 canvas.
    public static void Boot()
    {
        _root = new GameObject("Canvas", typeof(RectTransform), typeof(MenuManager), typeof(GameManager), typeof(RunManager), typeof(SteamLobbyManager));
        ((RectTransform)_root.transform).sizeDelta = new Vector2(1920f, 1080f);
        GameObject popup = Element("PopUpTextInput", _root, 0f, 0f, 1f, 1f, typeof(MenuPage), typeof(MenuPagePopUpTextInput));
        var input = popup.GetComponent<MenuPagePopUpTextInput>();
        input.bodyTextMesh = Element("Body", popup, 0.3f, 0.55f, 0.7f, 0.65f, typeof(TextMeshProUGUI), typeof(SemiUI)).GetComponent<TextMeshProUGUI>();
        input.menuTextInput = Element("TextInput", popup, 0.3f, 0.4f, 0.7f, 0.5f, typeof(MenuElementHover));
    }

    // The lobby page becomes the current page; its Start runs in the next frame.
    public static void OpenLobbyPage()
    {
        GameObject page = Element("LobbyPage", _root, 0f, 0f, 1f, 1f, typeof(MenuPage), typeof(MenuPageLobby));
        LobbyPage = page.GetComponent<MenuPageLobby>();
        LobbyPage.roomNameText = Element("RoomName", page, 0.05f, 0.85f, 0.5f, 0.95f, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        LobbyPage.roomNameText.text = "Lobby";
        LobbyPage.inviteButton = Element("InviteButton", page, 0.05f, 0.15f, 0.25f, 0.25f, typeof(MenuSelectableElement));
        LobbyPage.startButton = Element("StartButton", page, 0.05f, 0.05f, 0.25f, 0.15f, typeof(MenuSelectableElement));
        Element("Label", LobbyPage.startButton, 0f, 0f, 1f, 1f, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "START";
        MenuManager.instance.currentMenuPage = page.GetComponent<MenuPage>();
        PlayerLoop.Frame(0.02f);
    }

    public static void Quit()
    {
        Leave();
        UnityEngine.Object.Destroy(_root);
        Pointer = null;
    }

    public static void Host(int players)
    {
        PhotonNetwork.CurrentRoom = new Room { PlayerCount = players, MaxPlayers = GameManager.instance.maxPlayers };
        PhotonNetwork.IsMasterClient = true;
        SteamLobbyManager.instance.currentLobby = new Lobby(++_lobbies);
    }

    // In another player's room, as one of two players.
    public static void Join()
    {
        PhotonNetwork.CurrentRoom = new Room { PlayerCount = 2 };
        PhotonNetwork.IsMasterClient = false;
        SteamLobbyManager.instance.currentLobby = default(Lobby);
    }

    public static void Leave()
    {
        PhotonNetwork.CurrentRoom = null; PhotonNetwork.IsMasterClient = false;
        SteamLobbyManager.instance.currentLobby = default(Lobby);
    }

    // The pointer moves onto the named element, then a click lasts one frame.
    public static void Click(string name)
    {
        Pointer = Find(_root.transform, name)?.gameObject ?? throw new ArgumentException("No element named " + name);
        PlayerLoop.Frame(0.02f);
        Clicking = true; PlayerLoop.Frame(0.02f); Clicking = false;
    }

    public static void MovePointerAway() { Pointer = null; PlayerLoop.Frame(0.02f); }

    // Saves the open text popup with this text; without an open popup the text goes nowhere.
    public static void Type(string text)
    {
        if (MenuManager.instance.currentMenuPage != MenuPagePopUpTextInput.instance.GetComponent<MenuPage>()) return;
        MenuManager.instance.SavePopUp(text);
        PlayerLoop.Frame(0.02f);
    }

    // What a user reads on the named text element, or null where there is none.
    public static string Text(string name)
    {
        return Find(_root.transform, name)?.gameObject.GetComponent<TextMeshProUGUI>()?.text;
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Math.Ceiling(seconds / 0.1f); i++) PlayerLoop.Frame(0.1f);
    }

    private static Transform Find(Transform parent, string name)
    {
        return parent.gameObject.name == name ? parent : parent.children.Select(child => Find(child, name)).FirstOrDefault(found => found != null);
    }

    private static GameObject Element(string name, GameObject parent, float left, float bottom, float right, float top, params Type[] components)
    {
        var element = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        var rect = (RectTransform)element.transform;
        rect.SetParent(parent.transform, false);
        rect.anchorMin = new Vector2(left, bottom); rect.anchorMax = new Vector2(right, top);
        return element;
    }
}
