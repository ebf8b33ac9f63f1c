/*
 * Builds a full-screen dimmed armory overlay with four weapon tabs, a 3D preview on the left and a
 * list of owned skins on the right. Refresh reads the equipped and owned skins from
 * Settings2.Shared and rebuilds the model, backdrop, labels and rows. The tab buttons, the Weapon
 * setter and SelectWeapon all end by calling Refresh. Mouse input on the preview only changes the
 * yaw, pitch and zoom fields, and _Process turns those into the pivot rotation and camera position
 * every frame.
 */
using Engine;
using Godot;
using System.Linq;
using Strings = AppHost.StringTable;

namespace ShootAndDestroy;

/// <summary>
/// Зброярня: 3D-модель зброї обертається мишкою, коліщатко наближає її; зі
/// списку отриманих змін вкладки можна надіти будь-яку або стандартний вигляд.
/// </summary>
public partial class SkinsView : ColorRect
{
    /// <summary>
    /// Matches the 720x405 preview box; the backdrop TextureRect sits beneath it in that same box.
    /// </summary>
    readonly SkinStudio _studio = new(new Vector2I(720, 405), alpha: true);
    readonly SubViewportContainer _container = new()
        { Stretch = true, CustomMinimumSize = new Vector2(720, 405) };
    readonly VBoxContainer _rows = UiFactory.CreateVBox(6);
    readonly Label _name = UiFactory.CreateLabel(Strings.Tr(), 20, bold: true);
    readonly Label _rarity = UiFactory.CreateLabel(Strings.Tr(), 14, bold: true);
    readonly Label _stats = UiFactory.CreateLabel(Strings.Tr(), 13, bold: true, color: UiFactory.FaintColor);
    /// <summary>
    /// Four tabs; the same count bounds Weapon to 0..3 and sizes the camera distance table in
    /// _Process.
    /// </summary>
    readonly Button[] _tabButtons = new Button[4];

    /// <summary>
    /// Always 0..3, because the setter clamps it and each tab assigns only its own index. It
    /// indexes _tabButtons, Equipped and the distance table.
    /// </summary>
    int _weapon;
    /// <summary>
    /// _spin and _yawOffset grow without bound, since only the rotation angle matters; _pitchOffset
    /// is kept within ±1.2 rad.
    /// </summary>
    float _spin, _yawOffset, _pitchOffset;
    /// <summary>
    /// Multiplies the camera distance; 1 is the default, and input keeps it within 0.45..1.6.
    /// </summary>
    float _zoom = 1f;
    bool _dragging;

    /// <summary>
    /// Raised only by SelectWeapon, after saving and refreshing; switching tabs does not raise it.
    /// </summary>
    public System.Action? WeaponChanged;

    public int Weapon
    {
        get => _weapon;
        // Out-of-range values snap to the nearest tab, e.g. 7 becomes 3 and -2 becomes 0.
        set { _weapon = Mathf.Clamp(value, 0, 3); Refresh(); }
    }

