/*
 * Runs per-frame gameplay on one Node3D: drone flight with enemy spotting, the weapon inspect and
 * reload poses, the view mode, and shop prices. UpdatePlayer first refreshes spotted-enemy markers
 * from the times stored in SpottedTimeBySeed. Then, while the drone is active, it flies the drone,
 * drains DroneBatteryCharge and re-stamps enemies that DroneCamera can see. An inspect runs through UpdateAction:
 * BeginAction starts it, each frame advances ActionProgress, and EndAction stops it.
 * ActionProgress below zero means no inspect, and InspectCuesPlayed counts the cues already played.
 * UpdateWeaponModel picks the inspect pose from AnimateWeaponModel, a keyframed reload pose driven
 * by ReloadTimer, or an idle sway, and these share SampleCurve and ApplyAimRotation.
 */
using System;
using System.Linq;
using App.Avatars;
using Engine;
using Godot;
using static Godot.Mathf;

namespace ShootAndDestroy;

public sealed partial class Game : Node3D
{
	#region COMMAND: Drone flight step
	/// <summary>
	/// Returns true only when the drone flew this frame. Marker upkeep runs first, even without a
	/// drone, so markers still expire and corpse markers are still freed.
	/// </summary>
	private bool UpdatePlayer(float delta, Vector2 input)
	{
		foreach (Humanoid data in Enemies)
		{
			// A marker stays for 8 seconds after the last spotting time stored under the enemy's
			// Seed, and only while the enemy is alive. For example, an enemy stamped at 10.0 keeps
			// its marker until ElapsedTime reaches 18.0.
			if (SpottedTimeBySeed.TryGetValue(data.Seed, out float start) && ElapsedTime - start < 8f && data.IsAlive)
			{
				// Rebuilds the marker if it was never made or its node was freed elsewhere, so a
				// freed node is never moved.
				if (data.Temporary == null || !GodotObject.IsInstanceValid(data.Temporary))
				{
					data.Temporary = MeshFactory.BuildArrowMarker();
					AddChild(data.Temporary);
				}
				// The marker hovers 0.45 above the head, bobs by 0.04 at 4 rad/s and spins at 2
				// rad/s.
				data.Temporary.Position = data.HeadWorld + new Vector3(0, 0.45f + Sin(ElapsedTime * 4) * 0.04f, 0);
				data.Temporary.Rotation = new Vector3(0, ElapsedTime * 2, 0);
			}
			else if (data.Temporary != null)
			{
				// Markers of enemies that are expired or dead are released through FreeEnemyView.
				FreeEnemyView(data);
			}
		}

		// Corpses can still hold a marker from when they were alive.
		foreach (Humanoid data in Corpses)
		{
			if (data.Temporary != null)
			{
				FreeEnemyView(data);
			}
		}

		if (!DroneActive || DroneNode == null)
		{
			return false;
		}

		GameSettings settings = GameSettings.Instance;
		// Mouse axes are scaled by sensitivity times 0.0022. DroneYaw accumulates the drone's
		// yaw. Pitch stays between -1.3 and 0.6 radians and is flipped when InvertY is set.
		float sens = (float)settings.Sensitivity * 0.0022f;
		DroneYaw -= Input.AxisX * sens;
		Pitch = MathHelper.Clamp(Pitch - Input.AxisY * sens * (settings.InvertY ? -1 : 1), -1.3f, 0.6f);
		float yaw = DroneYaw;

		// Horizontal forward and right vectors for this yaw. At yaw 0, forward is -Z and right is
		// +X.
		Vector3 forward = new(-Sin(yaw), 0, -Cos(yaw));
		Vector3 right = new(Cos(yaw), 0, -Sin(yaw));
		Vector3 desiredH = forward * input.Y + right * input.X;
		// Normalizing keeps diagonal input from moving faster. The length check skips the zero
		// vector.
		if (desiredH.Length() > 0)
		{
			desiredH = desiredH.Normalized();
		}

		float vertical = 0;
		if (Input.IsHeld(GameAction.Jump))
		{
			vertical += 1;
		}

		if (Input.IsHeld(GameAction.Crouch))
		{
			vertical -= 1;
		}

		// Horizontal target speed is 6, or 11 while sprinting. Jump and Crouch add +4 and -4
		// vertically, which cancel when both are held.
		float speed = Input.IsHeld(GameAction.Sprint) ? 11 : 6;
		Vector3 target = desiredH * speed + new Vector3(0, vertical * 4, 0);
		// DroneVelocity holds the drone's smoothed velocity, damped on each axis toward the target
		// at rate 3.
		DroneVelocity.X = MathHelper.Damp(DroneVelocity.X, target.X, 3f, delta);
		DroneVelocity.Y = MathHelper.Damp(DroneVelocity.Y, target.Y, 3f, delta);
		DroneVelocity.Z = MathHelper.Damp(DroneVelocity.Z, target.Z, 3f, delta);

		Vector3 from = DroneNode.Position;
		// Only horizontal motion is swept against the level; the probe is lowered by 0.15 and
		// raised back afterward. Vertical motion is added after the sweep.
		Vector3 next = Level.SweepMove(from - new Vector3(0, 0.15f, 0), new Vector3(DroneVelocity.X, 0, DroneVelocity.Z) * delta, 0.3f, 0.3f, 0f) + new Vector3(0, 0.15f, 0);
		next.Y += DroneVelocity.Y * delta;
		float ground = Level.GroundHeight(next, 0.3f, 0.2f);
		// Keeps the drone at least 0.35 above the ground and no higher than 45.
		next.Y = MathHelper.Clamp(next.Y, ground + 0.35f, 45f);
		// If the new spot overlaps a blocking box, the vertical step is undone and vertical
		// velocity is zeroed, so the drone stops pushing into the obstacle.
		if (Level.FirstBlockingBox(next - new Vector3(0, 0.15f, 0), 0.3f, 0.3f, 0f, 0f).HasValue)
		{
			next.Y = from.Y;
			DroneVelocity.Y = 0;
		}

		// Item1 and Item2 bound X; Item3 and Item4 bound Z.
		next.X = MathHelper.Clamp(next.X, ArenaBounds.Item1, ArenaBounds.Item2);
		next.Z = MathHelper.Clamp(next.Z, ArenaBounds.Item3, ArenaBounds.Item4);
		Vector3 off = next - PlayerPosition;
		// Leash: a drone farther than 80 from the player is pulled back along the same direction.
		// For example, 100 units out becomes exactly 80.
		if (off.Length() > 80f)
		{
			next = PlayerPosition + off.Normalized() * 80f;
		}

		DroneNode.Position = next;

		// Velocity is rotated into the drone's own axes, so it tilts 0.04 rad per unit of forward
		// speed and per unit of side speed. At speed 11 that is 0.44 rad.
		Vector3 localVel = new Quaternion(Vector3.Up, -yaw) * DroneVelocity;
		DroneNode.Basis = new Basis(Vector3.Up, yaw) * Basis.FromEuler(new Vector3(-localVel.Z * 0.04f, 0, localVel.X * 0.04f));
		foreach (Node3D rotor in DroneParts)
		{
			// Rotors spin at 90 rad/s about Y.
			rotor.Rotation = new Vector3(0, rotor.Rotation.Y + delta * 90f, 0);
		}

		UpdateDroneCamera();
		// DroneBatteryCharge drains by 1/50 per second, so a value of 1 lasts 50 seconds and shows as 100 in
		// the message.
		DroneBatteryCharge -= delta / 50f;
		DroneScanTimer -= delta;
		// Every 0.5 seconds this shows a status message, plays a sound and runs a spotting scan.
		// The sound's volume is 4 divided by the distance to CameraPos, clamped to 0.05–0.4; at
		// distance 20 it is 0.2.
		if (DroneScanTimer <= 0f)
		{
			DroneScanTimer = 0.5f;
			ShowMessage(Translator.TranslateWithArguments(AppHost.StringTable.Ch(), new object[] { (int)(Max(0f, DroneBatteryCharge) * 100), (next - PlayerPosition).Length() }));
			AudioSystem.Instance?.PlayClip(AppHost.StringTable.V(), Bus.Foot, MathHelper.Clamp(4f / Max((next - CameraPos).Length(), 1f), 0.05f, 0.4f));
			Transform3D camTransform = DroneCamera.GlobalTransform;
			Vector3 lookDir = -camTransform.Basis.Z.Normalized();
			Vector3 camPos = camTransform.Origin;
			foreach (Humanoid npc in Enemies.Where(n => n.IsAlive))
			{
				Vector3 toNpc = npc.ChestWorld - camPos;
				float dist = toNpc.Length();
				// Spotting needs the enemy's chest within 70 units, within about 52 degrees of the
				// look direction (cosine above 0.62), and in clear line of sight. The 0.01 floor
				// prevents division by zero.
				if (dist < 70f && dist > 0.01f && (toNpc / dist).Dot(lookDir) > 0.62f && Level.IsClearLineOfSight(camPos, npc.ChestWorld))
				{
					// The cue sound plays only if this enemy was not stamped in the last second.
					// The stamp is refreshed on every scan, which restarts the 8-second marker
					// window.
					if (!SpottedTimeBySeed.TryGetValue(npc.Seed, out float lastTip) || ElapsedTime - lastTip > 1f)
					{
						AudioSystem.Instance?.PlayClip(AppHost.StringTable.m(), Bus.UI, 0.5f);
					}

					SpottedTimeBySeed[npc.Seed] = ElapsedTime;
				}
			}
		}

		// An empty battery recalls the drone and reports that there was no flight this frame.
		if (DroneBatteryCharge <= 0f)
		{
			ShowMessage(AppHost.StringTable.CI());
			RecallDrone();
			return false;
		}

		// DroneFrameCount counts flown frames. ScopeViewport is redrawn once every third frame.
		DroneFrameCount++;
		if (DroneFrameCount % 3 == 0)
		{
			ScopeViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
		}

		return true;
	}
	#endregion

