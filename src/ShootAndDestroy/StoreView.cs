/*
 * Builds a full-screen store overlay and keeps it in step with the shared Settings2 record. Build
 * tears down and recreates every child control for the current day, filling _cards and
 * _gambleButtons; RefreshState then walks those lists to update labels and button enablement from
 * the coin balance and the owned set. _Process ticks into RefreshClock about once a second, which
 * either redraws the countdown or, when the day number changes, rebuilds the whole view.
 * Purchases, box draws and redeems all spend or grant through Settings2.Shared, refresh the view,
 * and raise PurchaseCompleted; bulk draws also set _resolving, which disables the box buttons
 * until UnlockBulk runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine;
using Godot;
using StringTable = AppHost.StringTable;

namespace ShootAndDestroy;

/// <summary>Full-screen weapon store: the day's gun cards, mystery boxes, and a promo-code field.</summary>
public partial class StoreView : ColorRect
{
	private static readonly Color Gold = new(1f, 0.82f, 0.3f);
	private readonly Label _coinsLabel = UiFactory.CreateLabel(StringTable.aI(), 20, true, Gold);
	private readonly Label _dayLabel = UiFactory.CreateLabel(StringTable.aI(), 13, true, UiFactory.FaintColor);
	private readonly Label _redeemStatus = UiFactory.CreateLabel(StringTable.aI(), 13, true, UiFactory.FaintColor);
	private readonly Label _gambleResult = UiFactory.CreateLabel(StringTable.aI(), 13, true, UiFactory.FaintColor);
	/// <summary>
	/// One entry per card made by Card, so RefreshState can update ownership text and buy
	/// enablement without rebuilding; Build clears it before repopulating so entries for freed
	/// buttons do not linger.
	/// </summary>
	private readonly List<(ShopItem2 Gun, Button Buy, Label State)> _cards = new();
	/// <summary>
	/// Filled by Build with the three box buttons, in the order 1, 5 and 10 draws; RefreshState
	/// enables or disables them all together.
	/// </summary>
	private readonly List<Button> _gambleButtons = new();
	private readonly Action _back;
	private LineEdit _redeemInput;
	private HBoxContainer _choiceRow;
	private Button _choiceGun;
	/// <summary>
	/// Accumulates frame deltas in seconds; _Process resets it to zero once it reaches one.
	/// </summary>
	private double _clock;
	/// <summary>
	/// Set after a bulk roll and cleared only by UnlockBulk; while true, RollBulk returns at once
	/// and RefreshState keeps the box buttons disabled.
	/// </summary>
	private bool _resolving;
	/// <summary>
	/// Day number the current daily selection was built for; RefreshClock compares the live value
	/// with it to detect the rollover.
	/// </summary>
	private int _liveDay = CreatureCatalog.DaysSinceEpoch(null);
	/// <summary>
	/// Raised after a successful buy or bulk roll and after every Redeem and ResolveChoice, but not
	/// after a rejected buy, a failed roll or DismissChoice.
	/// </summary>
	public Action PurchaseCompleted;
	/// <summary>Fired after a bulk roll with each drawn gun and whether it was already owned.</summary>
	public Action<List<(ShopItem2 Gun, bool Disposable)>> BulkRolled;

	/// <summary>
	/// The back callback is stored and run by Back. The view dims the screen with 70% opaque black,
	/// fills its parent, then builds and draws the countdown at once so the label is filled before
	/// the first one-second tick.
	/// </summary>
	public StoreView(Action back)
	{
		_back = back;
		Color = new Color(0f, 0f, 0f, 0.7f);
		SetAnchorsPreset(LayoutPreset.FullRect);
		Build();
		RefreshClock();
	}

	/// <summary>
	/// Builds one gun card and registers it in _cards. The tint comes from RarityColors indexed by
	/// PriceIndex. The daily flag, true only for the first card in Build, raises the border alpha
	/// from 0.4 to 0.9, the width from 1 to 2, and prefixes the rarity line. The buy button closes
	/// over gun, so each click buys that card's item; the ownership label is left for RefreshState
	/// to fill.
	/// </summary>
	private Control Card(ShopItem2 gun, bool daily)
	{
		Color tint = CreatureCatalog.RarityColors[gun.PriceIndex];
		PanelContainer panel = new() { CustomMinimumSize = new Vector2(264f, 262f) };
		var style = new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.05f), BorderColor = new Color(tint, daily ? 0.9f : 0.4f) };
		style.SetCornerRadiusAll(10);
		style.SetBorderWidthAll(daily ? 2 : 1);
		style.ContentMarginLeft = style.ContentMarginTop = style.ContentMarginRight = style.ContentMarginBottom = 12;
		panel.AddThemeStyleboxOverride(StringTable.aCG(), style);
		VBoxContainer box = UiFactory.CreateVBox(6);
		panel.AddChild(box);
		box.AddChild(SkinPreview.Load(gun, new Vector2(240f, 135f), out _));
		box.AddChild(UiFactory.CreateLabel(gun.Label, 14, true));
		box.AddChild(UiFactory.CreateLabel((daily ? StringTable.aCg() + Translator.Translate(StringTable.kB()) + StringTable.BW() : StringTable.aI()) + CreatureCatalog.RarityNames[gun.PriceIndex] + StringTable.aCH() + gun.WeaponName, 12, true, tint));
		Label ownership = UiFactory.CreateLabel(StringTable.aI(), 12, true, UiFactory.FaintColor);
		box.AddChild(ownership);
		Button buy = UiFactory.CreateButton(gun.Price + StringTable.YE() + Translator.Translate(StringTable.kc()), () => BuyItem(gun), 14, true, 240f, 32f);
		box.AddChild(buy);
		_cards.Add((gun, buy, ownership));
		return panel;
	}

	/// <summary>
	/// Rebuilds the entire view. It can run again on a day change because it first detaches and
	/// frees the existing children and clears both lists.
	/// </summary>
	private void Build()
	{
		// The shared labels are reused across builds, so they leave the old tree before it is freed.
		foreach (Label reused in new[] { _coinsLabel, _dayLabel, _redeemStatus, _gambleResult })
		{
			reused.GetParent()?.RemoveChild(reused);
		}
		foreach (Node child in GetChildren())
		{
			// RemoveChild detaches the old control immediately; QueueFree alone would leave it in
			// the tree until the end of the frame, beside the new layout.
			RemoveChild(child);
			child.QueueFree();
		}
		_cards.Clear();
		_gambleButtons.Clear();
		SkinPreview.A();
		CenterContainer center = UiFactory.CreateCenteredContainer(this);
		PanelContainer page = UiFactory.CreateCardPanel(28);
		center.AddChild(page);
		VBoxContainer column = UiFactory.CreateVBox(16);
		page.AddChild(column);

		// Top row: title, coins, countdown.
		HBoxContainer top = UiFactory.CreateHBox(30);
		top.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.kE()), 30, true));
		top.AddChild(_coinsLabel);
		top.AddChild(_dayLabel);
		_coinsLabel.SizeFlagsVertical = _dayLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		column.AddChild(UiFactory.CreateCenterWrapper(top));

		// Index 0 is the only card built with the daily highlight; the grid lays the cards out
		// three per row.
		List<ShopItem2> daily = CreatureCatalog.PickDailySelection(_liveDay, 30);
		GridContainer grid = new() { Columns = 3 };
		grid.AddThemeConstantOverride(StringTable.aCh(), 14);
		grid.AddThemeConstantOverride(StringTable.aCI(), 14);
		for (int index = 0; index < daily.Count; index++)
		{
			grid.AddChild(Card(daily[index], index == 0));
		}
		// The grid shows in a fixed 838×540 area that scrolls only vertically.
		ScrollContainer scroller = new() { CustomMinimumSize = new Vector2(838f, 540f), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		scroller.AddChild(grid);

		// Right column: mystery boxes.
		string odds = string.Join(StringTable.co(), Enumerable.Range(0, 5).Select(rarity => CreatureCatalog.RarityNames[rarity] + StringTable.YE() + $"{(int)Math.Round(CreatureCatalog.RarityWeights[rarity] * 100)}" + StringTable.aas()));
		VBoxContainer right = UiFactory.CreateVBox(10);
		right.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.kf()), 20, true));
		right.AddChild(UiFactory.CreateWrappedLabel(Translator.TranslateWithArguments(StringTable.kH(), new object[] { CreatureCatalog.All.Count }) + StringTable.aCi() + odds + StringTable.aCi() + Translator.Translate(StringTable.ki()), 12, 260f, UiFactory.FaintColor));
		// The prices shown (500, 2500, 5000) are literals that match 500 × draws in RollBulk, so
		// they must change together with that cost.
		Button openFree = UiFactory.CreateButton(Translator.TranslateWithArguments(StringTable.kK(), new object[] { 500 }), () => RollBulk(1), 15, true, 260f, 40f);
		Button openFive = UiFactory.CreateButton(Translator.TranslateWithArguments(StringTable.kl(), new object[] { 2500 }), () => RollBulk(5), 14, false, 260f, 34f);
		Button openTen = UiFactory.CreateButton(Translator.TranslateWithArguments(StringTable.kN(), new object[] { 5000 }), () => RollBulk(10), 14, false, 260f, 34f);
		_gambleButtons.AddRange(new[] { openFree, openFive, openTen });
		foreach (Button box in _gambleButtons)
		{
			right.AddChild(box);
		}
		right.AddChild(_gambleResult);
		HBoxContainer body = UiFactory.CreateHBox(24);
		body.AddChild(scroller);
		body.AddChild(right);
		column.AddChild(body);

		// Promo code row.
		_redeemInput = new LineEdit { PlaceholderText = Translator.Translate(StringTable.LE()), CustomMinimumSize = new Vector2(260f, 32f), MaxLength = 64 };
		_redeemInput.AddThemeFontSizeOverride(StringTable.vv(), 15);
		_redeemInput.TextSubmitted += _ => Redeem();
		HBoxContainer promo = UiFactory.CreateHBox(10);
		Label promoLabel = UiFactory.CreateLabel(Translator.Translate(StringTable.LH()), 14, true);
		promoLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		promo.AddChild(promoLabel);
		promo.AddChild(_redeemInput);
		promo.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.Lf()), Redeem, 14, false, 120f, 32f));
		_redeemStatus.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		promo.AddChild(_redeemStatus);
		column.AddChild(promo);

		// Redeem choice row.
		_choiceRow = UiFactory.CreateHBox(10);
		Label choiceLabel = UiFactory.CreateLabel(Translator.Translate(StringTable.LR()), 14, true);
		choiceLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		_choiceRow.AddChild(choiceLabel);
		_choiceGun = UiFactory.CreateButton(StringTable.aI(), () => ResolveChoice(false), 14, true, 170f, 32f);
		_choiceRow.AddChild(_choiceGun);
		_choiceRow.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.Lv()), () => ResolveChoice(true), 14, true, 170f, 32f));
		_choiceRow.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.LX()), DismissChoice, 13, false, 120f, 32f));
		_choiceRow.Visible = false;
		column.AddChild(_choiceRow);
		column.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.lb()), 12, false, UiFactory.FaintColor));
		column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Translate(StringTable.fM()), Back, 15, false, 200f, 36f)));
		// Fills the coin label and card states for the controls just created.
		RefreshState();
	}

	public override void _Process(double delta)
	{
		_clock += delta;
		if (_clock >= 1d)
		{
			_clock = 0d;
			RefreshClock();
		}
	}

	/// <summary>Tick: rebuild at the day rollover, else just the countdown label.</summary>
	private void RefreshClock()
	{
		// A changed day number rebuilds everything, which picks a new daily selection. Build does
		// not redraw the countdown, so it updates on the next tick.
		int day = CreatureCatalog.DaysSinceEpoch(null);
		if (day != _liveDay)
		{
			_liveDay = day;
			Build();
			return;
		}
		// Seconds until GetTomorrow, floored at 0. For 3725 s the parts are 3725/3600 = 1, 3725/60
		// % 60 = 2 and 3725 % 60 = 5. Hours are not taken modulo 24.
		int seconds = Math.Max(0, (int)(CreatureCatalog.GetTomorrow(null) - DateTime.Now).TotalSeconds);
		_dayLabel.Text = Translator.Translate(StringTable.Li()) + StringTable.YE() + (seconds / 3600).ToString(StringTable.DN()) + StringTable.Dn() + (seconds / 60 % 60).ToString(StringTable.DN()) + StringTable.Dn() + (seconds % 60).ToString(StringTable.DN());
	}

	/// <summary>Refresh the coin balance and per-card ownership/buy state.</summary>
	public void RefreshState()
	{
		Settings2 data = Settings2.Shared;
		_coinsLabel.Text = Translator.Translate(StringTable.LK()) + StringTable.BW() + data.Coins;
		foreach ((ShopItem2 gun, Button buy, Label state) in _cards)
		{
			// Ownership is keyed by gun.Level. Buy is enabled only for an unowned gun the balance
			// can cover. Box buttons depend only on _resolving, because RollBulk checks coins
			// itself.
			bool owned = data.Owned.Contains(gun.Level);
			state.Text = owned ? Translator.Translate(StringTable.LL()) : StringTable.aI();
			UiFactory.SetButtonEnabled(buy, !owned && data.Coins >= gun.Price);
		}

		foreach (Button box in _gambleButtons)
		{
			UiFactory.SetButtonEnabled(box, !_resolving);
		}
	}

	/// <summary>Buy a daily gun with coins; duplicates are rejected.</summary>
	public void BuyItem(ShopItem2 gun)
	{
		Settings2 data = Settings2.Shared;
		_redeemInput?.ReleaseFocus();
		// The ownership check comes first, so an owned gun never reaches TrySpendCoins. On either
		// failure a clip plays and nothing changes.
		if (data.Owned.Contains(gun.Level) || !data.TrySpendCoins(gun.Price))
		{
			AudioSystem.Instance?.PlayClip(StringTable.K(), Bus.UI, 0.8f);
			return;
		}
		// The skin is added and saved before the view refreshes and listeners are told.
		data.AddSkin(gun.Level);
		data.Save(true);
		AudioSystem.Instance?.PlayClip(StringTable.v(), Bus.UI, 0.8f);
		RefreshState();
		PurchaseCompleted?.Invoke();
	}

	/// <summary>Buy <paramref name="draws"/> mystery boxes (cost × draws): each draw rolls a gun;
	/// a gun already owned pays out a quarter of its price instead.</summary>
	public void RollBulk(int draws)
	{
		_redeemInput?.ReleaseFocus();
		if (_resolving)
		{
			return;
		}
		// Draws are clamped to 1 to 10: 0 becomes 1 draw costing 500, and 12 becomes 10 draws
		// costing 5000.
		int count = Math.Clamp(draws, 1, 10);
		Settings2 data = Settings2.Shared;
		// Coins leave the account at press time.
		if (!data.TrySpendCoins(500 * count))
		{
			_gambleResult.Text = Translator.Translate(StringTable.Lm());
			AudioSystem.Instance?.PlayClip(StringTable.K(), Bus.UI, 0.8f);
			return;
		}
		_gambleResult.Text = StringTable.aI();
		var results = new List<(ShopItem2 Gun, bool Disposable)>();
		for (int index = 0; index < count; index++)
		{
			ShopItem2 gun = CreatureCatalog.RollCreature();
			bool duplicate = data.Owned.Contains(gun.Level);
			if (duplicate)
			{
				// The refund is a quarter of the price with integer division: a 1000 price returns
				// 250, and a price below 4 returns 0.
				data.AddCoins(gun.Price / 4);
			}
			else
			{
				data.AddSkin(gun.Level);
			}

			data.RecordCaseOpened();
			results.Add((gun, duplicate));
		}

		// Saved once after all draws. _resolving is set before RefreshState so the box buttons
		// come back disabled, and BulkRolled fires last with every draw in order.
		data.Save(true);
		_resolving = true;
		RefreshState();
		PurchaseCompleted?.Invoke();
		BulkRolled?.Invoke(results);
	}

	/// <summary>
	/// The only place _resolving is cleared; until it runs, every RollBulk returns without
	/// spending.
	/// </summary>
	public void UnlockBulk()
	{
		_resolving = false;
		RefreshState();
	}

	/// <summary>Redeem the entered code and display the result.</summary>
	private void Redeem()
	{
		// Hidden first so an earlier pending choice does not stay on screen when this code gives a
		// different result.
		_choiceRow.Visible = false;
		(Settings2.RedeemKind kind, int amount) = Settings2.Shared.Redeem(_redeemInput.Text);
		// The amount is shown only for Ok and Choice; every other kind shows a fixed message, and
		// unknown kinds fall to default.
		switch (kind)
		{
			case Settings2.RedeemKind.Ok:
				_redeemStatus.Text = Translator.TranslateWithArguments(StringTable.LO(), new object[] { amount });
				_redeemStatus.AddThemeColorOverride(StringTable.aBN(), new Color(0.5f, 1f, 0.5f));
				AudioSystem.Instance?.PlayClip(StringTable.v(), Bus.UI, 1f);
				break;
			case Settings2.RedeemKind.Choice:
				_choiceGun.Text = Translator.TranslateWithArguments(StringTable.LU(), new object[] { amount });
				_choiceRow.Visible = true;
				_redeemStatus.Text = Translator.Translate(StringTable.Ls());
				_redeemStatus.AddThemeColorOverride(StringTable.aBN(), UiFactory.FaintColor);
				break;
			case Settings2.RedeemKind.Used:
				_redeemStatus.Text = Translator.Translate(StringTable.Lp());
				_redeemStatus.AddThemeColorOverride(StringTable.aBN(), UiFactory.FaintColor);
				break;
			case Settings2.RedeemKind.Invalid:
				_redeemStatus.Text = Translator.Translate(StringTable.lP());
				_redeemStatus.AddThemeColorOverride(StringTable.aBN(), UiFactory.AccentColor);
				break;
			default:
				_redeemStatus.Text = Translator.Translate(StringTable.lq());
				_redeemStatus.AddThemeColorOverride(StringTable.aBN(), UiFactory.FaintColor);
				break;
		}

		// The field is cleared and loses focus whatever the outcome.
		_redeemInput.Text = StringTable.aI();
		_redeemInput.ReleaseFocus();
		RefreshState();
		PurchaseCompleted?.Invoke();
	}

	/// <summary>Settle a pending redeem choice and show what it awarded.</summary>
	private void ResolveChoice(bool gun)
	{
		// No value means nothing was pending, shown with the same message as an already used code.
		// Otherwise a non-null awarded gun is named; a null one means the coin amount is shown.
		_choiceRow.Visible = false;
		(int, ShopItem2)? outcome = Settings2.Shared.ResolveChoice(gun);
		if (!outcome.HasValue)
		{
			_redeemStatus.Text = Translator.Translate(StringTable.Lp());
			_redeemStatus.AddThemeColorOverride(StringTable.aBN(), UiFactory.FaintColor);
		}
		else
		{
			(int coins, ShopItem2 awarded) = outcome.Value;
			_redeemStatus.Text = awarded != null
				? Translator.TranslateWithArguments(StringTable.lA(), new object[] { awarded.Label, awarded.WeaponName })
				: Translator.TranslateWithArguments(StringTable.LO(), new object[] { coins });
			_redeemStatus.AddThemeColorOverride(StringTable.aBN(), new Color(0.5f, 1f, 0.5f));
			AudioSystem.Instance?.PlayClip(StringTable.v(), Bus.UI, 1f);
		}

		RefreshState();
		PurchaseCompleted?.Invoke();
	}

	/// <summary>Dismiss the pending redeem choice.</summary>
	private void DismissChoice()
	{
		_choiceRow.Visible = false;
		Settings2.Shared.CancelChoice();
		_redeemStatus.Text = Translator.Translate(StringTable.Ly());
		_redeemStatus.AddThemeColorOverride(StringTable.aBN(), UiFactory.FaintColor);
	}

	/// <summary>
	/// Runs the callback given to the constructor after calling SkinPreview.A.
	/// </summary>
	private void Back()
	{
		SkinPreview.A();
		_back();
	}
}