    public SkinsView(System.Action BackAction)
    {
        Color = new Color(0, 0, 0, 0.7f);
        SetAnchorsPreset(LayoutPreset.FullRect);

        var center = UiFactory.CreateCenteredContainer(this);
        var panel = UiFactory.CreateCardPanel(30);
        center.AddChild(panel);
        var stack = UiFactory.CreateVBox(16);
        panel.AddChild(stack);

        stack.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate(Strings.BuilderTitle()), 30, bold: true)));

        // Вкладки зброї
        var tabs = UiFactory.CreateHBox(0);
        var titles = new[] { Strings.ArmoryAK47Title(), Strings.ArmoryM16Title(), Strings.ArmoryShotgunTitle(), Strings.ArmoryBazookaTitle() };
        for (int i = 0; i < 4; i++)
        {
            // Per-iteration copy: if the lambdas captured i, they would all see 4 after the loop
            // and index past the tabs.
            int index = i;
            _tabButtons[i] = UiFactory.CreateButton(titles[i], () => { _weapon = index; Refresh(); }, 13, false, 120, 30);
            tabs.AddChild(_tabButtons[i]);
        }
        stack.AddChild(UiFactory.CreateCenterWrapper(tabs));

        var viewPort = new Control { CustomMinimumSize = new Vector2(720, 405), ClipContents = true };
        var bg = new TextureRect
        {
            Name = Strings.Background(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        viewPort.AddChild(bg);
        _container.SetAnchorsPreset(LayoutPreset.FullRect);
        _container.AddChild(_studio);
        viewPort.AddChild(_container);
        // Only input over the preview reaches the drag and zoom handler.
        _container.GuiInput += HandlePreviewInput;

        var viewCol = UiFactory.CreateVBox(8);
        viewCol.AddChild(viewPort);
        viewCol.AddChild(_rarity);
        viewCol.AddChild(_name);
        viewCol.AddChild(UiFactory.CreateLabel(Translator.Translate(Strings.ArmoryHint()), 11, color: UiFactory.FaintColor));

        var listScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(330, 420),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        listScroll.AddChild(_rows);
        var listCol = UiFactory.CreateVBox(8);
        listCol.AddChild(_stats);
        listCol.AddChild(listScroll);

        var row = UiFactory.CreateHBox(24);
        row.AddChild(viewCol);
        row.AddChild(listCol);
        stack.AddChild(row);

        // Кнопка повернення
        stack.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Translate(Strings.BackAction()), BackAction, 15, false, 200, 36, false)));
        // Runs last because it indexes _tabButtons and looks up the backdrop node, both created
        // above.
        Refresh();
    }

    /// <summary>Курсор у полі: ліва – перетягування, коліщатко – наближення.</summary>
    private void HandlePreviewInput(InputEvent E)
    {
        if (E is InputEventMouseButton MB)
        {
            // A left press starts a drag and the release ends it; motion outside a drag is
            // ignored.
            if (MB.ButtonIndex == MouseButton.Left) _dragging = MB.Pressed;
            else if (MB.Pressed && MB.ButtonIndex == MouseButton.WheelUp)
                _zoom = Mathf.Clamp(_zoom * 0.92f, 0.45f, 1.6f);
            else if (MB.Pressed && MB.ButtonIndex == MouseButton.WheelDown)
                _zoom = Mathf.Clamp(_zoom / 0.92f, 0.45f, 1.6f);
        }
        else if (E is InputEventMagnifyGesture MG)
            _zoom = Mathf.Clamp(_zoom / MG.Factor, 0.45f, 1.6f);
        else if (E is InputEventMouseMotion MM && _dragging)
        {
            _yawOffset += MM.Relative.X * 0.01f;
            // 0.01 rad per pixel. Pitch is clamped so the model cannot tip over, while yaw turns
            // freely.
            _pitchOffset = Mathf.Clamp(_pitchOffset + MM.Relative.Y * 0.01f, -1.2f, 1.2f);
        }
    }

    public override void _Process(double Delta)
    {
        // Tau/14 per second gives one full turn every 14 seconds when not dragged.
        _spin += (float)Delta * Mathf.Tau / 14f;
        // The model is first tilted slightly, then turned about up, then pitched about right last,
        // so a vertical drag always tilts it toward the viewer whatever the current yaw.
        _studio.Pivot.Quaternion =
            new Quaternion(Vector3.Right, _pitchOffset) *
            new Quaternion(Vector3.Up, 1.8907964f + _spin + _yawOffset) *
            new Quaternion(Vector3.Right, -0.06f);

        // Відстань камери залежить від моделі зброї
        var len = new[] { 0.95f, 0.95f, 0.36f, 1.2f }[_weapon];
        // Distance is the per-weapon value × 1.08 × zoom. For tab 2 at zoom 1 that is 0.36 × 1.08
        // ≈ 0.389, and at zoom 0.45 about 0.175.
        _studio.Camera.LookAtFromPosition(new Vector3(0f, 0.06f, len * 1.08f) * _zoom, Vector3.Zero, Vector3.Up);
    }

    public void Refresh()
    {
        for (int i = 0; i < 4; i++) _tabButtons[i].SetPressedNoSignal(i == _weapon);
        var handler = Settings2.Shared;
        // A negative value means the default look. Any id failing IsValidIndex also falls back to
        // the default here.
        int equipped = handler.Equipped[_weapon];
        var equippedSkin = CreatureCatalog.IsValidIndex(equipped) ? CreatureCatalog.All[equipped] : null;
        _studio.Show(_weapon, equippedSkin);
        var backdrop = _container.GetParent().GetNode<TextureRect>(Strings.Background());
        // Passes a null colour when no skin is equipped.
        backdrop.Texture = SkinPreview.Squircle(equippedSkin == null ? null : CreatureCatalog.RarityColors[equippedSkin.PriceIndex]);

        _name.Text = equippedSkin?.Label ?? Translator.Translate(Strings.ArmoryDefaultName());
        _rarity.Text = equippedSkin != null
            ? $"{CreatureCatalog.RarityNames[equippedSkin.PriceIndex]}{(equippedSkin.IsFeatured ? Translator.Translate(Strings.RaritySpecialTag()) : Strings.Tr())}"
            : Translator.Translate(Strings.ArmoryStandardSkin());
        _rarity.AddThemeColorOverride(Strings.FontColor(),
            equippedSkin != null ? CreatureCatalog.RarityColors[equippedSkin.PriceIndex] : UiFactory.FaintColor);

        // Перелік отриманих змін вкладки
        foreach (var child in _rows.GetChildren()) { _rows.RemoveChild(child); child.QueueFree(); }
        var all = CreatureCatalog.EntriesInGroup(_weapon);
        // Skins are matched by Level, which serves as the skin id here and in SelectWeapon.
        // Highest rarity comes first, and ties go to the higher Level.
        var owned = all
            .Where(S => handler.Owned.Contains(S.Level))
            .OrderByDescending(S => S.PriceIndex).ThenByDescending(S => S.Level).ToList();
        _stats.Text = Translator.Translate($"{Strings.ArmoryOwnedPrefix()}{owned.Count}{Strings.ArmoryOutOfPrefix()}{all.Count}");

        // The default row always comes first, so it is available even with no owned skins.
        var standard = UiFactory.CreateButton($"{(equipped < 0 ? Strings.ArmoryUsing() : Strings.Tr())}{Translator.Translate(Strings.ArmoryDefaultName())}",
            () => SelectWeapon(-1), 13, false, 310, 30);
        // NoSignal sets the pressed look without firing the button's callback.
        standard.SetPressedNoSignal(equipped < 0);
        standard.Alignment = HorizontalAlignment.Left;
        _rows.AddChild(standard);
        foreach (var skin in owned)
        {
            var button = UiFactory.CreateButton($"{(skin.Level == equipped ? Strings.ArmoryUsing() : Strings.Tr())}{Translator.Translate($"{CreatureCatalog.RarityNames[skin.PriceIndex]} · {skin.Label}")}",
                () => SelectWeapon(skin.Level), 13, false, 310, 30);
            button.SetPressedNoSignal(skin.Level == equipped);
            button.Alignment = HorizontalAlignment.Left;
            var color = CreatureCatalog.RarityColors[skin.PriceIndex];
            // All four states are overridden so the rarity colour stays on hover, focus and press.
            foreach (var font in new[] { Strings.FontColor(), Strings.FontFocusColor(), Strings.FontHoverColor(), Strings.FontPressedColor() })
                button.AddThemeColorOverride(font, color);
            _rows.AddChild(button);
        }
    }

    /// <summary>Надіти зміну з поточної вкладки (-1 — стандартний вигляд).</summary>
    public void SelectWeapon(int SkinId)
    {
        // Save first, because Refresh reads the equipped skin back from Settings2.Shared.
        Settings2.Shared.EquipSkin(SkinId, _weapon);
        Refresh();
        // Invoked after Refresh, so listeners see an already updated view.
        WeaponChanged?.Invoke();
    }
}