	#region QUERY: Third-person state
	public bool ThirdPerson
	{
		get => thirdPerson;
		private set => thirdPerson = value;
	}
	#endregion

	#region COMMAND: Toggle third-person
	/// <summary>
	/// Flips the view and reapplies the shadow modes to match.
	/// </summary>
	public void ToggleThirdPerson()
	{
		ThirdPerson = !ThirdPerson;
		UpdatePlayerShadows();
		ShowMessage(ThirdPerson ? AppHost.StringTable.CJ() : AppHost.StringTable.Ci());
	}
	#endregion

	#region QUERY: Inspect state
	/// <summary>
	/// ActionProgress is -1 when idle and counts up in seconds during an inspect.
	/// </summary>
	public bool Inspecting => ActionProgress >= 0;
	#endregion

	#region Command: Apply third-person render visibility
	/// <summary>
	/// In third person the body and held weapon render and cast shadows. In first person they only
	/// cast shadows, so the player keeps a shadow without the body being drawn.
	/// </summary>
	private void UpdatePlayerShadows()
	{
		if (PlayerActor == null)
		{
			return;
		}

		GeometryInstance3D.ShadowCastingSetting setting = ThirdPerson
			? GeometryInstance3D.ShadowCastingSetting.On
			: GeometryInstance3D.ShadowCastingSetting.ShadowsOnly;
		ApplyShadowSetting(PlayerActor.Root, setting);
		if (PlayerActor.HeldWeapon != null && GodotObject.IsInstanceValid(PlayerActor.HeldWeapon))
		{
			ApplyShadowSetting(PlayerActor.HeldWeapon, setting);
		}
	}

