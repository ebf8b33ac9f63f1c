/*
 * Immutable records pairing a theme's key, name and tier with its colour palettes.
 */
using Godot;

namespace Engine;

public sealed record ThemePalette(string Name, Vector3 Glow, Vector3 Second, Vector3 Base);

public sealed record ThemeDefinition(string Key, string Name, int Tier, ThemePalette[] Palettes);
