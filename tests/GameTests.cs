// The round's engine-free parts: what the shop between rounds charges for each item.
using Xunit;

namespace ShootAndDestroy.Tests;

public class GameTests
{
    [Fact]
    public void ShopChargesEachItemItsOwnPrice()
    {
        Assert.Equal(50, Game.GetShopPrice(ShopItem.Grenade));
        Assert.Equal(20, Game.GetShopPrice(ShopItem.Magazine));
        Assert.Equal(200, Game.GetShopPrice(ShopItem.Thermal));
        Assert.Equal(500, Game.GetShopPrice(ShopItem.Drone));
    }
}
