/*
 * Runs a one-time spin animation for a batch of prize results. The constructor picks the best
 * prize, builds a 40-cell reel that holds it at WinnerIdx, and builds a hidden result panel: one
 * large preview, or a grid with a summary when there are several results. _Process lays out the
 * reel every frame, eases it from the right edge toward the winner and ticks a sound for each cell
 * that passes the marker. FinishSpin runs once, when time runs out or the skip button is pressed.
 * It hides the reel, fills the result labels and shows the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine;
using Godot;
using StringTable = AppHost.StringTable;

namespace ShootAndDestroy;

public partial class CaseOpenView : ColorRect
{
    /// <summary>
    /// Cell is the horizontal pitch of the reel, so cell i starts at i * 232.
    /// </summary>
    const float CellW = 220, ItemH = 170, Gap = 12, Cell = CellW + Gap;
    /// <summary>
    /// Dur is the spin length in seconds. The winner sits at index 34 of 40, so six filler cells
    /// still follow it on screen when the reel stops.
    /// </summary>
    const float Dur = 6.2f; const int WinnerIdx = 34;

    /// <summary>
    /// Set only by FinishSpin. Once true, _Process only does layout.
    /// </summary>
    public bool Done { get; private set; }

    private readonly Control clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
    private readonly Control reel = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly ColorRect marker = new() { Color = new Color(1, .85f, .3f), MouseFilter = MouseFilterEnum.Ignore };
    private readonly Control result = new();
    private readonly Label nameL = UiFactory.CreateLabel(StringTable.CF(), 26, true);
    private readonly Label infoL = UiFactory.CreateLabel(StringTable.CF(), 16, true);
    private readonly Label handL = UiFactory.CreateLabel(StringTable.CF(), 14, true, UiFactory.FaintColor);
    private readonly Button btn;
    /// <summary>
    /// The reel contents: random fillers, with the winner placed at WinnerIdx.
    /// </summary>
    private readonly List<ShopItem2> items = [];
    private readonly List<(ShopItem2 S, bool D)> results;
    private readonly ShopItem2 winner; private readonly bool wasDup;
    private TextureRect preview;
    /// <summary>
    /// tm is the elapsed spin time. start and end are reel x positions, and start == 0 means not
    /// yet initialised. tick is the last cell index under the marker, and starting at -1 makes the
    /// first frame tick.
    /// </summary>
    private float tm, start, end; private int tick = -1;

    public CaseOpenView(List<(ShopItem2 S, bool D)> results, Action onContinue)
    {
        this.results = results;
        // The winner is the entry with the highest PriceIndex, and the strict > keeps the earliest
        // one on ties. An empty list fails here on results[0].
        int wi = 0; for (int i = 1; i < results.Count; i++) if (results[i].S.PriceIndex > results[wi].S.PriceIndex) wi = i;
        winner = results[wi].S; wasDup = results[wi].D;
        Color = new Color(0, 0, 0, .88f); MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.FullRect);

        // ленту генерируем наперёд: обычный фон, в WinnerIdx — результат
        for (int i = 0; i < 40; i++) items.Add(i == WinnerIdx ? winner : CreatureCatalog.RollCreature());

        AddChild(clip); clip.AddChild(reel);
        // порядок ячеек по близости к победителю: он первым, дальше остальные к краям
        List<int> order = [WinnerIdx, .. Enumerable.Range(0, items.Count).Where(i => i != WinnerIdx).OrderBy(i => Math.Abs(i - WinnerIdx))];
        // Empty cells are placed first, in index order, and their VBoxes are kept so the ordered
        // loop below can fill them.
        var cells = new Control[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            var s = items[i]; var rc = CreatureCatalog.RarityColors[s.PriceIndex];
            var cell = new PanelContainer { Position = new Vector2(i * Cell, 0), Size = new Vector2(CellW, ItemH), MouseFilter = MouseFilterEnum.Ignore };
            var sbx = new StyleBoxFlat { BgColor = rc.Lerp(Colors.Black, .8f), BorderColor = rc };
            sbx.SetCornerRadiusAll(8); sbx.SetBorderWidthAll(2);
            cell.AddThemeStyleboxOverride("panel", sbx);
            var v = UiFactory.CreateVBox(4); cell.AddChild(v); cells[i] = v;
            reel.AddChild(cell);
        }
        foreach (int i in order)
        {
            var rure = new TextureRect { CustomMinimumSize = new Vector2(CellW - 12, 124), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
            cells[i].AddChild(rure);
            var info = UiFactory.CreateLabel(items[i].Label, 12, true); info.ClipText = true;
            info.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            info.CustomMinimumSize = new Vector2(CellW - 16, 0); cells[i].AddChild(info);
            // The callback may arrive after this view has been freed, so it checks that the
            // TextureRect is still valid before setting its texture.
            SkinPreview.Load(items[i], tex => { if (IsInstanceValid(rure)) rure.Texture = tex; });
        }

        AddChild(marker);
        // The skip button calls FinishSpin directly, which ends the spin early.
        btn = UiFactory.CreateButton(StringTable.H(), FinishSpin, 15, false, 160);
        AddChild(btn);
        var cont = UiFactory.CreateButton(StringTable.X(), onContinue, 15, true, 200);

        result.SetAnchorsPreset(LayoutPreset.FullRect);
        result.Visible = false;
        var cc = UiFactory.CreateCenteredContainer(result);
        // Several results get the grid from Multi. A single result gets a large 640x360 preview
        // with the info, name and hand labels that FinishSpin fills in.
        if (results.Count > 1) cc.AddChild(Multi(cont)); else
        {
            // вертикально центрированный крупный превью-скин, под ним инфо и кнопки
            var v = UiFactory.CreateVBox(12); v.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate(StringTable.Jh()), 18, true, UiFactory.FaintColor)));
            v.AddChild(UiFactory.CreateCenterWrapper(SkinPreview.Load(winner, new Vector2(640, 360), out preview)));
            v.AddChild(UiFactory.CreateCenterWrapper(infoL)); v.AddChild(UiFactory.CreateCenterWrapper(nameL)); v.AddChild(UiFactory.CreateCenterWrapper(handL));
            v.AddChild(UiFactory.CreateCenterWrapper(cont));
            cc.AddChild(v);
        }
        AddChild(result);
    }

    /// <summary>
    /// Builds a 5-column grid with one card per result, in the given order, followed by a totals
    /// line.
    /// </summary>
    private Control Multi(Button close)
    {
        var grid = new GridContainer { Columns = 5 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 12);
        foreach (var (s, dup) in results)
        {
            var rc = CreatureCatalog.RarityColors[s.PriceIndex];
            var panel = new PanelContainer { CustomMinimumSize = new Vector2(236, 196) };
            var sbx = new StyleBoxFlat { BgColor = rc.Lerp(Colors.Black, .8f), BorderColor = rc };
            sbx.SetCornerRadiusAll(8); sbx.SetBorderWidthAll(2);
            sbx.ContentMarginTop = sbx.ContentMarginLeft = sbx.ContentMarginRight = 8;
            panel.AddThemeStyleboxOverride("panel", sbx);
            var v = UiFactory.CreateVBox(4); panel.AddChild(v);
            v.AddChild(UiFactory.CreateCenterWrapper(SkinPreview.Load(s, new Vector2(220, 124), out var rure)));
            var nm = UiFactory.CreateLabel(CreatureCatalog.RarityNames[s.PriceIndex] + StringTable.WK() + s.WeaponName + (s.IsFeatured ? StringTable.WK() + Translator.Translate(StringTable.X7()) : StringTable.CF()), 11, true, rc);
            nm.ClipText = true; nm.CustomMinimumSize = new Vector2(220, 0)
                ; nm.HorizontalAlignment = HorizontalAlignment.Center;
            v.AddChild(nm);
            var cond = UiFactory.CreateLabel(s.Label, 13, true); cond.ClipText = true; cond.CustomMinimumSize = new Vector2(220, 0);
            cond.HorizontalAlignment = HorizontalAlignment.Center;
            v.AddChild(cond);
            // A duplicate shows its sell value as Price / 4 using integer division, so 999 gives
            // 249. A new item shows the StringTable.X3() label in green.
            v.AddChild(UiFactory.CreateCenterWrapper(dup ? UiFactory.CreateLabel(Translator.TranslateWithArguments(StringTable.HC(), new object[] { s.Price / 4 }), 12, true, new Color(1, .82f, .3f)) : UiFactory.CreateLabel(StringTable.X3(), 12, true, new Color(.45f, 1f, .5f))));
            grid.AddChild(panel);
        }
        int dupc = results.Count(r => r.D);
        // Sums the same per-card Price / 4 values, so the total always matches the cards shown.
        int spent = results.Where(r => r.D).Sum(r => r.S.Price / 4);
        var v2 = UiFactory.CreateVBox(16);
        v2.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.TranslateWithArguments(StringTable.Nu(), new object[] { results.Count }), 22, true)));
        v2.AddChild(UiFactory.CreateCenterWrapper(grid));
        // The arguments are the new count, the duplicate count and the duplicate total.
        v2.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.TranslateWithArguments(StringTable.No(), new object[] { results.Count - dupc, dupc, spent }), 15, true)));
        v2.AddChild(UiFactory.CreateCenterWrapper(close));
        return v2;
    }

    public override void _Process(double delta)
    {
        // Layout is recomputed every frame so it follows resizes. Nothing runs until the control
        // has a width.
        var sz = Size; if (sz.X <= 0) return;
        // The clip is one cell tall and centred vertically, so only the visible part of the reel
        // is drawn.
        clip.Position = new Vector2(0, sz.Y / 2 - ItemH / 2); clip.Size = new Vector2(sz.X, ItemH);
        marker.Position = new Vector2(sz.X / 2 - 2, sz.Y / 2 - ItemH / 2 - 20); marker.Size = new Vector2(4, ItemH + 40);
        btn.Position = new Vector2(sz.X / 2 - 80, sz.Y / 2 + ItemH / 2 + 59);
        if (Done) return;
        if (start == 0)
        {
            // The reel starts just off the right edge and ends with the winner's centre under the
            // marker at sz.X / 2, shifted by up to ±0.35 cells (about ±77 px). For a width of
            // 1920: start = 1920, end = 960 - 7888 - 110 = -7038, plus the jitter. The jitter
            // stays under half a cell (110 px), so the marker always lands inside the winner's
            // cell.
            start = sz.X; end = sz.X / 2 - WinnerIdx * Cell - CellW / 2 + ((float)Random.Shared.NextDouble() * .7f - .35f) * CellW; tm = 0;
        }
        tm += (float)delta;
        float k = Math.Min(1, tm / Dur);
        // Quartic ease-out. At k = 0.5, e = 0.9375, so about 94% of the distance is covered in the
        // first half of the spin.
        float e = 1 - MathF.Pow(1 - k, 4); // быстро -> медленно
        reel.Position = new Vector2(start + (end - start) * e, 0);
        // This is the cell offset under the marker. The division truncates toward zero, and each
        // change of the value plays one tick.
        int t = (int)((sz.X / 2 - reel.Position.X) / Cell);
        if (t != tick) { tick = t; AudioSystem.Instance?.PlayClip(StringTable.S(), Bus.UI, .22f); }
        // Once k reaches 1, the reel is exactly at end, so the result is shown.
        if (k >= 1) FinishSpin();
    }

    public void FinishSpin()
    {
        // The Done guard makes repeat calls from the button and from _Process harmless.
        if (Done) return; Done = true;
        clip.Visible = marker.Visible = btn.Visible = false;
        nameL.Text = winner.Label;
        infoL.Text = CreatureCatalog.RarityNames[winner.PriceIndex] + StringTable.WK() + winner.WeaponName + (winner.IsFeatured ? StringTable.WK() + Translator.Translate(StringTable.X7()) : StringTable.CF());
        infoL.AddThemeColorOverride("font_color", CreatureCatalog.RarityColors[winner.PriceIndex]);
        // The background becomes the winner's rarity colour, darkened 85%, at alpha 0.94.
        Color = CreatureCatalog.RarityColors[winner.PriceIndex].Lerp(Colors.Black, .85f) with { A = .94f };
        // A duplicate shows its Price / 4 sell value. A new item shows the StringTable.Qd() text.
        handL.Text = wasDup ? Translator.TranslateWithArguments(StringTable.L9(), new object[] { winner.Price / 4 }) : Translator.Translate(StringTable.Qd());
        // PriceIndex 3 and higher plays the StringTable.OF() clip, and lower ranks play
        // StringTable.O1().
        result.Visible = true; AudioSystem.Instance?.PlayClip(winner.PriceIndex >= 3 ? StringTable.OF() : StringTable.O1(), Bus.UI, 1);
    }
}
