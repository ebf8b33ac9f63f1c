/*
 * Builds a modal shop card with four item cells, each with a title, blurb, price, status line and
 * buy button, plus a coin line and a summary line over the game's stocks. The constructor pairs
 * each item with its button and status label in _rows, and Refresh then rewrites every label and
 * button state from the Game fields. A buy click goes through PurchaseItem to Game.TryPurchase and
 * always ends in Refresh, so the view never keeps its own copy of coins or stock. The close and
 * optional gift buttons only call the actions passed in.
 */
using System;
using System.Collections.Generic;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>
/// Modal shop overlay. Lists the purchasable items with their prices,
/// reflects the game's current state and forwards buy requests to the game.
/// </summary>
public partial class ShopView : ColorRect
{
    private static readonly Color GoldTitle = new(1f, 0.82f, 0.3f);
    private readonly Game     _game;
    /// <summary>
    /// Only Refresh writes this label, so after a change to coins made outside the shop it stays
    /// stale until Refresh runs again.
    /// </summary>
    private readonly Label    _coinsLabel = UiFactory.CreateLabel("", 26, true, GoldTitle);
    private readonly Label    _statusLabel = UiFactory.CreateLabel("", 13, false, UiFactory.FaintColor);
    /// <summary>
    /// Each tuple ties an item to its button and status label so Refresh can update cells without
    /// searching the node tree. It is filled once, in the order of the items array.
    /// </summary>
    private readonly List<(ShopItem Item, Button Btn, Label Status)> _rows = [];

    public ShopView(Game game, Action onOpenAnimal, Action? onGift = null)
    {
        _game = game;
        // An alpha of 0.6 dims the game while keeping it visible behind the shop.
        Color = new Color(0, 0, 0, 0.6f);
        SetAnchorsPreset(LayoutPreset.FullRect);

        var center = UiFactory.CreateCenteredContainer(this);
        var card   = UiFactory.CreateCardPanel(40);
        center.AddChild(card);

        var box = UiFactory.CreateVBox(14, BoxContainer.AlignmentMode.Begin);
        card.AddChild(box);

        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("shop.title"), 30, true, null)));
        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate($"shop.cost({game.Stats.Sector})"), 13, false, UiFactory.FaintColor)));
        box.AddChild(UiFactory.CreateCenterWrapper(_coinsLabel));
        box.AddChild(UiFactory.CreateCenterWrapper(_statusLabel));

        box.AddChild(UiFactory.CreateSpacer(12));

        // The order of this array sets the left-to-right order of the cells and of _rows.
        var items = new (ShopItem item, string title, string blurb)[]
        {
            (ShopItem.Grenade,   Translator.Translate("shop.grenade"),     Translator.Translate("shop.grenade_desc")),
            (ShopItem.Magazine,  Translator.Translate("shop.magazine"),    Translator.Translate("shop.magazine_desc")),
            (ShopItem.Thermal,   Translator.Translate("shop.thermal"),     Translator.Translate("shop.thermal_desc")),
            (ShopItem.Drone,     Translator.Translate("shop.drone"),       Translator.Translate("shop.drone_desc")),
        };

        var rowsHost = UiFactory.CreateHBox(18);
        foreach (var (item, title, blurb) in items)
        {
            var cell = UiFactory.CreateColorPanel(new Color(1f, 1f, 1f, 0.06f), 10, 20);
            cell.CustomMinimumSize = new Vector2(250, 250);

            var cellBox = UiFactory.CreateVBox(10, BoxContainer.AlignmentMode.Begin);
            cell.AddChild(cellBox);

            cellBox.AddChild(UiFactory.CreateLabel(title, 18, true, null));
            cellBox.AddChild(UiFactory.CreateWrappedLabel(blurb, 12, 210f, UiFactory.FaintColor));
            // The price is read once here, while Refresh calls the same Game.GetShopPrice for its
            // enabled check, so the shown price and the affordability test agree.
            cellBox.AddChild(UiFactory.CreateLabel(Translator.Translate($"{Game.GetShopPrice(item)} shop.price"), 20, true, GoldTitle));

            var status = UiFactory.CreateLabel("", 12, true, new Color(1f, 1f, 1f, 0.75f));
            cellBox.AddChild(status);

            // The expanding filler takes the spare height and pushes each buy button to the bottom
            // of its 250-high cell, whatever the length of the blurb.
            var filler = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            cellBox.AddChild(filler);

            // In C# each foreach pass has its own item variable, so each lambda buys the item of
            // its own cell.
            var btn = UiFactory.CreateButton(Translator.Translate("shop.buy"), () => PurchaseItem(item), 15, true, 210, 38, false);
            cellBox.AddChild(btn);

            _rows.Add((item, btn, status));
            rowsHost.AddChild(cell);
        }
        box.AddChild(rowsHost);

        box.AddChild(UiFactory.CreateSpacer(16));
        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Translate($"shop.close({game.Stats.Sector})"), onOpenAnimal, 18, true, 360, 0, false)));

        // Checked once at construction. With a callback and four hazards there is no gift button,
        // and it does not appear later if more hazards are added while the shop is open.
        if (onGift != null && game.Hazards.Count > 4)
        {
            box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Translate("shop.gift"), onGift, 14, false, 360, 34, false)));
        }

        // Fills the empty coin, summary and status labels and sets button states before the shop
        // is first shown.
        Refresh();
    }

    /// <summary>Forwards to the game, then refreshes status/affordability.</summary>
    public void PurchaseItem(ShopItem item)
    {
        // A refused purchase only plays a short UI sound at 0.8, and the ?. skips it when no
        // AudioSystem instance exists. Refresh runs on both outcomes.
        if (!_game.TryPurchase(item))
        {
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.N(), Bus.UI, 0.8f);
        }

        Refresh();
    }

    public void Refresh()
    {
        _coinsLabel.Text = Translator.Translate($"shop.coins {_game.Coins}");
        _statusLabel.Text = Translator.Translate($"shop.status {_game.Ammo2} / {_game.GrenadeCount} / {(_game.HasThermal ? Translator.Translate("shop.yes") : Translator.Translate("shop.no"))} / {(_game.DroneReady ? Translator.Translate("shop.yes") : Translator.Translate("shop.no"))} / {(int)_game.Health}");

        foreach (var (item, btn, status) in _rows)
        {
            // The default arm covers Drone and any other ShopItem value, showing the bought or
            // not-bought text from DroneReady.
            string line = item switch
                          {
                              ShopItem.Grenade    => Translator.Translate($"shop.your {_game.GrenadeCount}"),
                              ShopItem.Magazine   => Translator.Translate($"shop.magazine_status({_game.Ammo2})"),
                              ShopItem.Thermal    => _game.HasThermal ? Translator.Translate("shop.bought") : Translator.Translate("shop.not_bought"),
                              _                   => _game.DroneReady ? Translator.Translate("shop.bought") : Translator.Translate("shop.not_bought"),
                          };
            status.Text = line;

            // A button is enabled only if coins cover the price and the item is not a one-time buy
            // already owned. For example, 40 coins against a price of 50 disables it, and Thermal
            // stays disabled once HasThermal is true, whatever the coins.
            bool enabled = _game.Coins >= Game.GetShopPrice(item) &&
                           !(item == ShopItem.Thermal && _game.HasThermal) &&
                           !(item == ShopItem.Drone   && _game.DroneReady);
            UiFactory.SetButtonEnabled(btn, enabled);
        }
    }
}
