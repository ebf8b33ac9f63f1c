/*
 * Builds three full-screen overlays. Each dims the game behind a centered card panel built through
 * UiFactory. The map chooser shows one card per entry of Maps and reports the chosen map Id
 * through onPick; after that, SetHint shows a status line and locks every select button. The pause
 * screen wires five caller-supplied actions to buttons, and each RefreshStats call fills its
 * statistics line from a Bounds value. The controls screen lists the key bindings read from
 * GameSettings when it is built.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text;
using App.Avatars;
using Engine;

namespace ShootAndDestroy;

/// <summary>
/// Map chooser. 0 = scattered mix mode.
/// </summary>
public partial class MapSelectView : ColorRect
{
    /// <summary>
    /// Stays empty until SetHint fills it. It sits just above the back button.
    /// </summary>
    private readonly Label _status = UiFactory.CreateLabel("", 14, true, UiFactory.FaintColor);
    /// <summary>
    /// Holds only the per-map select buttons, so SetHint can disable them. The back button is never
    /// added here and stays usable.
    /// </summary>
    private readonly List<Button> _lockable = new List<Button>();

    /// <summary>
    /// Id is the value onPick receives. Tint colours the card's top strip and its tag label.
    /// </summary>
    public sealed record MapInfo(int Id, string Name, string Tag, string Desc, Color Tint);

    /// <summary>
    /// This getter builds a new array and calls Translate on every read, so each access follows the
    /// current language. Mix carries Id 0 and comes last, so it renders as the rightmost card.
    /// </summary>
    public static MapInfo[] Maps => new[]
    {
        new MapInfo(1, Translator.Translate("Crossfire"), Translator.Translate("OPEN DUST  ·  FURNACE"), Translator.Translate("Thermal duel lanes under heat-bleached stone"), new Color(0.75f, 0.42f, 0.3f)),
        new MapInfo(2, Translator.Translate("Resonance"), Translator.Translate("REFINERY  ·  MIDNIGHT"), Translator.Translate("Vertical engineering floors with drones and flares"), new Color(0.3f, 0.55f, 0.75f)),
        new MapInfo(3, Translator.Translate("Containment"), Translator.Translate("COMPOUND  ·  DAY"), Translator.Translate("Sealed labs, toxic storage, and fast ramps"), new Color(0.6f, 0.62f, 0.68f)),
        new MapInfo(0, Translator.Translate("Mix"), Translator.Translate("SCATTERED  ·  ALL TERRITORIES"), Translator.Translate("Spawn on random routes across the complex"), new Color(0.45f, 0.7f, 0.4f)),
    };

    public MapSelectView(Action<int> onPick, Action onBack)
    {
        // Translucent black backdrop, stretched over the whole screen by the next line.
        Color = new Color(0, 0, 0, 0.62f);
        SetAnchorsPreset(LayoutPreset.FullRect);
        var center = UiFactory.CreateCenteredContainer(this);
        var panel = UiFactory.CreateCardPanel(36);
        center.AddChild(panel);
        var col = UiFactory.CreateVBox(14, BoxContainer.AlignmentMode.Begin);
        panel.AddChild(col);
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("DEPLOY"), 30, true)));
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("Select live operating environment"), 13, false, UiFactory.FaintColor)));
        col.AddChild(UiFactory.CreateSpacer(12));

        var grid = UiFactory.CreateHBox(16);
        // One fixed-size card per map, laid out left to right in the order of Maps.
        foreach (var m in Maps)
        {
            var card = UiFactory.CreateColorPanel(new Color(1, 1, 1, 0.06f), 10, 20);
            card.CustomMinimumSize = new Vector2(240, 270);
            var v = UiFactory.CreateVBox(8, BoxContainer.AlignmentMode.Begin);
            card.AddChild(v);
            v.AddChild(new ColorRect { Color = m.Tint, CustomMinimumSize = new Vector2(200, 6) });
            v.AddChild(UiFactory.CreateSpacer(6));
            v.AddChild(UiFactory.CreateLabel(m.Tag, 12, true, m.Tint));
            v.AddChild(UiFactory.CreateLabel(m.Name, 20, true));
            v.AddChild(UiFactory.CreateWrappedLabel(m.Desc, 12, 200, UiFactory.FaintColor));
            // The expanding filler pushes the select button to the bottom of each card, so the
            // buttons line up whatever the description length.
            v.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
            // The closure passes this map's Id: the Resonance card calls onPick(2) and the Mix
            // card calls onPick(0).
            int id = m.Id;
            var b = UiFactory.CreateButton(Translator.Translate("menu.select"), () => onPick(id), 15, true, 200, 38);
            _lockable.Add(b);
            v.AddChild(b);
            grid.AddChild(card);
        }

        col.AddChild(grid);
        col.AddChild(UiFactory.CreateSpacer(4));
        col.AddChild(UiFactory.CreateCenterWrapper(_status));
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Translate("menu.back"), onBack, 15, false, 200, 38)));
    }

    public void SetHint(string status)
    {
        // The status is looked up as a translation key made by appending "Status", so "Loading"
        // looks up "LoadingStatus". The select buttons are then disabled, and nothing in this
        // class enables them again.
        _status.Text = Translator.Translate(status + "Status");
        foreach (var b in _lockable) UiFactory.SetButtonEnabled(b, false);
    }
}

/// <summary>
/// In-run pause and emergency controls.
/// </summary>
public partial class PauseView : ColorRect
{
    private readonly Label _stats = UiFactory.CreateLabel("", 13, false, UiFactory.FaintColor);

    public PauseView(Action resume, Action restart, Action menu, Action quit, Action master)
    {
        Color = new Color(0, 0, 0, 0.5f);
        SetAnchorsPreset(LayoutPreset.FullRect);
        var center = UiFactory.CreateCenteredContainer(this);
        var panel = UiFactory.CreateCardPanel(44);
        center.AddChild(panel);
        var col = UiFactory.CreateVBox(14, BoxContainer.AlignmentMode.Begin);
        panel.AddChild(col);
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("SYSTEM PAUSED"), 30, true)));
        // Stays empty until RefreshStats runs.
        col.AddChild(UiFactory.CreateCenterWrapper(_stats));
        col.AddChild(UiFactory.CreateSpacer(12));
        col.AddChild(UiFactory.CreateButton(Translator.Translate("RESUME"), resume, 18, true, 320, 0));
        col.AddChild(UiFactory.CreateButton(Translator.Translate("RESTART LANE"), restart, 18, false, 320, 0));
        col.AddChild(UiFactory.CreateButton(Translator.Translate("OPERATIONS"), menu, 18, false, 320, 0));
        col.AddChild(UiFactory.CreateButton(Translator.Translate("MASTER CONTROLS"), master, 18, false, 320, 0));
        col.AddChild(UiFactory.CreateButton(Translator.Translate("QUIT CONFIRM"), quit, 13, false, 320, 34));
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("Esc/P — RESUME    M — JUMP    N — OPERATIONS    L — MASTER"), 11, false, new Color(1, 1, 1, 0.4f))));
    }

    public void RefreshStats(Bounds st)
    {
        // Accuracy is Hits as a percentage of Shots. It is forced to 0 when Shots is zero or
        // negative, which avoids dividing by zero. For example, Shots 40 and Hits 10 give 25.0%.
        double acc = st.Shots > 0 ? (double)st.Hits / st.Shots * 100.0 : 0;
        // The translated template is expected to hold "{accuracy}" and "%d" slots. Accuracy is
        // substituted first, so Fmtd only sees the %d markers.
        _stats.Text = Translator.Translate("pause.stats")
            .Replace("{accuracy}", acc.ToString("F1") + "%");
        // Fills the %d slots in order with Sector, Kills, Deaths and Headshots.
        _stats.Text = Fmtd(_stats.Text, st.Sector, st.Kills, st.Deaths, st.Headshots);
    }

    /// <summary>
    /// Replaces each "%d" with the next value in turn. A marker with no value left becomes empty,
    /// and surplus values are ignored, so "%d of %d" with the single value 7 yields "7 of ". A "%"
    /// not followed by 'd' is copied unchanged.
    /// </summary>
    private static string Fmtd(string s, params int[] values)
    {
        var sb = new StringBuilder();
        int k = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '%' && i + 1 < s.Length && s[i + 1] == 'd')
            {
                sb.Append(k < values.Length ? values[k++].ToString() : "");
                // Skips the 'd' of the marker just consumed, so it is not copied as text.
                i++;
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}

/// <summary>Pause / help: control list with bound key names.</summary>
public partial class ControlsView : ColorRect
{
    public ControlsView(string backText, Action back)
    {
        Color = new Color(0, 0, 0, 0.65f);
        SetAnchorsPreset(LayoutPreset.FullRect);
        var center = UiFactory.CreateCenteredContainer(this);
        var panel = UiFactory.CreateCardPanel(44);
        center.AddChild(panel);
        var col = UiFactory.CreateVBox(18, BoxContainer.AlignmentMode.Begin);
        panel.AddChild(col);
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("CONTROLS"), 30, true)));

        // Bindings are read once, while the view is built, so the labels do not change if a
        // binding changes while this view exists.
        var settings = GameSettings.Instance;
        // Turns an action's bound key into its display name.
        string Key(GameAction action) => KeyLabels.KeyName(settings.GetKeyBinding(action));

        var table = UiFactory.CreateVBox(9, BoxContainer.AlignmentMode.Begin);
        // Each tuple is (key text, translated description). The key text goes right-aligned in a
        // 190-wide accent column beside its description.
        foreach (var (k, v) in new[]
        {
            ($"{Key(GameAction.Forward)} · {Key(GameAction.Left)} · {Key(GameAction.Back)} · {Key(GameAction.Right)}", Translator.Translate("controls.move")),
            ((Translator.Translate("controls.mouseX")), Translator.Translate("controls.look")),
            (Key(GameAction.Fire), Translator.Translate("controls.cannon")),
            (Key(GameAction.Aim), Translator.Translate("controls.aim")),
            (Key(GameAction.Reload), Translator.Translate("controls.reload")),
            (Key(GameAction.Sprint), Translator.Translate("controls.sprint")),
            (Key(GameAction.Crouch), Translator.Translate("controls.crouch")),
            (Key(GameAction.Jump), Translator.Translate("controls.jump")),
            (Translator.Translate(Key(GameAction.Weapon1) + "…" + Key(GameAction.Weapon4)), Translator.Translate("controls.weapons")),
            (Key(GameAction.Knife), Translator.Translate("controls.knife")),
            (Key(GameAction.Grenade), Translator.Translate("controls.grenade")),
            (Key(GameAction.Thermal), Translator.Translate("controls.thermal")),
            (Key(GameAction.Drone), Translator.Translate("controls.drone")),
            (Key(GameAction.Light), Translator.Translate("controls.light")),
            ("F11", Translator.Translate("controls.fullscreen")),
        })
        {
            var row = UiFactory.CreateHBox(22);
            var key = UiFactory.CreateLabel(k, 15, true, UiFactory.AccentColor);
            key.CustomMinimumSize = new Vector2(190, 0);
            key.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(key);
            row.AddChild(UiFactory.CreateLabel(v, 15, false));
            table.AddChild(row);
        }
        col.AddChild(table);
        col.AddChild(UiFactory.CreateWrappedLabel(Translator.Translate("controls.guard"), 13, 560, UiFactory.FaintColor));
        col.AddChild(UiFactory.CreateSpacer(6));
        // The back button's label comes from the caller and is not translated here.
        col.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(backText, back, 17, true, 320, 0)));
    }
}
