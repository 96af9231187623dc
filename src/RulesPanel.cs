using System;
using System.Text;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Stoker;

/// <summary>The stoker's rules window. The player opens it on a hovered stoker with the configured key.</summary>
/// <remarks>
/// It is an immediate-mode window. Typed amounts stay in the panel model and are written only by Save.
/// Every write goes through <see cref="StationAutomation.SetRules"/>, which may send the change to the
/// station's owner instead of writing it directly. Esc closes the window and Enter saves.
/// </remarks>
internal static class RulesPanel
{
    /// <summary>
    /// GUI.Window keeps the window's state across frames by this id, so it must not match any other
    /// window's id.
    /// </summary>
    const int WindowId = 0x5170CE;
    /// <summary>
    /// In world units. Update closes the panel once the player is farther than this from the
    /// station.
    /// </summary>
    const float MaxDistance = 12f;

    static bool _open;
    /// <summary>
    /// Starts well in the past, so Blocking is false on the first frames: at frame 0, -10 + 1 = -9.
    /// </summary>
    static int _closedFrame = -10;
    static Station _station;
    static PanelState _state;

    /// <summary>
    /// The rules text as of the last Reload. Write passes it to SetRules as the base of the edit,
    /// and Watch compares the stored text against it.
    /// </summary>
    static string _openedText = "";
    // What was sent to the owner and is waiting for them to act on it.
    static string _pending;
    /// <summary>
    /// Time.time when the change was sent. Watch reports it as not taken after 5 seconds.
    /// </summary>
    static float _pendingSince;
    /// <summary>
    /// Cached. CheckAccess refreshes it at most once a second unless forced.
    /// </summary>
    static bool _canWrite;
    static float _accessChecked;
    static string _status = "";

    /// <summary>
    /// Applied on the next Repaint event of the window, then cleared.
    /// </summary>
    static string _focusRequest;
    // The name of the focused control, or empty.
    public static string FocusedField { get; private set; } = "";

    static Rect _rect;
    /// <summary>
    /// Never reset, so the window is centred only the first time. Later opens keep the position the
    /// player last dragged it to.
    /// </summary>
    static bool _placed;
    static Vector2 _scroll;
    /// <summary>
    /// Holds a single action. A second Defer in the same pass replaces the first one.
    /// </summary>
    static Action _deferred;

    /// <summary>True while the pending-change watcher should not run.</summary>
    internal static bool HoldWatch;

    public static bool Available => Plugin.Panel != null && Plugin.Panel.Applied && Plugin.Active;
    public static bool IsOpen => _open;
    /// <summary>
    /// True while a rules panel is open OR was closed within the last frame.
    /// </summary>
    public static bool Blocking => _open || Time.frameCount <= _closedFrame + 1;
    public static string Status => _status;
    public static bool CanWrite => _canWrite;
    public static PanelState State => _state;
    public static string OpenedText => _openedText;
    public static Station Current => _open ? _station : null;

    /// <summary>Opens the panel on <paramref name="station"/>. A station the automation does not
    /// apply to is refused.</summary>
    public static bool Open(Station station)
    {
        if (!Available || station == null || station.Zdo == null || Player.m_localPlayer == null)
        {
            return false;
        }

        if (StationAutomation.Allowed(station) != AutoResult.Ok)
        {
            return false;
        }

        _station = station;
        // Clears a change still pending from an earlier station, so Watch cannot report it against
        // this one.
        _pending = null;
        _focusRequest = null;
        HoldWatch = false;

        // Must come before the status line, because Reload sets _canWrite, which picks the
        // message.
        Reload();
        _status = _canWrite ? "" : "You have no access to this station's ward, so you can read these rules but not change them.";
        _open = true;
        Log.Debug("Rules panel opened for " + station.Name + ".");
        return true;
    }

