/*
 * Sends a player state snapshot placed six units along the player's yaw and turned to face back at
 * them.
 */
using Godot;
using System;
using Engine;

namespace ShootAndDestroy;

public partial class Main : Node3D
{
	private void SendPlayerState(Game game, bool hasPlayer)
	{
		// Yaw 0 gives offset (0, 0, -6).
		var spawnPos = game.PlayerPosition + new Vector3(-MathF.Sin(game.Yaw), 0f, -MathF.Cos(game.Yaw)) * 6f;
		playerStateSync.Send(new RoomState
		{
			Kind = AppHost.StringTable.StateKind(),
			Position = RoomState.ToFloats(spawnPos),
			Velocity = RoomState.ToFloats(Vector3.Zero),
			Yaw = game.Yaw + MathF.PI,
			pitch = 0f,
			crouch = 0f,
			WeaponSlot = 1,
			alive = hasPlayer,
			Streak = -1,
		});
	}
}