	/// <summary>
	/// Walks the whole subtree depth-first and sets every GeometryInstance3D it finds.
	/// </summary>
	private static void ApplyShadowSetting(Node node, GeometryInstance3D.ShadowCastingSetting setting)
	{
		if (node is GeometryInstance3D geometry)
		{
			geometry.CastShadow = setting;
		}

		foreach (Node child in node.GetChildren())
		{
			ApplyShadowSetting(child, setting);
		}
	}

	/// <summary>
	/// Only in third person while alive: hides WeaponRoot and pushes the camera out by a body-local
	/// offset. If a ray from the body root to the wanted spot hits something, the offset is scaled
	/// by the hit's Height minus 0.08, with a floor of 0.12.
	/// </summary>
	private void UpdateCameraOffset()
	{
		if (!ThirdPerson || !IsAlive)
		{
			return;
		}

		WeaponRoot.Visible = false;
		Vector3 localCameraPos = new(0.42f, 0.22f, 2.4f);
		Vector3 rootPos = BodyRoot.GlobalPosition;
		Vector3 desiredCameraPos = BodyRoot.GlobalTransform * localCameraPos;
		float collisionDistance = 1f;
		if (Level.Raycast(rootPos, desiredCameraPos, false) is World.RayHit hit)
		{
			collisionDistance = Max(0.12f, hit.Height - 0.08f);
		}
		Camera.Position += localCameraPos * collisionDistance;
	}
	#endregion

	#region QUERY: Aim ray
	/// <summary>
	/// Casts up to 300 units along dir and returns the unit direction from EyePos to the hit point,
	/// or to the far end if nothing is hit. This makes eye-origin shots converge on what the start
	/// ray meets.
	/// </summary>
	private Vector3 AimDirection(Vector3 start, Vector3 dir)
	{
		Vector3 end = start + dir * 300f;
		World.RayHit? hit = Level.Raycast(start, end, false);
		return ((hit.HasValue ? hit.Value.Position : end) - EyePos).Normalized();
	}
	#endregion

	#region QUERY: Motion key evaluation
	/// <summary>
	/// Keys must be sorted by time. Before the first key or past the last, the end value is held;
	/// between keys the value moves by the eased fraction. For keys (0,A) and (1,B) at t=0.25, the
	/// raw fraction 0.25 is eased before the lerp. The 0.0001 floor guards keys with equal times.
	/// </summary>
	private static Vector3 SampleCurve((float Time, Vector3 Value)[] keys, float t)
	{
		if (keys.Length == 0)
		{
			return Vector3.Zero;
		}

		if (t <= keys[0].Time)
		{
			return keys[0].Value;
		}

		for (int i = 1; i < keys.Length; i++)
		{
			if (t <= keys[i].Time)
			{
				(float Time, Vector3 Value) start = keys[i - 1];
				(float Time, Vector3 Value) end = keys[i];
				float k = MathHelper.EaseInOutQuad(MathHelper.Clamp((t - start.Time) / Max(0.0001f, end.Time - start.Time), 0f, 1f));
				return start.Value.Lerp(end.Value, k);
			}
		}

		return keys[^1].Value;
	}
	#endregion

	#region Command: Weapon animation constants
	/// <summary>
	/// Used as the inspect duration in seconds: 3.2 for Glock, 3.8 for M24, and 4.2 for any other
	/// weapon.
	/// </summary>
	private static float GetFireDelay(WeaponID id) => id switch
	{
		WeaponID.Glock => 3.2f,
		WeaponID.M24 => 3.8f,
		_ => 4.2f
	};
	#endregion

