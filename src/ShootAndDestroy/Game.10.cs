/*
 * Lazily yields each live 3D node in the round: enemy and corpse roots with their held weapon and
 * temporary node, then the player's root, debris and the drone.
 */
using App.Avatars;
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ShootAndDestroy;

public sealed partial class Game : Node3D
{
	public enum RoundState { Active, Cleared, Intermission }

	private IEnumerable<Node3D> EnumerateChildrenX()
	{
		foreach (var e in ((IEnumerable<Humanoid>)Enemies).Concat(Corpses))
		{
			yield return e.Root;
			// A null check alone still passes nodes Godot has already freed, so IsInstanceValid is
			// also required before yielding them.
			if (e.HeldWeapon != null && GodotObject.IsInstanceValid(e.HeldWeapon)) yield return e.HeldWeapon;
			if (e.Temporary != null && GodotObject.IsInstanceValid(e.Temporary)) yield return e.Temporary;
		}
		if (PlayerActor != null)
			yield return PlayerActor.Root;
		foreach (var d in Debris2)
			if (GodotObject.IsInstanceValid(d.Node)) yield return d.Node;
		if (DroneNode != null && GodotObject.IsInstanceValid(DroneNode))
			yield return DroneNode;
	}
}
