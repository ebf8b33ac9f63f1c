/*
 * Stores one shop entry as indices; the price and theme key are looked up in CreatureCatalog on
 * every read.
 */
namespace Engine;

public sealed class ShopItem2
{
	public int Level, WeaponIndex;
	public int ThemeIndex, Rarity;
	public int Stock, PriceIndex;

	public int Price => CreatureCatalog.RarityCosts[this.PriceIndex];

	/// <summary>
	/// WeaponIndex must be 0 to 3; any other value throws IndexOutOfRangeException.
	/// </summary>
	public string WeaponName => (new string[] { "shotgun", "pistol", "machinegun", "handcannon" })[this.WeaponIndex];

	public string ThemeKey => CreatureCatalog.Species[this.ThemeIndex].Key;

	public bool IsFeatured;
	public string Label;
}
