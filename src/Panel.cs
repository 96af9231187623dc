/*
 * Holds the rules panel's data and look. Names gathers the short names that ModInfo turns into RPC
 * names, Harmony ids and ZDO keys. PanelModel is pure: Build lays one station's own rules over the
 * world's into the TakeRow and MakeRow lists of a PanelState. Next and the text methods drive what
 * each row shows. ToRules and ToText turn the edited rows back into StationRules, refusing the
 * whole set on the first bad amount. PanelTheme builds its GUIStyles and 1x1 textures on the first
 * Ensure and frees the textures in Destroy, after which the next Ensure builds them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Stoker
{
    /// <summary>
    /// Short names only; All produces the prefixed forms through ModInfo, while the two zone
    /// storage constants below are already full strings.
    /// </summary>
    internal static class Names
    {
        public const string SetAutoRpc = "SetAuto";
        public const string SetRulesRpc = "SetRules";
        /// <summary>
        /// Plugin.Start passes this text and the next two as string literals, not through these
        /// constants.
        /// </summary>
        public const string NetworkGroup = "auto feed";
        public const string StationsGroup = "auto feed for smelters and kilns";
        public const string FiresGroup = "auto feed for fires and the oven";
        public const string PanelGroup = "the rules panel";

        public const string AutoKey = "Auto";
        public const string RulesKey = "Rules";

        /// <summary>
        /// The ZDO key Zone Storage reads its per station switch from.
        /// </summary>
        public const string ZoneStorageAutoKey = "com.garletor.peldebex.zonestorage.Auto";
        /// <summary>
        /// Zone Storage's plugin GUID.
        /// </summary>
        public const string ZoneStorageGuid = "com.garletor.peldebex.zonestorage";

        /// <summary>
        /// Yields eight names, each run through the ModInfo method of its kind: two RPC names, four
        /// Harmony ids and two ZDO keys, in declaration order.
        /// </summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(SetAutoRpc);
            yield return mod.RpcName(SetRulesRpc);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(StationsGroup);
            yield return mod.HarmonyId(FiresGroup);
            yield return mod.HarmonyId(PanelGroup);
            yield return mod.ZdoKey(AutoKey);
            yield return mod.ZdoKey(RulesKey);
        }
    }

    /// <summary>
    /// One input or fuel row. Mode is what is on the station; WorldTakes and WorldKeep are what
    /// the world would do. Keep is the per station amount as text, empty when there is none.
    /// </summary>
    internal sealed class TakeRow
    {
        public string Kind;
        public bool IsFuel;
        /// <summary>
        /// Starts as World, the enum's zero value, so a row stays with the world unless Build finds
        /// the kind in the station's Never or Allow set.
        /// </summary>
        public TakeMode Mode;
        public bool WorldTakes;
        /// <summary>
        /// Computed with no station rules, so it is the world's keep alone and never below zero.
        /// </summary>
        public int WorldKeep;
        /// <summary>
        /// Kept as text, not a number, so an empty field can stand for no station keep, distinct
        /// from an explicit 0.
        /// </summary>
        public string Keep = "";
    }

    /// <summary>
    /// One output row. Stop is the station's own limit as text, or "" when world decides.
    /// WorldStop is the world's limit for that item, or RuleResolver.NoStop when there is none.
    /// </summary>
    internal sealed class MakeRow
    {
        public string Kind;
        public string Stop = "";
        /// <summary>
        /// Starts as NoStop; Build overwrites it with StopFor, which gives NoStop again when the
        /// world lists no limit.
        /// </summary>
        public int WorldStop = RuleResolver.NoStop;
    }

    internal sealed class PanelState
    {
        public List<TakeRow> Takes = new List<TakeRow>();
        public List<MakeRow> Makes = new List<MakeRow>();
    }

    /// <summary>
    /// Pure arithmetic between the world's rules, one station's own rules, and the text the
    /// panel shows.
    ///
    /// The one rule that is easy to break: an empty amount in the panel means world decides and
    /// writes no key. Mixing that up with zero (no reserve, no limit) quietly changes behaviour.
    /// </summary>
    internal static class PanelModel
    {
        /// <summary>
        /// Turns the station's inputs, its fuel, and its output kinds into panel rows, with the
        /// station's own rules laid over the world's. The rows are the station's kinds, not the
        /// world's.
        /// </summary>
        public static PanelState Build(
            IList<string> inputs, string fuel, IList<string> outputs,
            WorldRules world, StationRules own)
        {
            // Inputs and fuel share one set, so a fuel already listed as an input keeps its input
            // row and gets no second one. For inputs Wood, Wood, "" with fuel Wood, the result is
            // a single Wood row with IsFuel false. The set uses the default case-sensitive
            // comparer.
            PanelState state = new PanelState();
            HashSet<string> kinds = new HashSet<string>();

            if (inputs != null)
            {
                foreach (string kind in inputs)
                {
                    if (string.IsNullOrEmpty(kind) || !kinds.Add(kind))
                    {
                        continue;
                    }
                    state.Takes.Add(Row(kind, false, world, own));
                }
            }

            if (!string.IsNullOrEmpty(fuel) && kinds.Add(fuel))
            {
                state.Takes.Add(Row(fuel, true, world, own));
            }

            if (outputs != null)
            {
                // Outputs get their own set, so a kind that is both an input and an output shows
                // in both lists.
                HashSet<string> done = new HashSet<string>();
                foreach (string kind in outputs)
                {
                    if (string.IsNullOrEmpty(kind) || !done.Add(kind))
                    {
                        continue;
                    }
                    MakeRow row = new MakeRow
                    {
                        Kind = kind,
                        WorldStop = RuleResolver.StopFor(kind, world, null, false)
                    };
                    int stop;
                    // The field is filled only when the station's Stop holds the kind; otherwise
                    // it stays empty and the hint shows the world's value.
                    if (own != null && own.Stop.TryGetValue(kind, out stop))
                    {
                        row.Stop = stop.ToString(CultureInfo.InvariantCulture);
                    }
                    state.Makes.Add(row);
                }
            }

            return state;
        }

        /// <summary>
        /// Never is checked before Allow, the same order MayTake uses, so a kind in both sets shows
        /// as Never. The keep is read whatever the mode.
        /// </summary>
        private static TakeRow Row(string kind, bool isFuel, WorldRules world, StationRules own)
        {
            TakeRow row = new TakeRow
            {
                Kind = kind,
                IsFuel = isFuel,
                WorldTakes = RuleResolver.MayTake(kind, world, null, false),
                WorldKeep = RuleResolver.KeepFor(kind, world, null, false)
            };
            if (own != null)
            {
                if (own.Never.Contains(kind))
                {
                    row.Mode = TakeMode.Never;
                }
                else if (own.Allow.Contains(kind))
                {
                    row.Mode = TakeMode.Allow;
                }
                int keep;
                if (own.Keep.TryGetValue(kind, out keep))
                {
                    row.Keep = keep.ToString(CultureInfo.InvariantCulture);
                }
            }
            return row;
        }

        /// <summary>
        /// The rows' toggle cycle: the World mode first, then the one the world does not use, then
        /// the other one back to World.
        /// </summary>
        public static TakeMode Next(TakeRow row)
        {
            // With WorldTakes true the cycle runs World, Never, Allow, World; with it false,
            // World, Allow, Never, World. Either way, the first press changes what the station
            // actually does.
            switch (row.Mode)
            {
                case TakeMode.World:
                    return row.WorldTakes ? TakeMode.Never : TakeMode.Allow;
                case TakeMode.Allow:
                    return row.WorldTakes ? TakeMode.World : TakeMode.Never;
                default:
                    return row.WorldTakes ? TakeMode.Allow : TakeMode.World;
            }
        }

        /// <summary>
        /// Station modes show plain text, while World shows the world's effective answer marked
        /// "(world)", so the player sees what happens without a station rule.
        /// </summary>
        public static string ModeText(TakeRow row)
        {
            switch (row.Mode)
            {
                case TakeMode.Allow:
                    return "Takes";
                case TakeMode.Never:
                    return "Never";
                default:
                    return row.WorldTakes ? "Takes (world)" : "Never (world)";
            }
        }

        /// <summary>What the world's keep number is, shown in the empty Keep field as a hint.</summary>
        public static string KeepHint(TakeRow row)
        {
            // Only the hint; the field itself stays empty, which ToRules reads as no station keep.
            return "world " + row.WorldKeep.ToString(CultureInfo.InvariantCulture);
        }

        public static string StopHint(MakeRow row)
        {
            // Build fills WorldStop from StopFor, which clamps to zero or more. So NoStop can only
            // mean there is no limit.
            return row.WorldStop == RuleResolver.NoStop
                ? "world: no limit"
                : "world " + row.WorldStop.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns the rows into one station's own rules. "" leaves a key out, so an empty amount
        /// and a zero amount are not the same thing; and a bad amount refuses the whole thing
        /// instead of being guessed at.
        /// </summary>
        public static bool ToRules(PanelState state, out StationRules rules, out string error)
        {
            // Works on a fresh StationRules. On a false return it is only partly filled, and error
            // names the first bad row, checking Takes before Makes.
            rules = new StationRules();
            error = null;

            int value;
            bool set;

            foreach (TakeRow row in state.Takes)
            {
                // World mode writes nothing, leaving the kind to the world.
                if (row.Mode == TakeMode.Allow)
                {
                    rules.Allow.Add(row.Kind);
                }
                else if (row.Mode == TakeMode.Never)
                {
                    rules.Never.Add(row.Kind);
                }

                // Keep is checked for every row, whatever its mode. For example, " 25 " sets 25,
                // "" writes no key, "0" writes 0, and "-3" or "2.5" stops here with the error.
                if (!Amount(row.Keep, out value, out set))
                {
                    error = "Keep for " + row.Kind + " must be a whole number from 0 to "
                        + RuleText.MaxAmount + ".";
                    return false;
                }
                if (set)
                {
                    // Build already dropped repeated kinds, so each key is written once.
                    rules.Keep[row.Kind] = value;
                }
            }

            foreach (MakeRow row in state.Makes)
            {
                if (!Amount(row.Stop, out value, out set))
                {
                    error = "Stop at for " + row.Kind + " must be a whole number from 0 to "
                        + RuleText.MaxAmount + ".";
                    return false;
                }
                if (set)
                {
                    rules.Stop[row.Kind] = value;
                }
            }

            return true;
        }

        /// <summary>The rows as rule text.</summary>
        public static bool ToText(PanelState state, out string text, out string error)
        {
            // text stays empty when ToRules refuses, and error is passed through unchanged.
            text = "";
            StationRules rules;
            if (!ToRules(state, out rules, out error))
            {
                return false;
            }
            text = RuleText.Format(rules);
            return true;
        }

        /// <summary>
        /// True for an empty field (the value is left unset) and for a whole number from 0 to
        /// RuleText.MaxAmount. Everything else is false.
        /// </summary>
        private static bool Amount(string text, out int value, out bool set)
        {
            value = 0;
            set = false;

            // Surrounding spaces are trimmed first, because NumberStyles.None accepts digits
            // alone: no sign, no inner spaces, no separators, no decimals. A value too large for
            // int fails TryParse and is refused like any other bad text; "007" is read as 7.
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                || value < 0 || value > RuleText.MaxAmount)
            {
                return false;
            }

            // set becomes true only here, the one path that yields a usable number.
            set = true;
            return true;
        }
    }

    /// <summary>
    /// The panel's look. GUIStyles and textures are built once and reused.
    /// </summary>
    internal static class PanelTheme
    {
        /// <summary>
        /// Channels run from 0 to 1 and the last is alpha, nearly opaque for Back.
        /// </summary>
        public static readonly Color Back = new Color(0.075f, 0.082f, 0.094f, 0.97f);
        public static readonly Color Panel = new Color(0.108f, 0.118f, 0.135f, 1f);
        public static readonly Color Card = new Color(0.135f, 0.147f, 0.168f, 1f);
        public static readonly Color Raised = new Color(0.185f, 0.200f, 0.226f, 1f);
        public static readonly Color Line = new Color(0.22f, 0.235f, 0.265f, 1f);
        public static readonly Color Text = new Color(0.900f, 0.910f, 0.925f, 1f);
        public static readonly Color Muted = new Color(0.62f, 0.645f, 0.69f, 1f);
        public static readonly Color Accent = new Color(0.91f, 0.72f, 0.31f, 1f);
        /// <summary>
        /// The Accent colour at alpha 0.18, used as the tinted background behind pending fields and
        /// chosen pills.
        /// </summary>
        public static readonly Color AccentDim = new Color(0.91f, 0.72f, 0.31f, 0.18f);
        public static readonly Color Error = new Color(0.93f, 0.45f, 0.40f, 1f);

        /// <summary>
        /// Null until the first Ensure.
        /// </summary>
        public static GUIStyle Window;
        public static GUIStyle Title;
        public static GUIStyle Tagline;
        public static GUIStyle Section;
        public static GUIStyle Key;
        public static GUIStyle MutedText;
        public static GUIStyle Source;
        public static GUIStyle ErrorText;
        public static GUIStyle Pending;
        public static GUIStyle Field;
        public static GUIStyle FieldPending;
        public static GUIStyle Button;
        public static GUIStyle ButtonAccent;
        public static GUIStyle Pill;
        public static GUIStyle PillOn;
        public static GUIStyle ModName;
        public static GUIStyle ModVersion;
        public static GUIStyle Group;
        public static GUIStyle Status;
        public static GUIStyle Note;
        public static GUIStyle DropdownOption;

        private static bool _ready;

        private static Texture2D _back;
        private static Texture2D _panel;
        private static Texture2D _card;
        private static Texture2D _raised;
        private static Texture2D _accentDim;
        private static Texture2D _line;
        private static Texture2D _accent;

        public static void Ensure()
        {
            // _back is checked as well because Unity's == reports a destroyed texture as null, so
            // textures freed while the flag is still set cause a rebuild.
            if (_ready && _back != null)
            {
                return;
            }

            _back = Solid(Back);
            _panel = Solid(Panel);
            _card = Solid(Card);
            _raised = Solid(Raised);
            _accentDim = Solid(AccentDim);
            _line = Solid(Line);
            _accent = Solid(Accent);

            // GUI.skin is only usable while OnGUI runs, so Ensure has to be called from there.
            GUISkin skin = GUI.skin;

            Window = new GUIStyle(skin.window)
            {
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(0, 0, 0, 0)
            };
            // Window has zero padding and border, so the dark back texture fills it edge to edge.
            SetBackground(Window, _back);

            Title = Label(skin, 22, FontStyle.Bold, Accent);
            Tagline = Label(skin, 13, FontStyle.Italic, Muted);
            Section = Label(skin, 15, FontStyle.Bold, Accent);
            Key = Label(skin, 14, FontStyle.Bold, Text);
            MutedText = Label(skin, 12, FontStyle.Normal, Muted);
            MutedText.wordWrap = true;
            Note = Label(skin, 13, FontStyle.Normal, Muted);
            Note.wordWrap = true;
            Source = Label(skin, 11, FontStyle.Normal, Accent);
            ErrorText = Label(skin, 12, FontStyle.Normal, Error);
            ErrorText.wordWrap = true;
            Pending = Label(skin, 11, FontStyle.Italic, Accent);
            Status = Label(skin, 12, FontStyle.Normal, Muted);
            Status.clipping = TextClipping.Clip;

            ModName = Label(skin, 14, FontStyle.Bold, Text);
            ModVersion = Label(skin, 11, FontStyle.Normal, Muted);
            // These are set to false explicitly because each label starts from a copy of
            // skin.label's settings.
            Title.wordWrap = false;
            Tagline.wordWrap = false;
            ModName.wordWrap = false;
            ModName.clipping = TextClipping.Clip;
            ModVersion.wordWrap = false;
            ModVersion.clipping = TextClipping.Clip;

            Group = Label(skin, 11, FontStyle.Bold, Muted);

            Field = new GUIStyle(skin.textField)
            {
                fontSize = 14,
                padding = new RectOffset(8, 8, 5, 5),
                alignment = TextAnchor.MiddleLeft
            };
            Field.normal.textColor = Text;
            Field.focused.textColor = Text;
            Field.hover.textColor = Text;
            SetBackground(Field, _raised);

            // The copy keeps Field's font, padding and colours; only the backgrounds change to the
            // accent tint.
            FieldPending = new GUIStyle(Field);
            SetBackground(FieldPending, _accentDim);

            Button = new GUIStyle(skin.button)
            {
                fontSize = 13,
                padding = new RectOffset(10, 10, 4, 4),
                alignment = TextAnchor.MiddleCenter
            };
            Button.normal.textColor = Text;
            Button.hover.textColor = Text;
            Button.active.textColor = Accent;
            Button.focused.textColor = Text;
            SetBackground(Button, _raised);
            // These come after SetBackground, which gives all eight states the same texture; in
            // the other order they would be overwritten.
            Button.hover.background = _line;
            Button.active.background = _accentDim;

            ButtonAccent = new GUIStyle(Button);
            ButtonAccent.normal.textColor = Accent;
            ButtonAccent.hover.textColor = Accent;

            // Copies Button with its hover and active textures, then SetBackground replaces all of
            // them with the card texture before hover is set again.
            DropdownOption = new GUIStyle(Button)
            {
                alignment = TextAnchor.MiddleLeft
            };
            SetBackground(DropdownOption, _card);
            DropdownOption.hover.background = _raised;

            Pill = new GUIStyle(Button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                padding = new RectOffset(0, 0, 0, 0)
            };
            Pill.normal.textColor = Muted;
            Pill.hover.textColor = Text;

            // Hover keeps the same tint, so a chosen pill does not change when the pointer is over
            // it.
            PillOn = new GUIStyle(Pill);
            SetBackground(PillOn, _accentDim);
            PillOn.hover.background = _accentDim;
            PillOn.normal.textColor = Accent;
            PillOn.hover.textColor = Accent;

            _ready = true;
        }

        /// <summary>
        /// Styles keep pointing at the destroyed textures; clearing _ready makes the next Ensure
        /// build new ones.
        /// </summary>
        public static void Destroy()
        {
            foreach (Texture2D texture in new[] { _back, _panel, _card, _raised, _accentDim, _line, _accent })
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            _accent = null;
            _line = null;
            _accentDim = null;
            _raised = null;
            _card = null;
            _panel = null;
            _back = null;
            _ready = false;
        }

        // Plain textures for drawing boxes.
        public static Texture2D PanelTexture { get { return _panel; } }
        public static Texture2D CardTexture { get { return _card; } }
        public static Texture2D RaisedTexture { get { return _raised; } }
        public static Texture2D AccentDimTexture { get { return _accentDim; } }
        public static Texture2D LineTexture { get { return _line; } }
        public static Texture2D AccentTexture { get { return _accent; } }

        private static GUIStyle Label(GUISkin skin, int size, FontStyle style, Color color)
        {
            // richText is off so text containing angle brackets is shown as typed.
            return new GUIStyle(skin.label)
            {
                fontSize = size,
                fontStyle = style,
                richText = false,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = color }
            };
        }

        private static void SetBackground(GUIStyle style, Texture2D texture)
        {
            style.normal.background = texture;
            style.hover.background = texture;
            style.active.background = texture;
            style.focused.background = texture;
            // The on states are the ones used while a control is toggled on.
            style.onNormal.background = texture;
            style.onHover.background = texture;
            style.onActive.background = texture;
            style.onFocused.background = texture;
        }

        private static Texture2D Solid(Color color)
        {
            // One pixel, RGBA32, no mipmaps; Apply sends the pixel to the GPU, and without it the
            // texture would not show the colour.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            // HideAndDontSave also keeps the texture from being freed by unused asset cleanup, so
            // Destroy is where it gets released.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