    /// <summary>Closes the panel.</summary>
    public static void Close()
    {
        if (!_open)
        {
            return;
        }

        _open = false;
        // Recorded for Blocking.
        _closedFrame = Time.frameCount;
        _station = null;
        _state = null;
        _pending = null;
        // No control keeps keyboard focus, so typed keys stop going to a field that is no longer
        // drawn.
        GUIUtility.keyboardControl = 0;
        Log.Debug("Rules panel closed.");
    }

    /// <summary>Plugin OnDestroy: closes the panel and releases the theme.</summary>
    public static void Shutdown()
    {
        Close();
        PanelTheme.Destroy();
    }

    /// <summary>
    /// Re-reads the station's rules from its ZDO and rebuilds the panel model from them. Used when
    /// the panel opens and after anything that may have changed the rules underneath it.
    /// </summary>
    static void Reload()
    {
        _openedText = StationAutomation.GetRulesText(_station);
        // Parsed with no problem list, so malformed parts of the stored text are skipped without
        // complaint.
        var rules = RuleText.ParseStation(_openedText, null);
        _state = PanelModel.Build(
            _station.InputKinds(),
            _station.FuelKind,
            _station.Makes(),
            StationAutomation.World(),
            rules);
        // Forced, so a reopened panel never shows access from an older check.
        CheckAccess(now: true);
    }

    static void CheckAccess(bool now)
    {
        // Unforced checks are throttled: after a check at t=3.2, the next one runs at t=4.2 or
        // later.
        if (!now && Time.time - _accessChecked < 1f)
        {
            return;
        }
        _accessChecked = Time.time;
        // Checked at the station's own position, with no radius and without flashing the ward.
        _canWrite = _station != null && PrivateArea.CheckAccess(_station.Position, 0f, false, false);
    }

    // --- Lifecycle ------------------------------------------------------------------------------

    public static void Update()
    {
        if (!Available)
        {
            return;
        }

        try
        {
            var player = Player.m_localPlayer;

            if (_open)
            {
                // Closes when the player or station is gone, the player is beyond MaxDistance, or
                // the automation no longer applies.
                if (player == null || ZNet.instance == null || _station == null
                    || _station.Piece == null || _station.Zdo == null
                    || Vector3.Distance(player.transform.position, _station.Position) > MaxDistance
                    || StationAutomation.Allowed(_station) != AutoResult.Ok)
                {
                    Close();
                    return;
                }

                // Esc closes.
                if (PanelInput.KeyDown(KeyCode.Escape))
                {
                    Close();
                    return;
                }

                CheckAccess(now: false);
                if (!HoldWatch)
                {
                    Watch();
                }
                return;
            }

            var key = Plugin.Cfg.RulesKey.Value;
            // The key is ignored while the player cannot take input or the game's own UI is up.
            if (key == KeyCode.None || player == null || !player.TakeInput() || GameUiBusy())
            {
                return;
            }
            if (!ZInput.GetKeyDown(key, false))
            {
                return;
            }

            var hovered = player.GetHoverObject();
            var station = hovered != null ? Station.Of(hovered.transform) : null;
            // Hovering anything that is not a station does nothing. A refused Open is not
            // reported.
            if (station != null)
            {
                Open(station);
            }
        }
        catch (Exception e)
        {
            // The panel is left as it is, and the next frame runs Update again.
            Log.Warning("Rules panel update failed: " + e.Message);
        }
    }