	#region Command: Start inspect pose
	/// <summary>
	/// Resets progress and the cue counter, and saves the receiver's rotation so the pose code and
	/// EndAction can restore it.
	/// </summary>
	private void BeginAction(Weapon weapon)
	{
		ActionProgress = 0;
		ActionDuration = GetFireDelay(weapon.Data.WeaponId);
		InspectCuesPlayed = 0;
		SavedRotation = weapon.ReceiverMesh?.Quaternion;
		AudioSystem.Instance?.PlayClip(AppHost.StringTable.k(), Bus.Gun, 0.25f);
	}
	#endregion

	#region Command: End inspect pose
	/// <summary>
	/// Does nothing when no inspect is running. Otherwise it puts back the receiver's rest
	/// position, saved rotation and visibility, since the inspect pose may have moved it.
	/// </summary>
	private void EndAction()
	{
		if (ActionProgress < 0)
		{
			return;
		}

		ActionProgress = -1;
		Weapon weapon = Weapons[WeaponIndex];
		if (weapon.ReceiverMesh != null)
		{
			weapon.ReceiverMesh.Position = weapon.ReceiverPosition;
			if (SavedRotation.HasValue)
			{
				weapon.ReceiverMesh.Quaternion = SavedRotation.Value;
			}

			weapon.ReceiverMesh.Visible = true;
		}

		SavedRotation = null;
	}
	#endregion

	#region COMMAND: Update inspect state
	private void UpdateAction(float delta, bool interrupted)
	{
		Weapon weapon = Weapons[WeaponIndex];
		if (ActionProgress >= 0)
		{
			// Firing, reloading, an interruption, any nonzero ReloadTimer, WeaponDrawTimer or
			// BoltCycleTimer, or switching away from the gun cancels the inspect at once.
			if (Input.IsHeld(GameAction.Fire) || interrupted || Input.WasPressedThisFrame(GameAction.Reload) || IsSprinting || WeaponDrawTimer > 0 || ReloadTimer > 0 || BoltCycleTimer > 0 || ActiveTool != Tool.Gun)
			{
				EndAction();
			}
			else
			{
				ActionProgress += delta;
				PlayActionSounds(weapon, ActionProgress / ActionDuration);
				if (ActionProgress >= ActionDuration)
				{
					EndAction();
				}
			}
		}
		else if (Input.WasPressedThisFrame(GameAction.Inspect) && ActiveTool == Tool.Gun && ReloadTimer <= 0 && WeaponDrawTimer <= 0 && BoltCycleTimer <= 0 && AimAmount < 0.1f && !IsSprinting)
		{
			BeginAction(weapon);
		}
	}
	#endregion

	#region QUERY: Weapon animation cues
	/// <summary>
	/// Cues fire in order as normalized time passes each one. InspectCuesPlayed indexes the next
	/// unplayed cue, so a long frame plays every cue it skipped and no cue repeats. For a Glock at
	/// 0.75, cue 0 (0.70) plays once and cue 1 waits until 0.83.
	/// </summary>
	private void PlayActionSounds(Weapon weapon, float normalized)
	{
		(float time, string key, bool magTick)[] cues = weapon.Data.WeaponId switch
		{
			WeaponID.Glock => new[] { (0.70f, AppHost.StringTable.j(), true), (0.83f, AppHost.StringTable.J(), false) },
			WeaponID.M24 => new[] { (0.47f, AppHost.StringTable.I(), true) },
			_ => new[]
			{
				(0.40f, AppHost.StringTable.i(), false),
				(0.66f, AppHost.StringTable.J(), true),
				(0.79f, AppHost.StringTable.j(), true)
			}
		};
		while (InspectCuesPlayed < cues.Length && normalized >= cues[InspectCuesPlayed].time)
		{
			(_, string key, bool magTick) = cues[InspectCuesPlayed];
			AudioSystem.Instance?.PlayClip(key, Bus.Gun, 0.70f);
			// Cues flagged true also play a theme clip picked by the weapon's SelectedIndex, but
			// only when that index is valid.
			if (magTick && CreatureCatalog.IsValidIndex(weapon.SelectedIndex))
				AudioSystem.Instance?.PlayClip(AppHost.StringTable.Ce() + CreatureCatalog.All[weapon.SelectedIndex].ThemeKey, Bus.Gun, 0.55f);
			InspectCuesPlayed++;
		}
	}
	#endregion

	#region Command: Inspect pose keys
	private static Vector3 ToVector3(float x, float y, float z)
	{
		return new Vector3(x, y, z);
	}

