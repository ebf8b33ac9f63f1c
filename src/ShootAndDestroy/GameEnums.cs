/*
 * The small enums that the game's files share: the player's actions, the tools in hand, the
 * weapons, hit zones, pickups, audio buses, settings changes, shop goods and the app's screens.
 * Their names and orders come from their callers (switches, saved key names, stored ints).
 */
namespace ShootAndDestroy;

/// <summary>An action the player binds to a key; key bindings are stored by its name.</summary>
public enum GameAction
{
	Forward, Back, Left, Right, Sprint, Crouch, Jump, Walk, Reload, Fire, Aim,
	Weapon1, Weapon2, Weapon3, Weapon4, Inspect, Knife, Grenade, Thermal, Light, Drone, View, Slide,
}

/// <summary>What the player holds: the gun first, so a new round starts with it.</summary>
public enum Tool { Gun, Knife, Grenade, Thermal, Drone }

/// <summary>The four guns in WeaponStats.Presets order; (WeaponID)(-1) stands for none.</summary>
public enum WeaponID { M4, AK, Glock, M24 }

/// <summary>The part of a body a shot hits.</summary>
public enum Zone { Head, Torso, Limb }

/// <summary>What a pickup gives.</summary>
public enum PickupKind { Health, Ammo, Coins }

/// <summary>The audio buses; each bus is named by ToString.</summary>
public enum Bus { Gun, Hit, Foot, Breath, Ambient, UI }

/// <summary>Which group of settings changed, so only that group is applied again.</summary>
public enum SettingsChange { Graphics, Map, Audio, Crosshair, Gameplay, Controls, Skin, Fullscreen }

/// <summary>The goods sold in the shop between rounds.</summary>
public enum ShopItem { Grenade, Magazine, Thermal, Drone }

/// <summary>The screen or mode that Main is in.</summary>
public enum AppState { Boot, Warning, Title, Playing, Paused, Shop, Settings, Guide, Replay }
