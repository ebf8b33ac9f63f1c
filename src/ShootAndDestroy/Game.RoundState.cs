/*
 * The round's states: a round in play, a cleared round counting down, and the pause between
 * rounds.
 */
using App.Avatars;
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ShootAndDestroy;

public sealed partial class Game : Node3D
{
	public enum RoundState { Active, Cleared, Intermission }
}