	/// <summary>
	/// Returns inspect offsets: keyframes sampled at normalized time t plus a slow sine jitter.
	/// Returns zeros when no inspect is running.
	/// </summary>
	private (Vector3 Position, Vector3 Rotation) GetWeaponOffsets(WeaponID id)
	{
		if (ActionProgress < 0)
		{
			return (Vector3.Zero, Vector3.Zero);
		}

		float t = MathHelper.Clamp(ActionProgress / ActionDuration, 0, 1);
		Vector3 jitter = ToVector3(Sin(ActionProgress * 2.1f) * 0.012f, Sin(ActionProgress * 1.7f + 1f) * 0.015f, Sin(ActionProgress * 1.3f) * 0.01f);
		(float Time, Vector3 Value)[] posKeys = id switch
		{
			WeaponID.Glock => new[]
			{
				(0f, Vector3.Zero), (0.12f, ToVector3(-0.04f, 0.05f, 0.06f)), (0.35f, ToVector3(-0.04f, 0.055f, 0.06f)),
				(0.50f, ToVector3(-0.02f, 0.05f, 0.05f)), (0.62f, ToVector3(-0.02f, 0.05f, 0.05f)), (0.72f, ToVector3(-0.02f, 0.025f, 0.03f)), (0.86f, ToVector3(-0.02f, 0.025f, 0.03f)), (1f, Vector3.Zero)
			},
			WeaponID.M24 => new[]
			{
				(0f, Vector3.Zero), (0.12f, ToVector3(-0.06f, 0.05f, 0.06f)), (0.32f, ToVector3(-0.06f, 0.055f, 0.06f)),
				(0.42f, ToVector3(-0.03f, 0.02f, 0.03f)), (0.82f, ToVector3(-0.03f, 0.02f, 0.03f)), (1f, Vector3.Zero)
			},
			_ => new[]
			{
				(0f, Vector3.Zero), (0.10f, ToVector3(-0.07f, 0.05f, 0.05f)), (0.24f, ToVector3(-0.07f, 0.055f, 0.05f)),
				(0.33f, ToVector3(-0.05f, 0.04f, 0.04f)), (0.62f, ToVector3(-0.05f, 0.045f, 0.04f)), (0.70f, ToVector3(-0.03f, 0.02f, 0.03f)), (0.84f, ToVector3(-0.02f, 0.01f, 0.02f)), (1f, Vector3.Zero)
			}
		};
		(float Time, Vector3 Value)[] rotKeys = id switch
		{
			WeaponID.Glock => new[]
			{
				(0f, Vector3.Zero), (0.12f, ToVector3(0.10f, 0.70f, -0.75f)), (0.35f, ToVector3(0.12f, 0.76f, -0.80f)),
				(0.50f, ToVector3(0.10f, -0.35f, 0.80f)), (0.62f, ToVector3(0.10f, -0.40f, 0.85f)), (0.72f, ToVector3(0.08f, 0.10f, 0.15f)), (0.86f, ToVector3(0.08f, 0.10f, 0.15f)), (1f, Vector3.Zero)
			},
			WeaponID.M24 => new[]
			{
				(0f, Vector3.Zero), (0.12f, ToVector3(0.10f, 0.65f, -0.60f)), (0.32f, ToVector3(0.12f, 0.72f, -0.66f)),
				(0.42f, ToVector3(0.08f, 0.12f, 0.30f)), (0.82f, ToVector3(0.08f, 0.12f, 0.30f)), (1f, Vector3.Zero)
			},
			_ => new[]
			{
				(0f, Vector3.Zero), (0.10f, ToVector3(0.12f, 0.75f, -0.60f)), (0.24f, ToVector3(0.14f, 0.82f, -0.66f)),
				(0.33f, ToVector3(0.20f, 0.30f, 0.55f)), (0.62f, ToVector3(0.22f, 0.32f, 0.60f)), (0.70f, ToVector3(0.10f, 0.15f, 0.25f)), (0.84f, ToVector3(0.08f, 0.10f, 0.18f)), (1f, Vector3.Zero)
			}
		};
		// Jitter fades in over the first 8% and out over the last 10%, so the pose starts and ends
		// on its keys. Position gets half the jitter that rotation gets.
		float holding = MathHelper.SmoothStep(0, 0.08f, t) * (1f - MathHelper.SmoothStep(0.9f, 1f, t));
		return (SampleCurve(posKeys, t) + jitter * holding * 0.5f, SampleCurve(rotKeys, t) + jitter * holding);
	}

	/// <summary>
	/// Only for an M24 during an inspect: maps normalized time 0.45–0.85 to 0–1, and returns null
	/// outside that range. At t=0.65 it returns 0.5.
	/// </summary>
	private float? GetScopeBlend()
	{
		if (ActionProgress < 0 || Weapons[WeaponIndex].Data.WeaponId != WeaponID.M24)
		{
			return null;
		}

		float t = ActionProgress / ActionDuration;
		return t is < 0.45f or > 0.85f ? null : (t - 0.45f) / 0.4f;
	}
	#endregion

