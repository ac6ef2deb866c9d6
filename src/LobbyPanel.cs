/*
 * Adds a settings panel to the native lobby page that shows the server name, shared upgrades, max
 * players and late joining from Plugin.Instance.State. The host can edit these only after the host
 * settings are known. Attach builds the panel once, and Update then calls Refresh every frame to
 * redraw values, override the lobby's room name and link controller navigation. Each row's
 * LobbyValueControl polls hover and click in LateUpdate and calls a panel handler, which checks
 * CanInteract again and passes the current state, with one field changed, to Plugin.TryApply.
 * LobbySettings validates values and converts them to and from a six-element network payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EvreVan.REPO.MultiplayerPlus
{
    // Settings panel attached to the native lobby page; every mutation is denied until the host settings arrive.
    internal sealed class LobbyPanel : MonoBehaviour
    {
        /// <summary>
        /// Shared accent colour for the title, lit checkboxes, hovered backgrounds' text fallback,
        /// popups and local error messages.
        /// </summary>
        internal static readonly Color Orange = new Color(1.0f, 0.55f, 0.0f);
        /// <summary>
        /// Reflection lookups of non-public members. CanInteract checks PageInteractable for null,
        /// and a null CurrentPage yields null through `?.`, so a missing member reads as "not
        /// interactable" instead of throwing.
        /// </summary>
        private static readonly PropertyInfo PageInteractable = AccessTools.Property(typeof(MenuPage), "isInteractable");
        private static readonly FieldInfo CurrentPage = AccessTools.Field(typeof(MenuManager), "currentMenuPage");

        /// <summary>
        /// Snapshot of the invite and start buttons' navigation taken before LinkNavigation rewires
        /// them, so RestoreNavigation can put it back.
        /// </summary>
        private readonly Dictionary<Selectable, Navigation> _originalNavigation = new Dictionary<Selectable, Navigation>();
        private MenuPage _page;
        private MenuPageLobby _native;
        private RectTransform _panel;
        private TextMeshProUGUI _role, _status;
        private LobbyValueControl _name, _shared, _max, _late;
        /// <summary>
        /// True while explicit navigation is applied, so LinkNavigation rewires only when
        /// editability changes, not every frame.
        /// </summary>
        private bool _navigationLinked;
        /// <summary>
        /// Native room name text and rich-text flag captured in Build, so RestoreRoomName can undo
        /// the override.
        /// </summary>
        private string _originalRoomName = "";
        private bool _originalRoomNameRichText;
        private bool _roomNameOverridden;
        /// <summary>
        /// Message shown in the status line instead of plugin.Status until Time.unscaledTime passes
        /// _localMessageUntil.
        /// </summary>
        private string _localMessage = "";
        private float _localMessageUntil;
        /// <summary>
        /// Adds at most one panel per lobby page. If Build throws, the partly built panel object
        /// and the component are destroyed before rethrowing, so the next Attach can retry on a
        /// clean page.
        /// </summary>
        internal static void Attach(MenuPageLobby native)
        {
            if (native == null || native.GetComponent<LobbyPanel>() != null) return;
            var panel = native.gameObject.AddComponent<LobbyPanel>();
            try { panel.Build(native); }
            catch
            {
                // _panel is still null if Build failed before creating it, for example when no
                // font was found.
                if (panel._panel != null) Destroy(panel._panel.gameObject);
                Destroy(panel);
                throw;
            }
        }

        private void Build(MenuPageLobby native)
        {
            _native = native; _page = native.GetComponent<MenuPage>();
            if (native.roomNameText != null)
            {
                _originalRoomName = native.roomNameText.text;
                _originalRoomNameRichText = native.roomNameText.richText;
            }
            // Font, material and spacing for every label are copied from the start button's text,
            // or else from any text under the page. Without either the build fails and Attach
            // cleans up.
            TextMeshProUGUI font = native.startButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (font == null) font = native.GetComponentInChildren<TextMeshProUGUI>(true);
            if (font == null) throw new InvalidOperationException("The lobby font is unavailable.");
            _panel = Rect("MultiplayerPlus.Settings", native.transform);
            // Text sizes scale with the panel height returned by LayoutPanel. For example, a
            // height of 300 gives a value font of 20.1 and a title of 34.5.
            float panelHeight = LayoutPanel();
            Background(_panel, new Color(0, 0, 0, 0.76f));
            float fontSize = panelHeight * 0.067f;
            TextMeshProUGUI title = Text("Title", _panel, font, "MULTIPLAYER+", panelHeight * 0.115f);
            title.color = Orange; Place(title.rectTransform, 0.055f, 0.82f, 0.945f, 0.96f);
            _role = Text("Authority", _panel, font, "", panelHeight * 0.045f);
            _role.color = new Color(0.63f, 0.63f, 0.63f); Place(_role.rectTransform, 0.06f, 0.75f, 0.94f, 0.815f);
            Place(Text("ServerName.Label", _panel, font, "SERVER NAME", panelHeight * 0.052f).rectTransform, 0.06f, 0.65f, 0.94f, 0.715f);
            // The name control spans the full width and has no checkbox. The other rows split into
            // a label and a value box through Row.
            _name = Control("ServerName", _panel, font, fontSize, false, OpenName); Place(_name.Rect, 0.06f, 0.52f, 0.94f, 0.64f);
            Row("SharedUpgrades", "SHARED UPGRADES", 0.36f, 0.47f, font, fontSize, true, ToggleShared, out _shared);
            Row("MaxPlayers", "MAX PLAYERS", 0.22f, 0.33f, font, fontSize, false, OpenMax, out _max);
            Row("LateJoining", "LATE JOINING", 0.08f, 0.19f, font, fontSize, true, ToggleLate, out _late);
            _status = Text("Status", _panel, font, "", panelHeight * 0.038f);
            _status.textWrappingMode = TextWrappingModes.Normal; _status.overflowMode = TextOverflowModes.Truncate; Place(_status.rectTransform, 0.06f, 0.01f, 0.94f, 0.065f);
            // Fills the controls once, so the first frame does not show empty values.
            Refresh();
        }

        /// <summary>
        /// The label takes 6%–66% of the width and the value box 69%–94%, both in the same vertical
        /// band. The label text is 85% of the value size.
        /// </summary>
        private void Row(string name, string label, float bottom, float top, TextMeshProUGUI source, float fontSize, bool toggle, Action action, out LobbyValueControl value)
        {
            Place(Text(name + ".Label", _panel, source, label, fontSize * 0.85f).rectTransform, 0.06f, bottom, 0.66f, top);
            value = Control(name, _panel, source, fontSize, toggle, action);
            Place(value.Rect, 0.69f, bottom, 0.94f, top);
        }

        /// <summary>
        /// Builds a dark box whose RectMask2D clips overflowing value text. Toggle rows add a
        /// checkbox at 8%–25% of the width and start the text at 34% to clear it. The returned
        /// control owns hover colouring and clicks.
        /// </summary>
        private LobbyValueControl Control(string name, Transform parent, TextMeshProUGUI source, float size, bool toggle, Action action)
        {
            RectTransform rect = Rect(name, parent);
            Image background = Background(rect, new Color(0.15f, 0.15f, 0.15f, 0.7f));
            rect.gameObject.AddComponent<RectMask2D>();
            Outline outline = rect.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(0.6f, 0.6f, 0.6f, 0.25f); outline.effectDistance = new Vector2(0.4f, -0.4f); outline.useGraphicAlpha = true;
            TextMeshProUGUI value = Text(name + ".Value", rect, source, "", size);
            Place(value.rectTransform, toggle ? 0.34f : 0.035f, 0.04f, 0.96f, 0.96f);
            value.overflowMode = TextOverflowModes.Overflow;
            Image indicator = null;
            if (toggle)
            {
                RectTransform box = Rect("Checkbox", rect); Place(box, 0.08f, 0.26f, 0.25f, 0.74f); Background(box, new Color(0.45f, 0.45f, 0.45f, 0.7f));
                RectTransform check = Rect("Checked", box); Place(check, 0.17f, 0.17f, 0.83f, 0.83f); indicator = Background(check, Orange);
            }
            // The game's selectable and hover components make the box reachable by menu navigation
            // and hover detection. Transition is None because LobbyValueControl paints its own
            // colours.
            MenuSelectableElement selection = rect.gameObject.AddComponent<MenuSelectableElement>();
            selection.transition = Selectable.Transition.None; var hover = rect.gameObject.AddComponent<MenuElementHover>(); var control = rect.gameObject.AddComponent<LobbyValueControl>();
            control.Configure(this, selection, hover, background, value, indicator, action);
            return control;
        }

        /// <summary>
        /// Runs only once Build has created _panel. If Build failed, the component is destroyed.
        /// </summary>
        private void Update() { if (_panel != null) Refresh(); }

        /// <summary>
        /// Converts a region of the parent page (x 53%–97%, y 8%–76%) into anchors relative to the
        /// lobby rect. For example, if both rects span xMin −960 and width 1920, the left anchor is
        /// (−960 + 1017.6 + 960) / 1920 = 0.53. A zero-size lobby rect uses the fractions directly.
        /// The returned height is 68% of the parent height, at least 100, which matches the 0.76 −
        /// 0.08 span.
        /// </summary>
        private float LayoutPanel()
        {
            RectTransform nativeRect = (RectTransform)_native.transform;
            RectTransform page = nativeRect.parent as RectTransform;
            Rect parent = page != null && page.rect.width > 0 && page.rect.height > 0 ? page.rect : nativeRect.rect;
            if (nativeRect.rect.width > 0 && nativeRect.rect.height > 0)
                Place(_panel, (parent.xMin + parent.width * 0.53f - nativeRect.rect.xMin) / nativeRect.rect.width,
                    (parent.yMin + parent.height * 0.08f - nativeRect.rect.yMin) / nativeRect.rect.height,
                    (parent.xMin + parent.width * 0.97f - nativeRect.rect.xMin) / nativeRect.rect.width,
                    (parent.yMin + parent.height * 0.76f - nativeRect.rect.yMin) / nativeRect.rect.height);
            else Place(_panel, 0.53f, 0.08f, 0.97f, 0.76f); return Mathf.Max(100f, parent.height * 0.68f);
        }

        /// <summary>
        /// Without a plugin instance, only the room name is restored and the controls keep their
        /// last values.
        /// </summary>
        private void Refresh()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) { RestoreRoomName(); return; }
            bool known = plugin.HasHostSettings; bool editable = plugin.IsHost && known;
            // Three states: settings not yet received, local host with edit rights, or a client
            // viewing the host's values.
            _role.text = !known ? "WAITING FOR HOST SETTINGS" : editable ? "HOST CONTROLS" : "HOST SETTINGS - VIEW ONLY";
            LobbySettings state = plugin.State;
            // Rich text is switched off so a server name is shown literally. The override is
            // undone whenever the settings become unknown.
            if (known && _native.roomNameText != null) { _native.roomNameText.richText = false; _native.roomNameText.text = state.ServerName; _roomNameOverridden = true; }
            else RestoreRoomName();
            // "-" is shown while unknown, and a checkbox lights only when the settings are known
            // and the value is on.
            _name.Set(known ? state.ServerName : "-", editable); _shared.Set(known ? state.SharedUpgrades ? "ON" : "OFF" : "-", editable, known && state.SharedUpgrades);
            _max.Set(known ? state.MaxPlayers.ToString(CultureInfo.InvariantCulture) : "-", editable); _late.Set(known ? state.LateJoining ? "ON" : "OFF" : "-", editable, known && state.LateJoining);
            // After an invalid max-players entry, the orange local message wins for six seconds.
            // Otherwise plugin.Status is shown in grey.
            bool local = Time.unscaledTime < _localMessageUntil; _status.text = local ? _localMessage : plugin.Status; _status.color = local ? Orange : new Color(0.57f, 0.57f, 0.57f);
            LinkNavigation(editable);
        }

        /// <summary>
        /// True only when this lobby page is the menu manager's current page and is interactable,
        /// and the local player is the host with settings received. Handlers and hover colouring
        /// both depend on it.
        /// </summary>
        internal bool CanInteract
        {
            get
            {
                return _page != null && MenuManager.instance != null && CurrentPage?.GetValue(MenuManager.instance) == (object)_page &&
                    PageInteractable != null && (bool)PageInteractable.GetValue(_page) && Plugin.Instance != null &&
                    Plugin.Instance.IsHost && Plugin.Instance.HasHostSettings;
            }
        }

        private void OpenName()
        {
            if (!CanInteract) return;
            // The popup opens prefilled with the current name. The callback reads State again on
            // submit, so other fields changed while the popup was open are kept. `this == null`
            // uses Unity's destroyed-object equality to ignore submissions after the panel is
            // gone. Name validation is left to TryApply.
            MenuManager.instance.PagePopUpTextInput("SERVER NAME", null, Orange, "RENAME LOBBY", null, Plugin.Instance.State.ServerName, "SAVE", null, false, 60, false,
                value =>
                {
                    if (this == null || Plugin.Instance == null) return;
                    LobbySettings current = Plugin.Instance.State;
                    Plugin.Instance.TryApply(value, current.SharedUpgrades, current.MaxPlayers, current.LateJoining);
                }, null);
            // The popup helper is configured after opening so it can act on the popup instance.
            LobbyTextInputPopup.Configure(MenuPagePopUpTextInput.instance);
        }

        private void OpenMax()
        {
            if (!CanInteract) return;
            MenuManager.instance.PagePopUpTextInput("MAX PLAYERS", null, Orange, "1 through 10", null, Plugin.Instance.State.MaxPlayers.ToString(CultureInfo.InvariantCulture), "SAVE", null, false, 60, false,
                value =>
                {
                    if (this == null || Plugin.Instance == null) return;
                    int max;
                    // Text such as "11", "+3" or "1.5" fails here. Nothing is applied, and the
                    // hint shows in the status line for six seconds.
                    if (!PlayerLimitInput.TryParse(value, out max))
                    {
                        _localMessage = "1 through 10"; _localMessageUntil = Time.unscaledTime + 6f; return;
                    }
                    LobbySettings current = Plugin.Instance.State;
                    Plugin.Instance.TryApply(current.ServerName, current.SharedUpgrades, max, current.LateJoining);
                }, null);
            LobbyTextInputPopup.Configure(MenuPagePopUpTextInput.instance);
        }

        /// <summary>
        /// Each toggle flips one field and resends the other three from the current state.
        /// </summary>
        private void ToggleShared()
        { if (!CanInteract) return; LobbySettings state = Plugin.Instance.State; Plugin.Instance.TryApply(state.ServerName, !state.SharedUpgrades, state.MaxPlayers, state.LateJoining); }
        private void ToggleLate()
        { if (!CanInteract) return; LobbySettings state = Plugin.Instance.State; Plugin.Instance.TryApply(state.ServerName, state.SharedUpgrades, state.MaxPlayers, !state.LateJoining); }

        /// <summary>
        /// When editable, the four rows are chained explicitly up and down, and the first row's up
        /// and the last row's down lead to the entry button (invite, else start). Left also leads
        /// there, and right stays on the row. The invite and start buttons' right moves to the
        /// first row. When not editable, the saved navigation is restored.
        /// </summary>
        private void LinkNavigation(bool editable)
        {
            if (_navigationLinked == editable) return;
            if (!editable) { RestoreNavigation(); return; }
            MenuSelectableElement invite = _native.inviteButton != null ? _native.inviteButton.GetComponent<MenuSelectableElement>() : null;
            MenuSelectableElement start = _native.startButton != null ? _native.startButton.GetComponent<MenuSelectableElement>() : null;
            MenuSelectableElement entry = invite != null ? invite : start;
            MenuSelectableElement[] rows = new[] { _name.Selection, _shared.Selection, _max.Selection, _late.Selection };
            for (int i = 0; i < rows.Length; i++)
            {
                Navigation nav = rows[i].navigation; nav.mode = Navigation.Mode.Explicit; nav.selectOnUp = i > 0 ? rows[i - 1] : entry;
                nav.selectOnDown = i < rows.Length - 1 ? rows[i + 1] : entry; nav.selectOnLeft = entry; nav.selectOnRight = rows[i]; rows[i].navigation = nav;
            }
            foreach (MenuSelectableElement sibling in new MenuSelectableElement[] { invite, start })
            {
                if (sibling == null) continue;
                // Only the first snapshot per button is kept, so a modified state is never saved
                // as the original.
                if (!_originalNavigation.ContainsKey(sibling)) _originalNavigation[sibling] = sibling.navigation;
                Navigation nav = sibling.navigation; nav.mode = Navigation.Mode.Explicit; nav.selectOnRight = rows[0]; sibling.navigation = nav;
            }
            _navigationLinked = true;
        }

        /// <summary>
        /// Skips buttons destroyed meanwhile, then clears the snapshot so the next link saves fresh
        /// originals.
        /// </summary>
        private void RestoreNavigation()
        {
            foreach (KeyValuePair<Selectable, Navigation> entry in _originalNavigation)
                if (entry.Key != null) entry.Key.navigation = entry.Value;
            _originalNavigation.Clear(); _navigationLinked = false;
        }

        private void RestoreRoomName()
        {
            // Acts only after an override, so the native name is never replaced by the empty
            // initial value.
            if (!_roomNameOverridden || _native == null || _native.roomNameText == null) return;
            _native.roomNameText.text = _originalRoomName; _native.roomNameText.richText = _originalRoomNameRichText; _roomNameOverridden = false;
        }

        /// <summary>
        /// Undoes both changes to the native lobby page when the panel goes away.
        /// </summary>
        private void OnDestroy() { RestoreNavigation(); RestoreRoomName(); }

        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform)); gameObject.transform.SetParent(parent, false); return (RectTransform)gameObject.transform;
        }
        private static void Place(RectTransform rect, float left, float bottom, float right, float top)
        {
            // Zero offsets make the rect fill its anchor box exactly, and scale and rotation are
            // reset in case the parent's defaults differ.
            rect.anchorMin = new Vector2(left, bottom); rect.anchorMax = new Vector2(right, top); rect.offsetMin = rect.offsetMax = Vector2.zero; rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity;
        }
        private static Image Background(RectTransform rect, Color color)
        {
            // raycastTarget is off so the backgrounds never block pointer hits on other elements.
            Image image = rect.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false; return image;
        }
        /// <summary>
        /// Copies the source's font settings and turns rich text off, so user-supplied names cannot
        /// inject tags.
        /// </summary>
        private static TextMeshProUGUI Text(string name, Transform parent, TextMeshProUGUI source, string value, float size)
        {
            TextMeshProUGUI text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial; text.fontStyle = source.fontStyle;
            text.characterSpacing = source.characterSpacing; text.wordSpacing = source.wordSpacing; text.fontSize = size;
            text.color = new Color(0.78f, 0.78f, 0.78f); text.alignment = TextAlignmentOptions.Left; text.richText = false; text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Overflow; text.text = value; return text;
        }
    }

    // Input, hover and display state for one selectable row; ignores clicks in the frame it was created.
    internal sealed class LobbyValueControl : MonoBehaviour
    {
        /// <summary>
        /// Reflection lookup of the hover component's non-public state. If it is missing, the row
        /// never counts as hovered.
        /// </summary>
        private static readonly PropertyInfo Hovered = AccessTools.Property(typeof(MenuElementHover), "isHovering");
        private LobbyPanel _owner;
        private MenuElementHover _hover;
        private Image _background, _checked;
        private TextMeshProUGUI _text;
        private Action _action;
        private bool _enabled;
        /// <summary>
        /// Frame in which Configure ran. Clicks are accepted only on later frames.
        /// </summary>
        private int _bornFrame;
        internal MenuSelectableElement Selection { get; private set; } internal RectTransform Rect { get { return (RectTransform)gameObject.transform; } }

        internal void Configure(LobbyPanel owner, MenuSelectableElement selection, MenuElementHover hover, Image background, TextMeshProUGUI text, Image indicator, Action action)
        { _owner = owner; Selection = selection; _hover = hover; _background = background; _text = text; _checked = indicator; _action = action; _bornFrame = Time.frameCount; }
        /// <summary>
        /// editable drives the selectable's interactable flag. enabled lights the checkbox and
        /// colours the text orange when not hovered.
        /// </summary>
        internal void Set(string value, bool editable, bool enabled = false)
        { _text.text = value; Selection.interactable = editable; _enabled = enabled; if (_checked != null) _checked.enabled = enabled; }

        private void LateUpdate()
        {
            if (_owner == null) return;
            // Hover counts only while the panel accepts input and the row is interactable, so
            // viewers never see hover colours or trigger actions.
            bool hovered = _owner.CanInteract && Selection.interactable && Hovered != null && (bool)Hovered.GetValue(_hover);
            _background.color = hovered ? new Color(0.28f, 0.2f, 0.1f, 0.9f) : new Color(0.12f, 0.12f, 0.12f, 0.7f);
            _text.color = hovered ? Color.white : _enabled ? LobbyPanel.Orange : new Color(0.78f, 0.78f, 0.78f);
            if (hovered && Time.frameCount > _bornFrame && SemiFunc.InputUIClick())
            { MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, -1f, -1f, false, true); _action(); }
        }
    }

    // Lays out the text input popup's prompt above its field and suppresses the field's hover effect after a click.
    internal sealed class LobbyTextInputPopup : MonoBehaviour
    {
        private static readonly PropertyInfo Hovered = AccessTools.Property(typeof(MenuElementHover), "isHovering");
        private static readonly PropertyInfo PageInteractable = AccessTools.Property(typeof(MenuPage), "isInteractable");
        private MenuElementHover _hover; private MenuPage _page; private MenuPagePopUpTextInput _popup; private bool _originalHoverEffect, _suppressed;
        private int _bornFrame;

        /// <summary>
        /// Adds the helper once per popup object. While it stays attached, later openings return
        /// early, so the prompt layout runs only on the first opening.
        /// </summary>
        internal static void Configure(MenuPagePopUpTextInput popup)
        {
            if (popup == null || popup.menuTextInput == null ||
                popup.GetComponent<LobbyTextInputPopup>() != null) return;
            LobbyTextInputPopup state = popup.gameObject.AddComponent<LobbyTextInputPopup>();
            state._popup = popup; state._page = popup.GetComponent<MenuPage>();
            state._hover = popup.menuTextInput.GetComponent<MenuElementHover>();
            state._originalHoverEffect = state._hover != null && state._hover.hasHoverEffect;
            state._bornFrame = Time.frameCount;
            state.LayoutPrompt();
        }

        /// <summary>
        /// Turns the prompt into a single auto-sized line (65%–100% of its size) and centres it
        /// above the input field. It uses the field's width, a height of max(1.25 × font size,
        /// field height), and a gap of max(4, 0.35 × field height). For example, with a field 40
        /// high and font 30, the height is 40 and the gap 14, so the centre sits 34 above the
        /// field's top.
        /// </summary>
        private void LayoutPrompt()
        {
            if (_popup == null || _popup.bodyTextMesh == null || _popup.menuTextInput == null) return;
            TextMeshProUGUI prompt = _popup.bodyTextMesh;
            prompt.richText = false; prompt.textWrappingMode = TextWrappingModes.NoWrap; prompt.enableAutoSizing = true;
            prompt.fontSizeMax = prompt.fontSize; prompt.fontSizeMin = prompt.fontSize * 0.65f;
            prompt.overflowMode = TextOverflowModes.Truncate; prompt.alignment = TextAlignmentOptions.Center;
            RectTransform promptRect = prompt.rectTransform;
            RectTransform parent = promptRect.parent as RectTransform;
            RectTransform inputRect = _popup.menuTextInput.transform as RectTransform;
            if (parent == null || inputRect == null) return;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, converted here
            // into the prompt parent's space.
            Vector3[] corners = new Vector3[4]; inputRect.GetWorldCorners(corners);
            Vector3 topLeft = parent.InverseTransformPoint(corners[1]);
            Vector3 topRight = parent.InverseTransformPoint(corners[2]);
            Vector3 bottomLeft = parent.InverseTransformPoint(corners[0]);
            float width = Mathf.Abs(topRight.x - topLeft.x);
            float panelSpace = Mathf.Abs(topLeft.y - bottomLeft.y);
            if (width <= 0f || panelSpace <= 0f) return;
            float clearance = Mathf.Max(prompt.fontSize * 1.25f, panelSpace);
            float gap = Mathf.Max(4f, panelSpace * 0.35f);
            promptRect.anchorMin = promptRect.anchorMax = new Vector2(0.5f, 0.5f); promptRect.pivot = new Vector2(0.5f, 0.5f);
            // With centred anchors, the position is relative to the parent rect's centre, which is
            // subtracted to handle non-centred parent pivots.
            promptRect.anchoredPosition = new Vector2((topLeft.x + topRight.x) * 0.5f - parent.rect.center.x,
                topLeft.y + gap + clearance * 0.5f - parent.rect.center.y);
            promptRect.sizeDelta = new Vector2(width, clearance);
            // Keep every animator that moves the prompt on its new position.
            foreach (SemiUI semi in prompt.GetComponentsInParent<SemiUI>(true))
                if (semi.transform == promptRect || (!semi.animateTheEntireObject && semi.textRectTransform == promptRect))
                    semi.showPosition = promptRect.localPosition;
        }

        /// <summary>
        /// After a click on the hovered field while the page is interactable, the hover effect is
        /// turned off until the pointer leaves, then restored to its value at Configure.
        /// </summary>
        private void LateUpdate()
        {
            if (_hover == null || _page == null) return;
            bool hovered = Hovered != null && (bool)Hovered.GetValue(_hover);
            if (_suppressed)
            {
                if (!hovered) RestoreHover();
                return;
            }
            if (hovered && Time.frameCount > _bornFrame && PageInteractable != null && (bool)PageInteractable.GetValue(_page) && SemiFunc.InputUIClick())
            { _hover.hasHoverEffect = false; _suppressed = true; }
        }

        private void RestoreHover()
        {
            // Always clears _suppressed, even when the hover component is gone.
            if (_hover != null) _hover.hasHoverEffect = _originalHoverEffect; _suppressed = false;
        }

        /// <summary>
        /// Disabling or destroying the popup also restores the hover effect, so it is not left
        /// switched off.
        /// </summary>
        private void OnDisable() { RestoreHover(); }
        private void OnDestroy() { RestoreHover(); }
    }

    internal static class PlayerLimitInput
    {
        /// <summary>
        /// Accepts a whole number from 1 through 10, surrounding spaces allowed.
        /// </summary>
        internal static bool TryParse(string value, out int max)
        {
            // NumberStyles.None rejects signs, decimal points, thousands separators and inner
            // spaces. Trimming allows outer spaces, so " 7 " passes while "+7", "0" and
            // out-of-range digits fail. Null is treated as empty.
            return int.TryParse((value ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out max) && max >= 1 && max <= 10;
        }
    }

    /// <summary>
    /// Immutable settings that can only be built through TryCreate, so every instance holds a
    /// validated name and limit.
    /// </summary>
    internal sealed class LobbySettings
    {
        /// <summary>
        /// Marker and protocol number lead the payload and must match exactly on receipt.
        /// </summary>
        internal const string WireMarker = "EvreVan.MultiplayerPlus"; internal const int Protocol = 1;
        internal string ServerName { get; } internal bool SharedUpgrades { get; } internal int MaxPlayers { get; } internal bool LateJoining { get; }
        private LobbySettings(string name, bool shared, int max, bool late) { ServerName = name; SharedUpgrades = shared; MaxPlayers = max; LateJoining = late; }
        /// <summary>
        /// Stores the trimmed name, whose length is counted in UTF-16 units after trimming. Angle
        /// brackets and control characters are rejected, and error is empty on success.
        /// </summary>
        internal static bool TryCreate(string name, bool shared, int max, bool late, out LobbySettings settings, out string error)
        {
            settings = null; string value = (name ?? "").Trim();
            if (value.Length == 0 || value.Length > 60) { error = "Server name must contain 1–60 characters."; return false; }
            foreach (char c in value) if (char.IsControl(c) || c == '<' || c == '>') { error = "Server name cannot contain control characters or < >."; return false; }
            if (max < 1 || max > 10) { error = "Max players must be between 1 and 10."; return false; }
            settings = new LobbySettings(value, shared, max, late); error = "";
            return true;
        }
        internal static LobbySettings Defaults(string name = "R.E.P.O.")
        {
            LobbySettings settings; string error;
            // An invalid supplied name, such as an empty one or one containing '<', falls back to
            // "R.E.P.O." with the same defaults.
            if (!TryCreate(name, true, 10, true, out settings, out error)) TryCreate("R.E.P.O.", true, 10, true, out settings, out error);
            return settings;
        }
        /// <summary>
        /// The element order here must match the indices read by TryFromPayload.
        /// </summary>
        internal object[] ToPayload() { return new object[] { WireMarker, Protocol, ServerName, SharedUpgrades, MaxPlayers, LateJoining }; }
        internal static bool TryFromPayload(object value, out LobbySettings settings)
        {
            settings = null; object[] parts = value as object[];
            // Every element's type is checked before casting, so a malformed payload returns false
            // instead of throwing. A limit sent as another numeric type fails `is int`.
            if (parts == null || parts.Length != 6 || !(parts[0] is string) || (string)parts[0] != WireMarker || !(parts[1] is int) || (int)parts[1] != Protocol ||
                !(parts[2] is string) || !(parts[3] is bool) || !(parts[4] is int) || !(parts[5] is bool)) return false;
            string error;
            // Received values pass the same validation as local edits, so a 61-character name is
            // refused.
            return TryCreate((string)parts[2], (bool)parts[3], (int)parts[4], (bool)parts[5], out settings, out error);
        }
    }
}
