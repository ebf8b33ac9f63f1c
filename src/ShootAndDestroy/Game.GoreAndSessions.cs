/*
 * Builds and animates the gore from lethal hits and manages networked match sessions. AttachRig
 * opens a chest wound with a beating heart and ribs, while SpawnFragment and SpawnDebris tear off
 * a limb or the head. Each leaves a stump from CreateCylinder and puts the torn piece in Debris2.
 * UpdateDebris then moves those pieces every frame and pulses each enemy's Pivot heart.
 * BeginSession, EndSession and DetachSession bind or release Match and rebuild the Players table,
 * whose remote avatars come from CreatePlayer.
 */
using Godot;
using System;
using System.Collections.Generic;
using AppHost;
using Engine;
using App.Avatars;

namespace ShootAndDestroy;
public sealed partial class Game : Node3D
{
	/// <summary>
	/// With no match this is false rather than null.
	/// </summary>
	public bool NetFrozen => Match?.Frozen ?? false;
	public bool IsNet => Match != null;
	/// <summary>
	/// Finds where the hit landed on the torso, then builds the wound, heart and ribs at that point
	/// as torso children, so they follow the body from then on.
	/// </summary>
	private void AttachRig(Humanoid humanoid, Vector3 hitPoint, Vector3 direction)
	{
		Node3D torso = humanoid.Torso;
		Vector3 local = ToLocal(torso, hitPoint);
		// Keeps the wound inside the torso's vertical band. A hit at local Y 0.5 is placed at
		// 0.42.
		float height = MathHelper.Clamp(local.Y, 0.22f, 0.42f);
		// Scales X and Z by the torso's half-widths to get an outward direction on an ellipse. For
		// example, a hit at local (0.1, 0.5, 0) gives normal (1,0,0) and an unarmored anchor of
		// (0.2, 0.42, 0).
		Vector3 normal = Vec3(local.X / 0.2f, 0f, local.Z / 0.17f);
		// A hit on the torso's vertical axis has no horizontal direction, so it falls back to
		// local +Z before normalizing.
		if (normal.Length() < 0.001f) normal = Vec3(0f, 0f, 1f);
		normal = normal.Normalized();
		bool armored = humanoid.SecondaryMesh is not null && humanoid.SecondaryMesh.Visible;
		// When SecondaryMesh is visible the surface is wider, so the anchor moves out to the
		// larger radii.
		Vector3 anchor = Vec3(normal.X * (armored ? 0.226f : 0.2f), height, normal.Z * (armored ? 0.19f : 0.175f));
		Quaternion rotation = MathHelper.RotationBetween(Vector3.Up, normal);
		{
			Vector3 side = Vector3.Up.Cross(normal).Normalized();
			// The ember disc sits 0.03 inside the surface and is flattened along the normal to
			// form the open wound.
			MeshInstance3D wound = CreateMeshInstance(CreateSphere(0.065f, PresetMaterials.Ember, 8), anchor - normal * 0.03f);
			wound.Quaternion = rotation;
			wound.Scale = Vec3(1.1f, 0.35f, 1.25f);
			torso.AddChild(wound);
			CreateExplosion(torso, anchor - normal * 0.002f, normal, 0.068f);
			MeshInstance3D heart = CreateMeshInstance(CreateSphere(0.034f, PresetMaterials.Blood, 20), anchor - normal * 0.03f + Vec3(0f, 0.01f, 0f));
			heart.Scale = Vec3(1f, 1.25f, 0.9f);
			heart.Quaternion = new Quaternion(normal, 0.4f);
			torso.AddChild(heart);
			// Storing the heart in Pivot is what lets UpdateDebris find it and animate its beat.
			humanoid.Pivot = heart;
			for (int row = 0; row < 4; row++)
			{
				// The four rows sit at Y offsets -0.042, -0.015, 0.012 and 0.039 around the
				// anchor.
				float offsetY = row * 0.027f - 0.042f;
				bool broken = MathHelper.Chance(0.35f);
				foreach (float sign in new[] { -1f, 1f })
				{
					// A broken row keeps only its left rib, which is also shorter.
					if (broken && sign > 0f) continue;
					float length = broken ? 0.045f : 0.065f;
					// Each rib is moved about half its length to one side, so the pair spreads out
					// from the anchor. The rib is angled slightly back into the body.
					Vector3 ribPosition = anchor + side * (sign * length * 0.48f) + Vec3(0f, offsetY, 0f) - normal * 0.01f;
					MeshInstance3D rib = CreateMeshInstance(CreateCapsule(0.0045f, length, PresetMaterials.Sand), ribPosition);
					rib.Quaternion = MathHelper.RotationBetween(Vector3.Up, (side * sign - normal * 0.22f).Normalized());
					torso.AddChild(rib);
				}
			}
		}
		Humanoid.SetLayersRecursive(torso, 4u);
		VisualEffects.SpawnBloodSpray(hitPoint, 1.5f);
		// Raises DeathWeight to at least 1 without lowering a higher value.
		humanoid.DeathWeight = MathF.Max(humanoid.DeathWeight, 1f);
		// Each BloodSpawns entry is a node paired with a local offset.
		humanoid.BloodSpawns.Add((torso, anchor));
	}
	/// <summary>
	/// Builds a stump: an ember cap of the given radius, a spray effect and a bone cylinder of
	/// innerRadius. The whole group is turned so its local up lies along normal.
	/// </summary>
	private Node3D CreateCylinder(Node3D parent, Vector3 position, Vector3 normal, float radius, float innerRadius)
	{
		Node3D stump = new();
		MeshInstance3D cap = CreateMeshInstance(CreateCylinder(radius, radius, 0.014f, PresetMaterials.Ember), default);
		stump.AddChild(cap);
		CreateExplosion(stump, Vec3(0f, 0.006f, 0f), Vector3.Up, radius * 0.85f);
		MeshInstance3D bone = CreateMeshInstance(CreateCylinder(innerRadius, innerRadius, 0.035f, PresetMaterials.Sand), Vec3(0.004f, 0.016f, 0f));
		stump.AddChild(bone);
		stump.Position = position;
		stump.Quaternion = MathHelper.RotationBetween(Vector3.Up, normal.Normalized());
		parent.AddChild(stump);
		Humanoid.SetLayersRecursive(stump, 4u);
		return stump;
	}
	/// <summary>
	/// Tags.Add returns false for a limb already torn, so each limb is removed at most once per
	/// humanoid.
	/// </summary>
	private void SpawnFragment(Humanoid humanoid, string limb, Node3D part, Vector3 direction)
	{
		if (!humanoid.Tags.Add(limb)) return;
		CharacterMaterials materials = CharacterMaterials.Instance;
		if (materials is null || part.GetParent() is not Node3D parent) return;
		// The branch chosen, which side is used and whether an upper segment is added all depend
		// only on these string tests.
		bool isLeg = limb.StartsWith(StringTable.Cw()), isUpper = limb.EndsWith(StringTable.CV());
		bool isRight = limb.Contains(StringTable.CX());
		StandardMaterial3D skin = materials.Visor;
		Node3D fragment = new();
		if (isLeg)
		{
			Node3D lower = new();
			lower.AddChild(CreateMeshNode(0.42f, 0.056f, skin));
			BoxMesh footMesh = new() { Size = Vec3(0.11f, 0.1f, 0.27f) };
			footMesh.Material = materials.Padding;
			lower.AddChild(CreateMeshInstance(footMesh, Vec3(0f, -0.42f, 0.045f)));
			// For an upper segment, the lower part hangs from the end of the upper one and copies
			// the live rotation of the matching joint node, so the piece keeps its current bend.
			if (isUpper)
			{
				fragment.AddChild(CreateMeshNode(0.44f, 0.074f, skin));
				lower.Position = Vec3(0f, -0.44f, 0f);
				lower.Quaternion = (isRight ? humanoid.ShinRight : humanoid.ShinLeft).Quaternion;
			}
			fragment.AddChild(lower);
		}
		else
		{
			Node3D lower = new();
			lower.AddChild(CreateMeshNode(0.26f, 0.042f, skin));
			AvatarMeshCache cache = AvatarMeshCache.Instance;
			if (cache is not null) lower.AddChild(CreateMeshInstance(isRight ? cache.handMesh : cache.mirroredHandMesh, Vec3(0f, -0.26f, 0f)));
			if (isUpper)
			{
				fragment.AddChild(CreateMeshNode(0.29f, 0.05f, skin));
				lower.Position = Vec3(0f, -0.29f, 0f);
				lower.Quaternion = (isRight ? humanoid.ForearmRight : humanoid.ForearmLeft).Quaternion;
			}
			fragment.AddChild(lower);
		}
		// Picks the same radius as the segment at the cut. An upper leg gives 0.074, matching its
		// CreateMeshNode call.
		float radius = isLeg ? isUpper ? 0.074f : 0.056f : isUpper ? 0.05f : 0.042f;
		CreateCylinder(fragment, Vector3.Zero, Vector3.Up, radius, isLeg ? 0.017f : 0.011f);
		VisualEffects.AddChild(fragment);
		// The world transform is set after the node is parented, so the piece appears exactly
		// where the limb was.
		fragment.GlobalTransform = part.GlobalTransform;
		Humanoid.SetLayersRecursive(fragment, 4u);
		// In a Debris2 entry, Position acts as the linear velocity and Velocity as the spin. The
		// piece is thrown along direction with a random upward kick of 1 to 2.
		Debris2.Add(new() { Node = fragment, Position = direction * 2.2f + Vec3(MathHelper.RandomRange(-0.6f, 0.6f), MathHelper.RandomRange(1f, 2f), MathHelper.RandomRange(-0.6f, 0.6f)), Velocity = Vec3(MathHelper.RandomRange(-6f, 6f), MathHelper.RandomRange(-6f, 6f), MathHelper.RandomRange(-6f, 6f)), Lifetime = 8f });
		Vector3 stumpNormal = -(part.Quaternion * Vector3.Up);
		// The original limb stays in the hierarchy but is shrunk to almost nothing, which hides
		// it.
		part.Scale = Vector3.One * 0.001f;
		// The stump is 5% wider than the fragment's cap, so it covers the cut on the body. It
		// faces opposite to the limb's local up.
		Node3D stump = CreateCylinder(parent, part.Position, stumpNormal, radius * 1.05f, isLeg ? 0.017f : 0.011f);
		humanoid.BloodSpawns.Add((stump, Vec3(0f, 0.01f, 0f)));
		humanoid.DeathWeight = 1f;
		if (humanoid.Corpse is { } ragdoll)
		{
			// Maps the limb to the ragdoll bones whose constraints are released. Any string not
			// matched earlier falls through to FtR alone.
			Ragdoll.Bone[] bones = limb == StringTable.Cx() ? new[] { Ragdoll.Bone.ElL, Ragdoll.Bone.HaL } : limb == StringTable.CY() ? new[] { Ragdoll.Bone.ElR, Ragdoll.Bone.HaR } : limb == StringTable.Cy() ? new[] { Ragdoll.Bone.HaL } : limb == StringTable.CZ() ? new[] { Ragdoll.Bone.HaR } : limb == StringTable.Cz() ? new[] { Ragdoll.Bone.KnL, Ragdoll.Bone.FtL } : limb == StringTable.cA() ? new[] { Ragdoll.Bone.KnR, Ragdoll.Bone.FtR } : limb == StringTable.ca() ? new[] { Ragdoll.Bone.FtL } : new[] { Ragdoll.Bone.FtR };
			ragdoll.RemoveConstraintsFor(Array.ConvertAll(bones, bone => (int)bone));
			ragdoll.ResetSettle();
		}
		Vector3 origin = part.GlobalPosition;
		VisualEffects.SpawnBloodSpray(origin, 1.5f);
		for (int drop = 0; drop < 10; drop++) VisualEffects.SpawnBlood(origin, direction * MathHelper.RandomRange(0.5f, 2f) + Vec3(MathHelper.RandomRange(-1f, 1f), MathHelper.RandomRange(0.5f, 2f), MathHelper.RandomRange(-1f, 1f)), MathHelper.RandomRange(0.004f, 0.008f));
		// Volume falls off with distance from the camera. At 4 units 8/4 = 2 and is capped at 0.9;
		// at 20 it is 0.4; at 50 it reaches the 0.2 floor.
		AudioSystem.Instance?.PlayClip(StringTable.M(), Bus.Hit, MathHelper.Clamp(8f / MathF.Max((origin - CameraPos).Length(), 1f), 0.2f, 0.9f));
		TrimDebris();
	}
	/// <summary>
	/// Beheads the humanoid by throwing a copy of the head while hiding the real one and capping
	/// the neck.
	/// </summary>
	private void SpawnDebris(Humanoid humanoid, Vector3 direction)
	{
		humanoid.Tags.Add(StringTable.aR());
		Node3D head = humanoid.Head;
		Node3D copy = (Node3D)head.Duplicate(15);
		VisualEffects.AddChild(copy);
		copy.GlobalTransform = head.GlobalTransform;
		CreateCylinder(copy, Vector3.Zero, Vec3(0f, -1f, 0f), 0.05f, 0.014f);
		Vector3 velocity = direction * 2.5f + Vec3(MathHelper.RandomRange(-0.5f, 0.5f), 0f, MathHelper.RandomRange(-0.5f, 0.5f));
		// Guarantees an upward launch of 1.8 to 2.8 on top of any upward part of direction.
		velocity.Y = MathF.Max(velocity.Y, 0f) + MathHelper.RandomRange(1.8f, 2.8f);
		// A nearly vertical throw gets a random sideways push, so the head does not fall back onto
		// the body.
		if (MathHelper.Hypot(velocity.X, velocity.Z) < 0.8f) velocity += Vec3(MathHelper.RandomRange(-1f, 1f), 0f, MathHelper.RandomRange(-1f, 1f));
		Debris2.Add(new() { Node = copy, Position = velocity, Velocity = Vec3(MathHelper.RandomRange(-8f, 8f), MathHelper.RandomRange(-8f, 8f), MathHelper.RandomRange(-8f, 8f)), Lifetime = 8f });
		head.Visible = false;
		// The stump is added to Neck at the head's old position, so it stays on the body.
		Node3D stump = CreateCylinder(humanoid.Neck, head.Position, Vector3.Up, 0.055f, 0.016f);
		humanoid.BloodSpawns.Add((stump, Vec3(0f, 0.01f, 0f)));
		humanoid.DeathWeight = 1f;
		humanoid.Corpse?.RemoveConstraintsFor(new[] { 3 });
		Vector3 origin = head.GlobalPosition;
		VisualEffects.SpawnBloodSpray(origin, 1.5f);
		for (int drop = 0; drop < 14; drop++) VisualEffects.SpawnBlood(origin, direction * MathHelper.RandomRange(0.5f, 2f) + Vec3(MathHelper.RandomRange(-1f, 1f), MathHelper.RandomRange(1f, 3f), MathHelper.RandomRange(-1f, 1f)), MathHelper.RandomRange(0.004f, 0.009f));
		AudioSystem.Instance?.PlayClip(StringTable.M(), Bus.Hit, MathHelper.Clamp(8f / MathF.Max((origin - CameraPos).Length(), 1f), 0.2f, 0.9f));
		TrimDebris();
	}
	/// <summary>
	/// Keeps at most 28 pieces by freeing the oldest, which sit at the front of the list.
	/// </summary>
	private void TrimDebris()
	{
		while (Debris2.Count > 28)
		{
			Debris2[0].Node.QueueFree();
			Debris2.RemoveAt(0);
		}
	}
	/// <summary>
	/// Runs three passes each frame: flight and landing of the pieces, blood drips over each
	/// piece's lifetime, and heartbeats.
	/// </summary>
	private void UpdateDebris(float delta)
	{
		foreach (NodeRecord piece in Debris2)
		{
			// IsActive marks a piece that has come to rest. Such pieces are no longer moved.
			if (piece.IsActive) continue;
			piece.Position.Y -= 9.8f * delta;
			Vector3 next = piece.Node.GlobalPosition + piece.Position * delta;
			// Samples the ground from 0.3 above the next position and adds 0.045, so pieces rest
			// on the surface rather than inside it.
			float floor = Level.GroundHeight(Vec3(next.X, next.Y + 0.3f, next.Z), 0.05f, 0.35f) + 0.045f;
			if (next.Y < floor)
			{
				next.Y = floor;
				// A fall faster than 1.2 bounces back at a quarter of its speed. For example, -4
				// becomes 1, and horizontal speed and spin are halved. Slower landings come to
				// rest.
				if (MathF.Abs(piece.Position.Y) > 1.2f)
				{
					piece.Position.Y = -piece.Position.Y * 0.25f;
					piece.Position.X *= 0.5f;
					piece.Position.Z *= 0.5f;
					piece.Velocity *= 0.5f;
				}
				else
				{
					piece.IsActive = true;
					Basis basis = piece.Node.GlobalBasis;
					// On resting, the piece is turned so its up axis lies flat, making it lie on
					// its side.
					Vector3 up = basis.Y.Normalized(), flat = Vec3(up.X, 0f, up.Z);
					if (flat.Length() > 0.001f)
					{
						Basis tilt = new(MathHelper.RotationBetween(up, flat.Normalized()));
						piece.Node.GlobalBasis = tilt * basis;
					}
				}
			}
			piece.Node.GlobalPosition = next;
			if (!piece.IsActive)
			{
				float spin = piece.Velocity.Length();
				// Velocity gives both the spin axis and its rate in radians per second.
				if (spin > 0.001f) piece.Node.GlobalBasis = new Basis(piece.Velocity / spin, spin * delta) * piece.Node.GlobalBasis;
			}
		}
		foreach (NodeRecord piece in Debris2)
		{
			if (piece.Lifetime <= 0f) continue;
			piece.Lifetime -= delta;
			// The drip chance per frame is 6 × delta, which is about 0.1 at 60 fps. It fades out
			// over the last 3 seconds of Lifetime.
			if (MathHelper.Chance(delta * 6f * MathF.Min(1f, piece.Lifetime / 3f))) VisualEffects.SpawnBlood(piece.Node.GlobalPosition + Vec3(0f, 0.02f, 0f), Vec3(MathHelper.RandomRange(-0.2f, 0.2f), MathHelper.RandomRange(0f, 0.4f), MathHelper.RandomRange(-0.2f, 0.2f)), MathHelper.RandomRange(0.003f, 0.006f));
		}
		foreach (Humanoid enemy in Enemies)
		{
			if (enemy.Pivot is MeshInstance3D heart)
			{
				if (enemy.IsAlive)
				{
					// Gives 110 beats per minute. beat is the phase within the current beat, from
					// 0 to 1.
					float beat = MathHelper.Fract(ElapsedTime * 110f / 60f);
					// The sine reaches one positive lobe only between phase 0 and 0.175, with its
					// peak at about 0.0875. The rest of each beat is still.
					float pulse = MathF.Max(0f, MathF.Sin(beat * MathF.PI * 2f / 0.35f)) * (beat < 0.35f ? 1 : 0);
					float scale = 1f + pulse * 0.16f;
					// At the peak the heart grows 16% on every axis from its base shape.
					heart.Scale = Vec3(scale, 1.25f * scale, 0.9f * scale);
					if (pulse > 0.95f && MathHelper.Chance(0.5f)) VisualEffects.SpawnBlood(heart.GlobalPosition, Vec3(MathHelper.RandomRange(-0.3f, 0.3f), MathHelper.RandomRange(0.2f, 0.8f), MathHelper.RandomRange(-0.3f, 0.3f)), 0.004f);
				}
				else heart.Scale = Vec3(0.96f, 1.2f, 0.86f);
			}
		}
	}
	/// <summary>
	/// Match is set first so IsNet is already true for later calls. Existing avatars are cleared
	/// before the session's players are added, and the local id is skipped.
	/// </summary>
	public void BeginSession(Session session)
	{
		Match = session;
		ClearPlayers();
		HasCustomOrigin = true;
		IsFrozen = true;
		CurrentRound = RoundState.Active;
		Kills = 0;
		ArenaBounds = Level.Bounds;
		Ammo2 = 999;
		GrenadeCount = 3;
		foreach (KeyValuePair<int, string> entry in session.PlayerNames)
		{
			if (entry.Key == session.LocalId) continue;
			AddRemotePlayer(entry.Key, entry.Value);
		}
		// Callbacks are hooked before Respawn and the banner, so messages arriving after this
		// point are applied.
		session.PeerMessage = ApplyNetMessage;
		session.NoticeRaised = ShowHudMessage;
		Respawn();
		if (session.Mode == StringTable.cB())
			Hud?.ShowBanner(Translator.Translate(StringTable.cb()), Translator.Translate(NetworkHelpers.GetLevelLabel(Level.Stage) + StringTable.cC()));
		else if (session.Mode == StringTable.cc())
			Hud?.ShowBanner(Translator.Translate(StringTable.cD()), Translator.Translate(StringTable.cd() + session.Room + StringTable.cE()));
		else
			Hud?.ShowBanner(Translator.Translate(StringTable.ce()), session.IsHost ? Translator.Translate(StringTable.cG()) : Translator.Translate((session.PlayerNames.TryGetValue(0, out string? hostName) ? hostName : Translator.Translate(StringTable.cF())) + StringTable.cf()));
	}
	/// <summary>
	/// Stops the session completely, unhooking all three callbacks before Stop2.
	/// </summary>
	public void EndSession()
	{
		Session? session = Match;
		Match = null;
		if (session is not null) { session.PeerMessage = null; session.NoticeRaised = null; session.ErrorRaised = null; session.Stop2(); }
		ClearPlayers();
	}
	/// <summary>
	/// Releases the session without stopping it. ErrorRaised is left in place.
	/// </summary>
	public void DetachSession()
	{
		Session? session = Match;
		Match = null;
		if (session is not null) { session.PeerMessage = null; session.NoticeRaised = null; }
		ClearPlayers();
	}
	private void ResetStats()
	{
		Stats.Kills = 0; Stats.Deaths = 0; Stats.Headshots = 0; Stats.Hits = 0; Stats.Shots = 0;
		// Also resets each remote peer's Lives and Level before respawning.
		foreach (NetworkPeer peer in Players.Values) { peer.Lives = 0; peer.Level = 0; }
		Respawn();
		Hud?.ShowBanner(Translator.Translate(StringTable.cg()), Translator.Translate(NetworkHelpers.GetLevelLabel(Level.Stage) + StringTable.cH()));
	}
	private void HandleFireInput()
	{
		Session? session = Match;
		// Votes are taken only while the session is in the phase given by StringTable.ch().
		if (session is null || session.Phase != StringTable.ch()) return;
		for (int row = 0; row < 3; row++)
			foreach (Key key in FireKeys[row])
				if (Input.PressedThisFrame.Contains((int)key))
					session.SetVote(row + 1);
	}
	private void ClearPlayers()
	{
		// Each peer's avatar is destroyed before the table is emptied, so no avatar is left in the
		// scene.
		foreach (NetworkPeer peer in Players.Values) peer.Category?.Destroy();
		Players.Clear();
	}
	private Humanoid CreatePlayer(int id, string name)
	{
		// The avatar id is offset by 50000 from the peer id.
		Humanoid avatar = new(50000 + id, PlayerPosition, ElapsedTime, 100f, true);
		avatar.EquipWeapon(WeaponStats.Presets[0], 1u);
		// The label is named so that RemoveNameLabel can find it later. It floats 2.05 above the
		// avatar root and always faces the camera.
		Label3D nameLabel = new() {
			Name = StringTable.cI(),
			Text = name,
			Font = UiFonts.Bold, FontSize = 48, OutlineSize = 10, PixelSize = 0.0028f,
			Modulate = new Color(1f, 0.85f, 0.4f),
			OutlineModulate = new Color(0f, 0f, 0f, 0.6f),
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Shaded = false,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			VerticalAlignment = VerticalAlignment.Bottom,
			Position = new Vector3(0f, 2.05f, 0f),
		};
		avatar.Root.AddChild(nameLabel);
		AddChild(avatar.Root);
		return avatar;
	}
	private void AddRemotePlayer(int id, string name)
	{
		// A repeated id is ignored, so a player never gets two avatars.
		if (Players.ContainsKey(id)) return;
		NetworkPeer peer = new(id, name, CreatePlayer(id, name));
		// New remote avatars start hidden.
		peer.Category.Root.Visible = false;
		Players[id] = peer;
	}
	private static void RemoveNameLabel(Humanoid humanoid)
	{
		Node? nameLabel = humanoid.Root.GetNodeOrNull(StringTable.cI());
		if (nameLabel is null) return;
		// The label is detached at once, so a second lookup by name finds nothing even before it
		// is freed.
		humanoid.Root.RemoveChild(nameLabel);
		nameLabel.QueueFree();
	}
}