	#region Command: Apply weapon animation
	/// <summary>
	/// Inspect pose of the arm node. Each weapon's keys move it between the holster spot and an
	/// offset made of a rest or reload spot plus HandOffset minus the weapon's GripPosition.
	/// </summary>
	private void AnimateWeaponModel(Weapon weapon, Node3D view)
	{
		float t = MathHelper.Clamp(ActionProgress / ActionDuration, 0f, 1f);
		// Glock keys start and end at a lowered holster spot; other weapons start at zero offset.
		Vector3 holster = weapon.Data.WeaponId == WeaponID.Glock ? new(-0.14f, -0.42f, 0.22f) : Vector3.Zero;
		view.Rotation = Vector3.Zero;
		switch (weapon.Data.WeaponId)
		{
			case WeaponID.M4:
			case WeaponID.AK:
				{
					Vector3 rest = weapon.Data.WeaponId == WeaponID.M4
						? new(0f, -0.215f, -0.115f)
						: new(0f, -0.20f, -0.17f);
					Vector3 reload = weapon.Data.WeaponId == WeaponID.M4
						? new(0f, 0.075f, 0.1f)
						: new(0.04f, 0.045f, 0f);
					Vector3 offset = rest + HandOffset - weapon.GripPosition;
					Vector3 alt = reload + HandOffset - weapon.GripPosition + new Vector3(0f, 0.03f, 0f);
					Vector3 pos = SampleCurve(new (float Time, Vector3 Value)[]
					{
						(0f, holster), (0.30f, holster), (0.36f, offset), (0.42f, offset + ToVector3(0f, -0.06f, 0.02f)),
						(0.48f, offset + ToVector3(-0.06f, -0.16f, 0.12f)), (0.56f, offset + ToVector3(-0.08f, -0.14f, 0.14f)), (0.62f, offset + ToVector3(0f, -0.06f, 0.02f)), (0.66f, offset),
						(0.68f, offset + ToVector3(0f, 0.02f, 0f)), (0.70f, offset), (0.76f, alt), (0.80f, alt + ToVector3(0f, 0f, 0.07f)),
						(0.84f, alt), (0.93f, holster), (1f, holster)
					}, t);
					view.Position = pos;
					ApplyAimRotation(weapon, view, pos, MathHelper.SmoothStep(0.71f, 0.76f, t) * (1f - MathHelper.SmoothStep(0.85f, 0.91f, t)));
					if (weapon.ReceiverMesh != null)
					{
						weapon.ReceiverMesh.Visible = true;
						// From 0.40 to 0.66 the receiver follows the arm's displacement from
						// offset. Between 0.44 and 0.63 it also tilts about X by up to 0.7 rad
						// from the saved rotation.
						if (t is >= 0.40f and < 0.66f)
						{
							weapon.ReceiverMesh.Position = weapon.ReceiverPosition + (pos - offset);
							float pull = MathHelper.SmoothStep(0.44f, 0.50f, t) * (1f - MathHelper.SmoothStep(0.58f, 0.63f, t));
							if (SavedRotation.HasValue)
							{
								weapon.ReceiverMesh.Quaternion = new Quaternion(Vector3.Right, -0.7f * pull) * SavedRotation.Value;
							}
						}
						else
						{
							weapon.ReceiverMesh.Position = weapon.ReceiverPosition;
							if (SavedRotation.HasValue)
							{
								weapon.ReceiverMesh.Quaternion = SavedRotation.Value;
							}
						}
					}

					break;
				}
			case WeaponID.Glock:
				{
					Vector3 offset = new Vector3(0f, 0.05f, 0f) + HandOffset - weapon.GripPosition + new Vector3(0f, 0.03f, 0f);
					Vector3 pos = SampleCurve(new (float Time, Vector3 Value)[]
					{
						(0f, holster), (0.62f, holster), (0.69f, offset), (0.74f, offset + ToVector3(0f, 0f, 0.03f)),
						(0.80f, offset + ToVector3(0f, 0f, 0.03f)), (0.84f, offset), (0.94f, holster), (1f, holster)
					}, t);
					view.Position = pos;
					// The Glock arm is shown only between 0.6 and 0.97 of the inspect.
					view.Visible = t is > 0.6f and < 0.97f;
					if (t is > 0.72f and < 0.82f)
					{
						PistolSlideOffset = 0.014f;
					}

					if (weapon.ReceiverMesh != null)
					{
						weapon.ReceiverMesh.Position = weapon.ReceiverPosition;
						weapon.ReceiverMesh.Visible = true;
					}

					break;
				}
			default:
				{
					Vector3 offset = new Vector3(0.07f, 0.04f, 0.06f) + HandOffset - weapon.GripPosition + new Vector3(0f, 0.03f, 0f);
					Vector3 pos = SampleCurve(new (float Time, Vector3 Value)[]
					{
						(0f, holster), (0.38f, holster), (0.45f, offset),
						(0.60f, offset + ToVector3(0f, 0f, 0.075f)), (0.80f, offset),
						(0.90f, holster), (1f, holster)
					}, t);
					view.Position = pos;
					ApplyAimRotation(weapon, view, pos, MathHelper.SmoothStep(0.40f, 0.46f, t) * (1f - MathHelper.SmoothStep(0.80f, 0.88f, t)));
					if (weapon.ReceiverMesh != null)
					{
						weapon.ReceiverMesh.Position = weapon.ReceiverPosition;
						weapon.ReceiverMesh.Visible = true;
					}

					break;
				}
		}
	}