    /// <summary>Whether the game has its own panel or text entry up, so the panel's key does not
    /// fire while the user is in a menu.</summary>
    static bool GameUiBusy()
    {
        if (Console.IsVisible() || TextInput.IsVisible())
        {
            return true;
        }
        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return true;
        }
        return Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible()
            || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible();
    }

    /// <summary>
    /// Finds out whether a save we sent was taken, and whether something else rewrote the rules
    /// while the panel was open.
    /// </summary>
    static void Watch()
    {
        // A change that was sent but has not landed gets five seconds. After that it is reported
        // as not taken. The request is never retried.
        var text = StationAutomation.GetRulesText(_station);
        // Unchanged text means only the timeout can apply.
        if (text == _openedText)
        {
            // A change sent at t=10 is reported as not taken at the first Update after t=15.
            if (_pending != null && !HoldWatch && Time.time - _pendingSince > 5f)
            {
                _pending = null;
                _status = "The station's owner did not take the change. Nothing was saved.";
            }
            return;
        }

        // Our change has landed. It becomes the new base.
        if (_pending != null && text == _pending)
        {
            _pending = null;
            Reload();
            _status = "Saved.";
            return;
        }

        _pending = null;
        // Reload rebuilds the panel model, so amounts typed but not saved are lost.
        Reload();
        _status = "These rules were changed by someone else while the panel was open. Reloaded; nothing of yours was saved.";
    }

    // --- The buttons ---------------------------------------------------------------------------

    /// <summary>
    /// Writes the edited rules back to the station.
    /// </summary>
    public static string Save()
    {
        if (!_open)
        {
            return "Closed";
        }
        // Access is checked before the model is turned into text, so a reader without access never
        // sees format errors.
        if (!_canWrite)
        {
            _status = "You have no access to this station's ward. Nothing was saved.";
            return AutoResult.NoAccess.ToString();
        }

        if (!PanelModel.ToText(_state, out var text, out var error))
        {
            _status = error;
            return AutoResult.Invalid.ToString();
        }

        // The done message appears only when the write happens directly. A change sent to the
        // owner is confirmed later by Watch.
        return Write(text, "Saved.");
    }

    /// <summary>Puts the station back on the world's rules. An empty string means "no rules" and
    /// follows the world.</summary>
    public static string UseWorldRules()
    {
        if (!_open)
        {
            return "Closed";
        }
        if (!_canWrite)
        {
            _status = "You have no access to this station's ward. Nothing was changed.";
            return AutoResult.NoAccess.ToString();
        }

        // Empty text clears the station's own rules.
        return Write("", "This station follows the world rules again.");
    }

    static string Write(string text, string doneMessage)
    {
        // _openedText is the base the edit was made on. A Stale result means the stored text no
        // longer matches it.
        var result = StationAutomation.SetRules(Player.m_localPlayer, _station, _openedText, text, true, out var detail);
        switch (result)
        {
            case AutoResult.Ok:
                // Makes the written text the new _openedText, so Watch does not take our own write
                // for someone else's change.
                Reload();
                _status = doneMessage;
                break;
            case AutoResult.Sent:
                // The model is kept as typed. Watch clears the pending change once the stored text
                // equals it or the 5 seconds run out.
                _pending = text;
                _pendingSince = Time.time;
                _status = "Sent to the station's owner.";
                break;
            case AutoResult.Stale:
                // Reload rebuilds the model, so the player's edits are dropped.
                Reload();
                _status = "These rules were changed by someone else while the panel was open. Reloaded; nothing was saved.";
                break;
            case AutoResult.Invalid:
                // The model is kept, so the player can correct the amounts and save again.
                _status = "Not saved: " + detail + ".";
                break;
            case AutoResult.NoAccess:
                // Lasts only until the next access check recomputes it, within about a second.
                _canWrite = false;
                _status = "You have no access to this station's ward. Nothing was saved.";
                break;
            default:
                _status = "Not saved (" + result + ").";
                break;
        }
        return result.ToString();
    }

    /// <summary>
    /// Switches this stoker's Auto feed mark.
    /// </summary>
    public static string ToggleAuto()
    {
        if (!_open)
        {
            return "Closed";
        }

        // Flips the current mark as read from the station, not from what the panel last showed.
        var on = !StationAutomation.IsAuto(_station);
        var r = StationAutomation.SetAuto(Player.m_localPlayer, _station, on, false);
        if (r == AutoResult.Ok || r == AutoResult.Sent)
        {
            _status = on ? "Auto feed: on" : "Auto feed: off";
        }
        else if (r == AutoResult.NoAccess)
        {
            _status = "You have no access to this station's ward.";
        }
        else
        {
            _status = "Auto feed not changed (" + r + ").";
        }
        return r.ToString();
    }

    /// <summary>
    /// Takes the control name used by Field, such as "keep:" followed by the item kind.
    /// </summary>
    public static void FocusField(string name) => _focusRequest = name;

    // --- Drawing -------------------------------------------------------------------------------

    public static void OnGui()
    {
        if (!_open || _state == null)
        {
            return;
        }
        try
        {
            Draw();
        }
        catch (Exception e)
        {
            Log.Warning("Rules panel drawing failed; closing it. " + e.Message);
            // Closing stops the same failure from repeating on every OnGUI call.
            Close();
        }
    }

    static void Draw()
    {
        PanelTheme.Ensure();

        // Scales from a 1080-pixel-high layout: at 1440 high s is 1.333, and the result is clamped
        // to 0.5..4.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.5f, 4f);
        var saved = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        // In IMGUI a lower depth draws on top, so the panel covers other IMGUI windows.
        GUI.depth = -900;

        try
        {
            // In unscaled coordinates.
            float uw = Screen.width / s;
            // At 2560x1440 with s = 1.333 this gives a 1920x1080 layout.
            float uh = Screen.height / s;
            const float maxWidth = 620f;
            float width = Mathf.Min(maxWidth, uw - 40f);
            // The height follows the number of rows and never exceeds the screen.
            float rows = _state.Takes.Count + _state.Makes.Count;
            // With 3 takes and 2 makes: 250 + 5 * 34 + 34 = 454, capped at the layout height less
            // 40.
            float height = Mathf.Min(uh - 40f, 250f + rows * 34f + (_state.Makes.Count > 0 ? 34f : 0f));

            if (!_placed)
            {
                _rect = new Rect((uw - width) / 2f, (uh - height) / 2f, width, height);
                _placed = true;
            }
            _rect.width = width;
            _rect.height = height;
            // Keeps the window on screen after a resolution change. Max(0, ...) avoids an inverted
            // range when the window is larger than the screen.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, uw - width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, uh - height));

            _rect = GUI.Window(WindowId, _rect, DrawContents, GUIContent.none, PanelTheme.Window);
        }
        finally
        {
            // Restored in finally, so other IMGUI drawing is never left scaled, even after an
            // exception.
            GUI.matrix = saved;
        }

        if (_deferred != null)
        {
            var action = _deferred;
            // Cleared before the call, so an action that defers another one does not have it
            // wiped.
            _deferred = null;
            action();
        }
    }

    /// <summary>Queues a state change until the window's pass has finished. Rebuilding the model
    /// in the middle of the pass would change the rows while they are being laid out.</summary>
    static void Defer(Action action) => _deferred = action;

    static void DrawContents(int id)
    {
        if (!_open || _station == null || _state == null)
        {
            return;
        }

        var ev = Event.current;
        // Used at once, so no text field also reacts to the key in this pass.
        if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
        {
            ev.Use();
            Defer(Close);
            return;
        }
        // Enter saves.
        if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
        {
            ev.Use();
            // Runs even when the player cannot write. Save then reports the missing access in the
            // status line.
            Defer(() => Save());
            return;
        }

        GUILayout.BeginHorizontal(GUILayout.Height(64f));
        GUILayout.Space(18f);
        GUILayout.BeginVertical();
        GUILayout.Space(8f);
        GUILayout.Label("Stoker", PanelTheme.Title, GUILayout.Height(28f));
        GUILayout.Label(Localization.instance.Localize(PieceName()) + ", feeding from " + StationAutomation.SourceText(_station),
            PanelTheme.Tagline, GUILayout.Height(20f));
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical();
        GUILayout.Space(18f);
        if (GUILayout.Button("Close  (Esc)", PanelTheme.Button, GUILayout.Width(110f), GUILayout.Height(26f)))
        {
            Defer(Close);
        }
        GUILayout.EndVertical();

        GUILayout.Space(16f);
        GUILayout.EndHorizontal();

        Rule();
        GUILayout.Space(8f);

        GUILayout.BeginHorizontal();
        GUILayout.Space(18f);
        var auto = StationAutomation.IsAuto(_station);
        // Greys out both buttons for players without access. Re-enabled below so later controls
        // are not disabled.
        GUI.enabled = _canWrite;
        if (GUILayout.Button(auto ? "Auto feed: on" : "Auto feed: off",
                auto ? PanelTheme.PillOn : PanelTheme.Pill, GUILayout.Width(130f), GUILayout.Height(26f)))
        {
            Defer(() => ToggleAuto());
        }
        GUILayout.Space(10f);
        if (GUILayout.Button("Use world rules", PanelTheme.Button, GUILayout.Width(140f), GUILayout.Height(26f)))
        {
            Defer(() => UseWorldRules());
        }
        GUI.enabled = true;

        GUILayout.Space(10f);
        var why = StationAutomation.WhyIdle(_station);
        // The world-wide switch goes first, then the reason the station is idle, then whether it
        // has its own rules.
        GUILayout.Label(Plugin.Cfg.StationRules.Value
            ? (why != null ? "Waiting: " + why + "."
                           : _openedText.Length == 0 ? "Follows the world rules." : "Has its own rules.")
            : "Station rules are off in this world; these are kept and not used.",
            PanelTheme.Note, GUILayout.Height(26f));
        GUILayout.Space(16f);
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);

        _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));

        Header("TAKES", "May take by itself", "Keep in chests");
        foreach (var row in _state.Takes)
        {
            DrawTake(row);
        }

        if (_state.Makes.Count > 0)
        {
            GUILayout.Space(6f);
            Header("MAKES", "", "Stop at");
            foreach (var row in _state.Makes)
            {
                DrawMake(row);
            }
        }

        GUILayout.EndScrollView();

        Rule();

        GUILayout.BeginHorizontal(GUILayout.Height(40f));
        GUILayout.Space(18f);
        // Only messages beginning with "Not saved" use the error style.
        GUILayout.Label(_status, _status.StartsWith("Not saved", StringComparison.Ordinal)
            ? PanelTheme.ErrorText : PanelTheme.Status, GUILayout.Height(40f));
        GUILayout.FlexibleSpace();
        GUI.enabled = _canWrite;
        if (GUILayout.Button("Save  (Enter)", PanelTheme.ButtonAccent, GUILayout.Width(120f), GUILayout.Height(26f)))
        {
            Defer(() => Save());
        }
        GUI.enabled = true;
        GUILayout.Space(16f);
        GUILayout.EndHorizontal();

        // The focus is applied after the layout pass has allocated the field's rect.
        if (_focusRequest != null && ev.type == EventType.Repaint)
        {
            GUI.FocusControl(_focusRequest);
            _focusRequest = null;
        }
        // The focused name is read on every event, so FocusedField follows clicks and tabbing.
        FocusedField = GUI.GetNameOfFocusedControl() ?? "";

        // The window can be dragged only by the title strip, so the fields stay clickable.
        GUI.DragWindow(new Rect(0f, 0f, Mathf.Max(0f, _rect.width - 140f), 64f));
    }

    /// <summary>The piece's display name, or the station's own name if there is no piece.</summary>
    static string PieceName()
    {
        // The Piece may be on the object itself or on one of its parents.
        var piece = _station.Piece != null
            ? _station.Piece.GetComponent<Piece>() ?? _station.Piece.GetComponentInParent<Piece>()
            : null;
        // m_name is a localization token. The caller localizes it.
        return piece != null ? piece.m_name : _station.Name;
    }

    /// <summary>The game's localized item name for a prefab. Falls back to the prefab name when the
    /// object is not known or has no item component.</summary>
    static string ItemName(string prefab)
    {
        // ObjectDB.instance is null until the game has loaded its objects. The prefab name is
        // shown then.
        var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var item = go != null ? go.GetComponent<ItemDrop>() : null;
        return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
    }

    /// <summary>
    /// A section heading with three column titles.
    /// </summary>
    static void Header(string group, string middle, string right)
    {
        GUILayout.BeginHorizontal(GUILayout.Height(22f));
        GUILayout.Space(18f);
        GUILayout.Label(group, PanelTheme.Group, GUILayout.Width(200f));
        GUILayout.Label(middle, PanelTheme.Group, GUILayout.Width(170f));
        GUILayout.Label(right, PanelTheme.Group);
        GUILayout.EndHorizontal();
    }

    static void DrawTake(TakeRow row)
    {
        GUILayout.BeginHorizontal(GUILayout.Height(32f));
        GUILayout.Space(18f);

        GUILayout.Label(ItemName(row.Kind) + (row.IsFuel ? "  (fuel)" : ""), PanelTheme.Key, GUILayout.Width(200f), GUILayout.Height(30f));

        GUI.enabled = _canWrite;
        var onStyle = row.Mode == TakeMode.World ? PanelTheme.Pill : PanelTheme.PillOn;
        // Changes only the panel model. Nothing reaches the station until Save.
        if (GUILayout.Button(PanelModel.ModeText(row), onStyle, GUILayout.Width(150f), GUILayout.Height(24f)))
        {
            row.Mode = PanelModel.Next(row);
        }

        GUILayout.Space(20f);

        // The name is unique per row and is the name FocusField and FocusedField use.
        row.Keep = Field("keep:" + row.Kind, row.Keep, PanelModel.KeepHint(row));

        GUI.enabled = true;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    static void DrawMake(MakeRow row)
    {
        GUILayout.BeginHorizontal(GUILayout.Height(32f));
        GUILayout.Space(18f);
        GUILayout.Label(ItemName(row.Kind), PanelTheme.Key, GUILayout.Width(200f), GUILayout.Height(30f));
        // Matches the 150-wide mode button plus the 20 of space in take rows, so Stop at lines up
        // with Keep in chests.
        GUILayout.Space(170f);

        GUI.enabled = _canWrite;
        row.Stop = Field("stop:" + row.Kind, row.Stop, PanelModel.StopHint(row));
        GUI.enabled = true;

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// A digits-only entry box with its own placeholder. It returns only the digits of what was typed,
    /// and the panel model reads them back on Save.
    /// </summary>
    static string Field(string name, string value, string hint)
    {
        GUI.SetNextControlName(name);
        // At most 6 characters, enough for RuleText.MaxAmount (100000).
        var next = GUILayout.TextField(value ?? "", 6, PanelTheme.Field, GUILayout.Width(150f), GUILayout.Height(26f));

        var focused = GUI.GetNameOfFocusedControl() == name;
        // The hint is drawn only on Repaint, when GetLastRect gives the field's real rect, and
        // never over a focused field's cursor.
        if (next.Length == 0 && !focused && Event.current.type == EventType.Repaint)
        {
            var box = GUILayoutUtility.GetLastRect();
            GUI.Label(new Rect(box.x + 10f, box.y, box.width - 14f, box.height), hint, PanelTheme.MutedText);
        }

        // Everything that is not a digit is removed before the text is returned.
        var digits = new StringBuilder();
        foreach (var ch in next)
        {
            if (ch >= '0' && ch <= '9')
            {
                // Typing "1a2" stores "12", and the next frame shows the field with only the
                // digits.
                digits.Append(ch);
            }
        }
        return digits.ToString();
    }

    static void Rule()
    {
        // The 1-pixel rect is reserved on every event, so layout and repaint agree. It is drawn
        // only on Repaint.
        var r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
        if (Event.current.type == EventType.Repaint)
        {
            GUI.DrawTexture(r, PanelTheme.LineTexture);
        }
    }
}