	/// <summary>
	/// Blends the arm toward a fixed tilt by holding, then shifts the position so the grip point
	/// stays at the hand, dipped 0.03 at full hold. A holding of 0.001 or less leaves the pose
	/// untouched.
	/// </summary>
	private static void ApplyAimRotation(Weapon weapon, Node3D view, Vector3 pos, float holding)
	{
		if (holding <= 0.001f)
		{
			return;
		}

		Quaternion target = Quaternion.Identity.Slerp(new Quaternion(Vector3.Back, -1.1f) * new Quaternion(Vector3.Right, 0.5f), holding);
		Vector3 handPos = pos + weapon.GripPosition + new Vector3(0, -0.03f * holding, 0);
		view.Quaternion = target;
		view.Position = handPos - target * weapon.GripPosition;
	}
	#endregion

	#region Command: Apply active weapon pose
	/// <summary>
	/// Three cases, checked in order: the inspect pose (gun out and no ReloadTimer), the reload
	/// pose while ReloadTimer runs, or the idle sway.
	/// </summary>
	private void UpdateWeaponModel(Weapon weapon)
	{
		Node3D view = weapon.ArmRoot;
		if (view == null)
		{
			return;
		}

		bool holsterWeapon = weapon.Data.WeaponId == WeaponID.Glock;
		Vector3 holsterPos = holsterWeapon ? new(-0.14f, -0.42f, 0.22f) : Vector3.Zero;
		// The Glock arm is shown only during a reload with the gun out. Other weapons always show
		// it.
		view.Visible = !holsterWeapon || ReloadTimer > 0 && ActiveTool == Tool.Gun;
		if (ActionProgress >= 0 && ActiveTool == Tool.Gun && ReloadTimer <= 0)
		{
			AnimateWeaponModel(weapon, view);
			return;
		}

		if (ReloadTimer > 0 && ActiveTool == Tool.Gun)
		{
			view.Rotation = Vector3.Zero;
			// Reload progress t runs from 0 to 1 as ReloadTimer counts down from Data.ReloadTime. With
			// ReloadTime=2 and 0.5 left, t is 0.75.
			float t = 1 - ReloadTimer / weapon.Data.ReloadTime;
			Vector3 restPos = weapon.Data.WeaponId switch
			{
				WeaponID.M4 => new Vector3(0f, -0.215f, -0.115f),
				WeaponID.AK => new Vector3(0f, -0.20f, -0.17f),
				WeaponID.Glock => new Vector3(0f, -0.105f, 0.03f),
				_ => new Vector3(0f, -0.06f, -0.07f)
			};
			Vector3 reloadPos = weapon.Data.WeaponId switch
			{
				WeaponID.M4 => new Vector3(0f, 0.075f, 0.1f),
				WeaponID.AK => new Vector3(0.04f, 0.045f, 0f),
				WeaponID.Glock => new Vector3(0f, 0.05f, 0f),
				_ => new Vector3(0.07f, 0.04f, 0.06f)
			};
			Vector3 restOffset = restPos + HandOffset - weapon.GripPosition;
			Vector3 reloadOffset = reloadPos + HandOffset - weapon.GripPosition + new Vector3(0f, 0.03f, 0f);
			(float Time, Vector3 Value)[] keys =
			{
				(0f, holsterPos), (0.12f, restOffset), (0.30f, restOffset + ToVector3(0f, -0.12f, 0.04f)),
				(0.42f, restOffset + ToVector3(-0.10f, -0.45f, 0.15f)), (0.55f, restOffset + ToVector3(0f, -0.10f, 0.03f)),
				(0.64f, restOffset), (0.69f, restOffset + ToVector3(0f, 0.025f, 0f)), (0.73f, restOffset),
				(0.80f, reloadOffset), (0.86f, reloadOffset + ToVector3(0f, 0f, 0.06f)), (0.90f, reloadOffset), (1f, holsterPos)
			};
			Vector3 pos = Vector3.Zero;
			// Same sampling as SampleCurve, except the last span also matches past its end time,
			// so the pose never falls back to zero.
			for (int i = 1; i < keys.Length; i++)
			{
				if (t <= keys[i].Time || i == keys.Length - 1)
				{
					(float Time, Vector3 Value) start = keys[i - 1];
					(float Time, Vector3 Value) end = keys[i];
					float k = MathHelper.EaseInOutQuad(MathHelper.Clamp((t - start.Time) / (end.Time - start.Time), 0, 1));
					pos = start.Value.Lerp(end.Value, k);
					break;
				}
			}

			view.Position = pos;
			if (weapon.Data.WeaponId is WeaponID.M4 or WeaponID.AK)
			{
				ApplyAimRotation(weapon, view, pos,
					MathHelper.SmoothStep(0.74f, 0.80f, t) * (1f - MathHelper.SmoothStep(0.90f, 0.97f, t)));
			}

			if (weapon.ReceiverMesh != null)
			{
				// The receiver follows the arm in two windows, is hidden from 0.36 to 0.42, and
				// sits at rest otherwise.
				if (t is >= 0.12f and < 0.36f or >= 0.42f and < 0.64f)
				{
					weapon.ReceiverMesh.Position = weapon.ReceiverPosition + (pos - restOffset);
					weapon.ReceiverMesh.Visible = true;
				}
				else if (t is >= 0.36f and < 0.42f)
				{
					// A copy of the receiver is dropped once, at its world transform, as debris.
					// It moves downward at 1.5 with random sideways drift, plus PlayerVelocity.
					// ReceiverCopyDropped stays set, so later frames in this window drop no more copies.
					if (!ReceiverCopyDropped)
					{
						ReceiverCopyDropped = true;
						Node3D drop = (Node3D)weapon.ReceiverMesh.Duplicate();
						drop.Transform = weapon.ReceiverMesh.GlobalTransform;
						Humanoid.SetLayersRecursive(drop, 1u);
						VisualEffects.AddDebris(drop, new Vector3(MathHelper.RandomRange(-0.5f, 0.5f), -1.5f, MathHelper.RandomRange(-0.5f, 0.5f)) + PlayerVelocity);
					}

					weapon.ReceiverMesh.Visible = false;
				}
				else
				{
					weapon.ReceiverMesh.Position = weapon.ReceiverPosition;
					weapon.ReceiverMesh.Visible = true;
				}
			}

			if (weapon.Data.WeaponId == WeaponID.Glock && t is > 0.86f and < 0.9f)
			{
				PistolSlideOffset = 0.03f;
			}

			return;
		}

		// Idle sway: a sine jitter that grows with BreathIntensity, plus a BobPhase3 bob scaled by
		// BobAmount, plus KickBack. Together these are damped by up to 60% at full aim, then a
		// SprintBlend-weighted lowered offset is added.
		if (ReloadTimer <= 0 || ActiveTool != Tool.Gun)
		{
			Vector3 jitter = ToVector3(
				Sin(ElapsedTime * 1.13f) * 0.003f,
				Sin(ElapsedTime * 0.87f + 1f) * 0.0025f,
				Cos(ElapsedTime * 0.71f) * 0.002f) * (1 + BreathIntensity * 3);
			Vector3 shoot = ToVector3(
				Cos(BobPhase3) * 0.004f,
				Abs(Sin(BobPhase3)) * 0.006f,
				Sin(BobPhase3) * 0.005f) * BobAmount;
			Vector3 shootRot = ToVector3(0, KickBack * 0.15f, KickBack * 0.7f);
			Vector3 reload = (ToVector3(-0.07f, -0.20f, 0.10f) + ToVector3(0, Sin(BobPhase3) * 0.05f, Cos(BobPhase3) * 0.09f)) * SprintBlend;
			Vector3 offset = holsterPos + (jitter + shoot + shootRot) * (1 - MathHelper.EaseInOutQuad(AimAmount) * 0.6f) + reload;
			view.Position = MathHelper.DampVector(view.Position, offset, 14f, 1f / 60f);
			view.Rotation = ToVector3(
				Sin(BobPhase3) * 0.04f * SprintBlend + RecoilPitch * 0.3f,
				0,
				Sin(ElapsedTime * 0.9f) * 0.01f);
			if (weapon.ReceiverMesh != null)
			{
				weapon.ReceiverMesh.Position = weapon.ReceiverPosition;
				weapon.ReceiverMesh.Visible = true;
			}
		}
	}
	#endregion

	#region COMMAND: Play weapon cycle cues
	/// <summary>
	/// Queues two theme ticks at 66% and 86% of Data.ReloadTime after now. Each tick checks WeaponIndex
	/// against the value captured here, so it stays silent if the player switches weapons first.
	/// </summary>
	private void ScheduleSound(Weapon weapon)
	{
		if (!CreatureCatalog.IsValidIndex(weapon.SelectedIndex))
		{
			return;
		}

		string themeKey = AppHost.StringTable.Ce() + CreatureCatalog.All[weapon.SelectedIndex].ThemeKey;
		float weaponAnim = weapon.Data.ReloadTime;
		int expectedIndex = WeaponIndex;
		Action playTick = () =>
		{
			if (WeaponIndex != expectedIndex)
			{
				return;
			}

			AudioSystem.Instance?.PlayClip(themeKey, Bus.Gun, 0.55f);
		};
		foreach (float when in new[] { 0.66f, 0.86f })
		{
			DelayedActions.Add((ElapsedTime + weaponAnim * when, playTick));
		}
	}
	#endregion

	#region QUERY: Shop costs
	/// <summary>
	/// Prices for known items; any other item costs 500.
	/// </summary>
	public static int GetShopPrice(ShopItem item) => item switch
	{
		ShopItem.Grenade => 50,
		ShopItem.Magazine => 20,
		ShopItem.Thermal => 200,
		_ => 500
	};
	#endregion
}
