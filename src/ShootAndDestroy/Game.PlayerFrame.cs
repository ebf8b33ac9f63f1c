/*
 * Runs one frame of a first-person shooter player in two modes: practice targets, or bots and
 * networked play when HasCustomOrigin is set. ProcessFrame is the per-frame entry point. It runs
 * due delayed actions, reads input, moves the player with slide, stamina and collision, poses the
 * camera rig, and handles aiming, reloading, switching and firing. It then updates either the bots
 * and round or the practice targets. The countdowns FireIntervalTimer, ReloadTimer,
 * WeaponDrawTimer, BoltCycleTimer and TargetRespawnTimer are decremented here and checked
 * elsewhere. FireWeapon resolves a shot by narrowing a hit distance through walls, targets, bodies
 * and players, so the nearest hit wins.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Engine;

namespace ShootAndDestroy
{
	public sealed partial class Game : Node3D
	{
		/// <summary>
		/// Carries inventory and stats over from another Game and resets Health to 100. Loaded
		/// rounds are copied slot by slot only over the shorter weapon list, so extra slots keep
		/// their own values.
		/// </summary>
		public void CopyStateFrom(Game g)
		{
			Ammo2 = g.Ammo2;
			GrenadeCount = g.GrenadeCount; HasThermal = g.HasThermal; DroneReady = g.DroneReady; Stats = g.Stats;
			Health = 100;
			for (int i = 0; i < Math.Min(Weapons.Count, g.Weapons.Count); i++)
				Weapons[i].AmmoLoaded = g.Weapons[i].AmmoLoaded;
		}
		public void BeginStage()
		{
			// HasCustomOrigin switches ProcessFrame to the bot, round and network path instead of
			// practice targets.
			IsFrozen = true; HasCustomOrigin = true;
			BeginRound(false);
			Hud?.ShowBanner(AppHost.StringTable.bU() + Level.Stage, Level.StageName);
		}
		public void FreeViewCamera()
		{
			// The validity check avoids freeing an already freed or never created camera.
			if (GodotObject.IsInstanceValid(ViewCamera)) ViewCamera.QueueFree();
		}
		public void PrepareRound()
		{
			// With bots enabled this delegates to Restart; otherwise it seeds the range with five
			// practice targets.
			IsFrozen = true;
			if (GameSettings.Instance.BotsEnabled)
			{
				Restart();
				return;
			}
			for (int i = 0; i < 5; i++) SpawnTarget();
			Hud?.ShowBanner(AppHost.StringTable.Cc(), AppHost.StringTable.CD());
		}
		/// <summary>
		/// Tries up to 40 random spots 10 to 70 units down negative Z and within 17 of the centre
		/// line. A spot is rejected if the box test finds something there or an existing target
		/// lies within 9 units. If every try fails, a closer spot is returned without checks and
		/// with Y = 0.
		/// </summary>
		Vector3 FindTargetSpawnPoint()
		{
			for (int attempt = 0; attempt < 40; attempt++)
			{
				float z = -MathHelper.RandomRange(10f, 70f);
				float x = MathHelper.RandomRange(-17f, 17f);
				Vector3 p = new(x, 0, z);
				var cover = Level.FirstBlockingBox(p + new Vector3(0, 0.05f, 0), 0.6f, 1.8f, 0.45f, 0f);
				bool crowded = Targets.Any(t => t.Position.DistanceTo(p) < 9f);
				if (!cover.HasValue && !crowded)
				{
					// The ground probe starts half a unit above the spot so the target sits on
					// whatever floor is there.
					p.Y = Level.GroundHeight(p + new Vector3(0, 0.5f, 0), 0.3f, 0.45f);
					return p;
				}
			}
			return new(MathHelper.RandomRange(-10f, 10f), 0, -MathHelper.RandomRange(15f, 40f));
		}
		void SpawnTarget()
		{
			Vector3 pos = FindTargetSpawnPoint();
			// Atan2(x, z) of the vector toward Level.Offset turns the target to face that point.
			Vector3 lookAt = (Level.Offset - pos);
			float yaw = MathF.Atan2(lookAt.X, lookAt.Z);
			Target t = new(pos, yaw);
			// Felled is wired to the overload below so every target's fall plays a hit sound and
			// effect.
			t.Felled = HandleTargetHit;
			AddChild(t);
			Targets.Add(t);
		}
		void HandleTargetHit(Target target)
		{
			Vector3 p = target.Chest;
			float dist = (p - CameraPos).Length();
			// Volume falls off as 10 / distance, clamped to 0.15–0.9. At 20 units this gives 0.5;
			// closer than about 11 units it hits the 0.9 cap.
			AudioSystem.Instance?.PlayClip(AppHost.StringTable.n(), Bus.Hit, MathHelper.Clamp(10f / MathF.Max(dist, 1f), 0.15f, 0.9f));
			// A ray from 1 unit above the chest to 3 below finds the ground under the target for
			// the effect; with no ground hit, no effect is spawned.
			var ray = Level.Raycast(p + new Vector3(0, 1.0f, 0), p - new Vector3(0, 3.0f, 0), false);
			if (ray is World.RayHit r) VisualEffects.SpawnScorchMark(r.Position, MathHelper.RandomRange(0.9f, 1.5f));
		}
		void UpdateTargets(float delta)
		{
			// In practice mode the reserve is held at 999 or more every frame.
			Ammo2 = System.Math.Max(Ammo2, 999);
			// Iterating a copy lets targets be removed from Targets inside the loop. A felled
			// target stays visible for 4 seconds before it is freed.
			foreach (Target t in Targets.ToList())
			{
				if (!t.IsAlive && t.ElapsedTime > 4f)
				{
					t.IsIgnored = true;
					t.QueueFree();
					Targets.Remove(t);
				}
			}
			// TargetRespawnTimer counts down as a respawn timer. While fewer than five targets are alive, one
			// is spawned every 1.2 seconds rather than all at once.
			TargetRespawnTimer -= delta;
			if (Targets.Count(t => t.IsAlive) < 5 && TargetRespawnTimer <= 0f)
			{
				TargetRespawnTimer = 1.2f;
				SpawnTarget();
			}
		}
		public Vector3 CameraPos
		{
			get
			{
				return Camera.GlobalPosition;
			}
		}
		public Vector2 GetCrosshairState()
		{
			// Below 40 health the second value rises linearly to 0.85 at zero; e.g. health 20
			// gives (20/40) × 0.85 = 0.425. When dead it is fixed at 0.9.
			float lowHpTint = Health < 40 ? (40f - Health) / 40f * 0.85f : 0f;
			return new(MathF.Min(1, DamageFlash + (IsAlive ? 0f : 0.4f)), IsAlive ? lowHpTint : 0.9f);
		}
		/// <summary>Bodycam roll that leans into turns, eased toward the look speed each frame.</summary>
		private float bodycamSway;
		public void ProcessFrame(float delta)
		{
			ElapsedTime += delta;
			GameSettings set = GameSettings.Instance;
			WeaponStats current = Weapons[WeaponIndex].Data;
			// Due actions are collected before being removed and invoked afterwards, so actions
			// that schedule new ones do not touch the list mid-pass.
			if (DelayedActions.Count > 0)
			{
				var dueActions = DelayedActions.Where(IsTimerElapsed).ToList();
				DelayedActions.RemoveAll(IsActionDue);
				foreach (var p in dueActions) p.Item2();
			}
			CameraShake = MathHelper.Damp(CameraShake, 0, 3.5f, delta);
			IsPlaying = false;
			DamageFlash = MathHelper.Damp(DamageFlash, 0f, 1.4f, delta);
			// Walking backwards lets RemoveAt run without skipping entries. The tuple copy must be
			// written back because a list indexer returns a copy of a value tuple.
			for (int i = BotSightings.Count - 1; i >= 0; i--)
			{
				var sighting = BotSightings[i];
				sighting.Item2 -= delta;
				if (sighting.Item2 <= 0f) BotSightings.RemoveAt(i);
				else BotSightings[i] = sighting;
			}
			HandleFireInput();
			// When not alive only the tick and recording run; input, movement and firing are
			// skipped.
			if (!IsAlive)
			{
				Tick(delta);
				if (HasCustomOrigin) RecordFrame(delta);
				return;
			}
			if (NetFrozen)
			{
				Input.ResetFrame();
				SyncNetwork(delta);
				return;
			}
			// Regeneration starts 5 seconds after RoundTime at 9 health per second, so 50 to 100
			// takes about 5.6 seconds.
			if (set.HealthRegen && ElapsedTime - RoundTime > 5) Health = MathF.Min(100f, Health + 9 * delta);
			// LowHealthBreathTimer replays the breath clip every 0.85 seconds while health is under 35.
			if (Health < 35) { LowHealthBreathTimer -= delta; if (LowHealthBreathTimer <= 0f) { AudioSystem.Instance?.PlayClip(AppHost.StringTable.T(), Bus.Breath, 0.9f); LowHealthBreathTimer = 0.85f; } }
			Vector2 moveInput = Vector2.Zero;
			if (Input.IsHeld(GameAction.Forward)) moveInput.Y++;
			if (Input.IsHeld(GameAction.Back)) moveInput.Y--;
			if (Input.IsHeld(GameAction.Right)) moveInput.X++;
			if (Input.IsHeld(GameAction.Left)) moveInput.X--;
			// A true result from UpdatePlayer zeroes look input and, below, blocks aiming, crouch,
			// movement, sprint, slide and jump for the frame.
			bool drone = UpdatePlayer(delta, moveInput);
			if (drone) { Input.AxisX = 0f; Input.AxisY = 0f; }
			float baseFov = (float)set.Fov;
			float targetFov = MathHelper.Lerp(baseFov, current.AdsFov, MathHelper.EaseInOutQuad(AimAmount));
			float sense = (float)set.Sensitivity * 0.0022f;
			// Aim sensitivity is scaled by tan(fov/2) relative to the base FOV so aiming feels
			// consistent when zoomed. E.g. base 90 and target 60 multiply by tan(30°)/tan(45°) ≈
			// 0.577 on top of the ADS or scope setting.
			if (AimAmount > 0.5f) sense *= (float)(current.HasScope ? set.ScopeSensitivity : set.AdsSensitivity) * MathF.Tan(targetFov * MathF.PI / 360f) / MathF.Tan(baseFov * MathF.PI / 360f);
			Yaw -= Input.AxisX * sense; ViewPitch -= Input.AxisY * sense * (set.InvertY ? -1 : 1);
			// ViewPitch holds the view pitch, since it feeds BodyRoot's X rotation, and is clamped
			// to ±1.5 radians.
			ViewPitch = MathHelper.Clamp(ViewPitch, -1.5f, 1.5f);
			bool aimIntent;
			// In toggle modes IsAimToggled, IsCrouchToggled and IsSprintRequested keep the latched aim, crouch
			// and sprint states. Otherwise those states follow the held input each frame.
			if (set.AdsToggle) { if (Input.WasPressedThisFrame(GameAction.Aim)) IsAimToggled = !IsAimToggled; aimIntent = IsAimToggled && !drone; }
			else aimIntent = Input.IsHeld(GameAction.Aim) && !drone;
			if (set.CrouchToggle) { if (Input.WasPressedThisFrame(GameAction.Crouch)) IsCrouchToggled = !IsCrouchToggled; IsCrouched = IsCrouchToggled; }
			else IsCrouched = Input.IsHeld(GameAction.Crouch) && !drone;
			if (set.SprintToggle) { if (Input.WasPressedThisFrame(GameAction.Sprint)) IsSprintRequested = !IsSprintRequested; }
			else IsSprintRequested = Input.IsHeld(GameAction.Sprint);
			Vector2 move = Vector2.Zero;
			if (Input.IsHeld(GameAction.Forward)) move.Y += 1;
			if (Input.IsHeld(GameAction.Back)) move.Y -= 1;
			if (Input.IsHeld(GameAction.Right)) move.X += 1;
			if (Input.IsHeld(GameAction.Left)) move.X -= 1;
			if (drone) { move = Vector2.Zero; IsSprintRequested = false; }
			bool moving = move.Length() > 0;
			// SlideCooldown is the slide cooldown and is decremented unconditionally.
			SlideCooldown -= delta;
			float horizontalSpeed = MathHelper.Hypot(PlayerVelocity.X, PlayerVelocity.Z);
			Vector3 fwd = Vec3(-MathF.Sin(Yaw), 0, -MathF.Cos(Yaw));
			Vector3 right = Vec3(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));
			// A slide starts only when grounded, not already sliding and off cooldown. It is
			// triggered by the slide key, or by crouch while moving faster than 3.4 units per
			// second.
			if (SlideTimer <= 0f && SlideCooldown <= 0f && IsGrounded && !drone && (Input.WasPressedThisFrame(GameAction.Slide) || (Input.WasPressedThisFrame(GameAction.Crouch) && horizontalSpeed > 3.4f)))
			{
				Vector3 dir = fwd * move.Y + right * move.X;
				// Above 1.2 units per second the slide follows the current velocity, not the
				// input; with neither, it goes straight ahead.
				if (horizontalSpeed > 1.2f) dir = Vec3(PlayerVelocity.X, 0, PlayerVelocity.Z);
				if (dir.Length() < 0.01f) dir = fwd;
				// Slide speed is 1.4 × the current speed, at least 4.5 and capped at 9.2. E.g.
				// sprinting at 6.9 gives 9.66, capped to 9.2. SlideTimer then counts the
				// 0.75-second slide and SlideCooldown the 1.05-second cooldown.
				SlideDirection = dir.Normalized(); SlideStartSpeed = MathF.Min(9.2f, MathF.Max(horizontalSpeed, 4.5f) * 1.4f); SlideTimer = 0.75f; SlideCooldown = 1.05f;
				IsSprintRequested = false; AudioSystem.Instance?.PlayClip(AppHost.StringTable.s(), Bus.Foot, 0.8f);
			}
			if (SlideTimer > 0f)
			{
				// Crouch is forced for the whole slide. When it ends the player stays crouched
				// only if crouch is still held or latched.
				SlideTimer -= delta; IsCrouched = true;
				if (SlideTimer <= 0f && !(set.CrouchToggle ? IsCrouchToggled : Input.IsHeld(GameAction.Crouch))) IsCrouched = false;
			}
			if (IsCrouched)
			{
				// Crouching clears the sprint flag when sprint toggle is on and keeps it
				// otherwise.
				IsSprintRequested = IsSprintRequested && !set.SprintToggle && IsSprintRequested;
			}
			// Sprint needs forward input, no crouch and, with stamina on, no exhaustion.
			// IsSprinting then carries the effective sprint state, which aiming, firing or being
			// airborne cancels.
			bool sprinting = IsSprintRequested && move.Y > 0 && !IsCrouched && (!set.Stamina || !IsExhausted);
			IsSprinting = sprinting && !aimIntent && !Input.IsHeld(GameAction.Fire) && IsGrounded;
			if (set.SprintToggle && !(move.Y > 0)) {IsSprintRequested = false;}
			if (set.Stamina)
			{
				if (IsSprinting && moving)
				{
					// Stamina drains at 1 / SprintDuration per second (at least a 1-second
					// duration) and StaminaRegenDelay holds off regeneration. Hitting zero sets
					// IsExhausted until stamina climbs back above 0.45.
					StaminaLevel -= delta / (float)System.Math.Max(1f, set.SprintDuration); StaminaRegenDelay = 1f;
					if (StaminaLevel <= 0f) { StaminaLevel = 0f; IsExhausted = true; IsSprinting = false; IsSprintRequested = false; BreathSoundTimer = 0f; }
				}
				else
				{
					StaminaRegenDelay -= delta;
					// After the 1-second delay stamina refills at 0.2 per second standing or 0.11
					// moving, times 1.2 while crouched.
					if (StaminaRegenDelay <= 0f) StaminaLevel = MathF.Min(1f, StaminaLevel + delta * (moving ? 0.11f : 0.2f) * (IsCrouched ? 1.2f : 1f));
				}
				if (IsExhausted && StaminaLevel > 0.45f) IsExhausted = false;
			}
			else { StaminaLevel = 1f; IsExhausted = false; }
			// Breathing intensity rises as stamina falls below 0.8; e.g. stamina 0.4 gives
			// (0.4/0.8) × 1.25 = 0.625. Exhaustion holds it at 0.9 or more. It rises quickly (rate
			// 2.2) and fades slowly (0.3).
			float sprintBreath = set.Stamina ? MathF.Max(MathHelper.Clamp((0.8f - StaminaLevel) / 0.8f * 1.25f, 0f, 1f), IsExhausted ? 0.9f : 0f) : 0f;
			BreathIntensity = sprintBreath > BreathIntensity ? MathHelper.Damp(BreathIntensity, sprintBreath, 2.2f, delta) : MathHelper.Damp(BreathIntensity, sprintBreath, 0.3f, delta);
			// BreathSoundTimer times the breath clip, whose interval shortens from 1.7 to 0.95 seconds as
			// intensity grows.
			if (BreathIntensity > 0.1f) { BreathSoundTimer -= delta; if (BreathSoundTimer <= 0f) { AudioSystem.Instance?.PlayClip(AppHost.StringTable.r(), Bus.Breath, MathF.Min(1f, 0.25f + BreathIntensity * 0.85f)); BreathSoundTimer = MathHelper.Lerp(1.7f, 0.95f, BreathIntensity); } }
			float speed = 4.5f;
			// Speeds are 4.5 base, 6.9 sprint, 2.1 crouch and 2.3 walk. Aiming past halfway caps
			// them at 1.9 scoped or 2.8, and exhaustion cuts a further 20%.
			if (IsSprinting) speed = 6.9f; else if (IsCrouched) speed = 2.1f; else if (Input.IsHeld(GameAction.Walk)) speed = 2.3f;
			if (AimAmount > 0.5f && !IsSprinting) speed = MathF.Min(speed, current.HasScope ? 1.9f : 2.8f);
			if (IsExhausted) speed *= 0.8f;
			Vector3 fwd2 = fwd;
			Vector3 right2 = right;
			Vector3 wish = fwd2 * move.Y + right2 * move.X;
			if (wish.Length() > 0) wish = wish.Normalized();
			Vector3 wishSpeed = wish * speed;
			// Velocity approaches the wished speed at rate 11 on the ground but only 2.2 in the
			// air, giving limited air control.
			float accel = IsGrounded ? 11f : 2.2f;
			if (SlideTimer > 0f)
			{
				// The slide speed eases from SlideStartSpeed down to 2.2 along a smoothstep of
				// the remaining slide time. Input only bends the slide direction slowly, at 1.2
				// per second.
				float p = MathHelper.Clamp(SlideTimer / 0.75f, 0, 1);
				float mag = MathHelper.Lerp(2.2f, SlideStartSpeed, p * p * (3f - 2f * p));
				PlayerVelocity.X = SlideDirection.X * mag; PlayerVelocity.Z = SlideDirection.Z * mag;
				if (wish.Length() > 0) SlideDirection = (SlideDirection + wish * delta * 1.2f).Normalized();
			}
			else { PlayerVelocity.X = MathHelper.Damp(PlayerVelocity.X, wishSpeed.X, accel, delta); PlayerVelocity.Z = MathHelper.Damp(PlayerVelocity.Z, wishSpeed.Z, accel, delta); }
			// Jumping needs ground contact and is allowed while crouched only mid-slide, which it
			// cancels. With 5 up and 15 gravity the apex is about 0.83 units after a third of a
			// second. It also costs 0.05 stamina and delays regeneration by at least 0.6 seconds.
			if (IsGrounded && Input.WasPressedThisFrame(GameAction.Jump) && (!IsCrouched || SlideTimer > 0f) && !drone)
			{
				if (SlideTimer > 0f) { SlideTimer = 0f; IsCrouched = false; }
				PlayerVelocity.Y = 5f; IsGrounded = false;
				if (set.Stamina) { StaminaLevel = MathF.Max(0, StaminaLevel - 0.05f); StaminaRegenDelay = MathF.Max(StaminaRegenDelay, 0.6f); }
			}
			PlayerVelocity.Y -= 15f * delta;
			// If something overhead leaves less than 1.82 units of standing room, crouch is forced
			// so the player cannot stand up into it.
			if (!IsCrouched && Level.FindFloorAbove(PlayerPosition, 0.288f, PlayerPosition.Y + 0.45f) is float c && c - PlayerPosition.Y < 1.82f) IsCrouched = true;
			float height = IsCrouched ? 1.25f : 1.8f;
			Vector3 delta2 = Vec3(PlayerVelocity.X * delta, 0, PlayerVelocity.Z * delta);
			// Only horizontal motion is swept against the level; vertical motion is applied
			// afterwards.
			Vector3 next = Level.SweepMove(PlayerPosition, delta2, 0.32f, height, 0.45f);
			// On an axis where the sweep moved less than requested, velocity is halved, so pushing
			// into walls does not keep full speed.
			if (MathF.Abs(next.X - PlayerPosition.X - delta2.X) > 0.0005f && MathF.Abs(delta2.X) > 0.0005f) PlayerVelocity.X *= 0.5f;
			if (MathF.Abs(next.Z - PlayerPosition.Z - delta2.Z) > 0.0005f && MathF.Abs(delta2.Z) > 0.0005f) PlayerVelocity.Z *= 0.5f;
			// A slide that achieves under 35% of its intended distance is cut down to at most 0.08
			// seconds left.
			if (SlideTimer > 0f && MathHelper.Hypot(next.X - PlayerPosition.X, next.Z - PlayerPosition.Z) < MathHelper.Hypot(delta2.X, delta2.Z) * 0.35f) SlideTimer = MathF.Min(SlideTimer, 0.08f);
			next.Y = PlayerPosition.Y + PlayerVelocity.Y * delta;
			next.X = MathHelper.Clamp(next.X, ArenaBounds.Item1, ArenaBounds.Item2); next.Z = MathHelper.Clamp(next.Z, ArenaBounds.Item3, ArenaBounds.Item4);
			// Rising into a ceiling clamps the head just under it, never below the previous
			// height, and kills upward velocity.
			if (PlayerVelocity.Y > 0 && Level.FindFloorAbove(next, 0.288f, PlayerPosition.Y + 0.45f) is float ceiling && next.Y + height > ceiling) { next.Y = MathF.Max(PlayerPosition.Y, ceiling - height); PlayerVelocity.Y = 0; }
			float floorY = Level.GroundHeight(Vec3(next.X, MathF.Max(next.Y, PlayerPosition.Y), next.Z), 0.32f, 0.45f);
			// Being more than 0.6 below the floor snaps the player back up instead of letting them
			// sink through.
			if (next.Y < floorY - 0.6f) { next.Y = floorY; }
			if (next.Y <= floorY)
			{
				// Landing faster than 5 downward plays an impact clip scaled by speed/9 and dips
				// the view by up to 0.12. E.g. −8 gives a dip of 0.096.
				if (!IsGrounded && PlayerVelocity.Y < -5) { AudioSystem.Instance?.PlayClip(AppHost.StringTable.R(), Bus.Foot, MathF.Min(1f, -PlayerVelocity.Y / 9f)); LandingDip = MathF.Min(0.12f, -PlayerVelocity.Y * 0.012f); }
				next.Y = floorY; PlayerVelocity.Y = 0.0f; IsGrounded = true;
			}
			else if (next.Y - floorY > 0.06f) IsGrounded = false;
			// If the new position overlaps geometry, a pushed-out position is used when it is
			// clear. Otherwise the last clear position in LastClearPosition is restored, provided it is
			// within 4 units, for at most 0.3 accumulated seconds before the overlap is allowed.
			if (Level.FirstBlockingBox(next, 0.272f, height, 0.45f, 0.4f).HasValue)
			{
				Vector3 pushed = Level.ResolvePenetration(next, 0.32f, height, 0.45f);
				if (!Level.FirstBlockingBox(pushed, 0.272f, height, 0.45f, 0.4f).HasValue) { next = pushed; StuckTime = 0f; LastClearPosition = next; }
				else if (StuckTime < 0.3f) { if ((LastClearPosition - next).Length() < 4f) { StuckTime += delta; next = LastClearPosition; PlayerVelocity.X = 0f; PlayerVelocity.Z = 0f; } }
			}
			else { StuckTime = 0f; LastClearPosition = next; }
			PlayerPosition = next;
			Crouch = MathHelper.Damp(Crouch, IsCrouched ? 1f : 0f, 10f, delta);
			SlideBlend = MathHelper.Damp(SlideBlend, SlideTimer > 0f ? 1f : 0f, SlideTimer > 0f ? 14 : 6, delta);
			LandingDip = MathHelper.Damp(LandingDip, 0f, 7f, delta);
			bool bodycam = set.Bodycam;
			// Eye height goes from 1.64 standing to 1.08 crouched (1.45 and 0.98 with bodycam).
			// Landing dip and up to 0.22 of slide drop are subtracted.
			float eyeHeight = (bodycam ? MathHelper.Lerp(1.45f, 0.98f, Crouch) : MathHelper.Lerp(1.64f, 1.08f, Crouch)) - LandingDip - SlideBlend * 0.22f;
			float speedXZ = MathHelper.Hypot(PlayerVelocity.X, PlayerVelocity.Z);
			// FootstepDistance accumulates distance walked on the ground. A footstep plays every 0.92
			// units, 1.35 when sprinting and 0.75 when crouching or walking, with matching
			// volumes.
			if (IsGrounded && speedXZ > 0.6f && SlideTimer <= 0f) { FootstepDistance += speedXZ * delta; bool sneaking = IsCrouched || Input.IsHeld(GameAction.Walk); float stepInterval = IsSprinting ? 1.35f : sneaking ? 0.75f : 0.92f; if (FootstepDistance > stepInterval) { FootstepDistance = 0f; AudioSystem.Instance?.PlayClip(AppHost.StringTable.q(), Bus.Foot, IsSprinting ? 0.95f : sneaking ? 0.22f : 0.55f); StepFootsteps(); } }
			bool canAimNow = aimIntent && !IsSprinting && ReloadTimer <= 0f && WeaponDrawTimer <= 0.1f;
			// AimAmount moves by delta / Inertia, so an inertia of 0.25 reaches full aim in 0.25
			// seconds. It cannot rise during sprint, reload or the weapon draw.
			AimAmount = MathHelper.Clamp(AimAmount + (canAimNow ? delta : -delta) / current.Inertia, 0f, 1f);
			SprintBlend = MathHelper.Damp(SprintBlend, IsSprinting ? 1 : 0, 9f, delta);
			if (Input.WasPressedThisFrame(GameAction.Light)) { IsFlashlightOn = !IsFlashlightOn; Flashlight.Visible = IsFlashlightOn; Flashlight.LightEnergy = IsFlashlightOn ? (set.TimeOfDay == 3 ? 2.5f : 6f) : 0; AudioSystem.Instance?.PlayClip(AppHost.StringTable.K(), Bus.UI, 0.5f); }
			HandleToolInput(delta);
			GameAction[] weaponActions = { GameAction.Weapon1, GameAction.Weapon2, GameAction.Weapon3, GameAction.Weapon4 };
			// A number key leaves the drone or other tools for the gun and imposes a 0.3-second
			// draw, then switches slot if it differs.
			for (int n = 0; n < weaponActions.Length; n++) if (Input.WasPressedThisFrame(weaponActions[n])) { if (ActiveTool == Tool.Drone) UpdateDroneAction(); if (ActiveTool != Tool.Gun && ActiveTool != Tool.Grenade) { ActiveTool = Tool.Gun; FireCooldown = -1f; WeaponDrawTimer = 0.3f; } if (n != WeaponIndex) SwitchWeapon(n); }
			// The modulo keeps the index in range; e.g. with four weapons at slot 0 the previous
			// slot is (0 + 4 − 1) % 4 = 3.
			if (Input.Trigger > 0.5f) SwitchWeapon((WeaponIndex + Weapons.Count - 1) % Weapons.Count); else if (Input.Trigger < -0.5f) SwitchWeapon((WeaponIndex + 1) % Weapons.Count);
			FireIntervalTimer -= delta;
			if (WeaponDrawTimer > 0f) WeaponDrawTimer -= delta;
			if (BoltCycleTimer > 0f) BoltCycleTimer -= delta;
			if (ReloadTimer > 0f)
			{
				ReloadTimer -= delta;
				if (ReloadTimer <= 0f)
				{
					// The reload completes when its timer runs out and fills only what is missing
					// from the reserve. E.g. magazine 30, 12 loaded and 10 in reserve gives 22
					// loaded and 0 in reserve. ReserveAmmo, used as the burst shot counter,
					// restarts.
					ReloadTimer = 0f;
					Weapon w = Weapons[WeaponIndex];
					int needed = w.Data.MagazineSize - w.AmmoLoaded;
					int fromReserve = set.InfiniteAmmo ? needed : System.Math.Min(needed, Ammo2);
					w.AmmoLoaded += fromReserve;
					if (!set.InfiniteAmmo) Ammo2 -= fromReserve;
					w.ReserveAmmo = 0;
				}
			}
			Weapon currentWeapon = Weapons[WeaponIndex];
			if (Input.WasPressedThisFrame(GameAction.Reload) && ReloadTimer <= 0f && currentWeapon.AmmoLoaded < currentWeapon.Data.MagazineSize && WeaponDrawTimer <= 0f) StartReload();
			UpdateAction(delta, aimIntent);
			// Firing needs reload, draw, bolt cycle and fire interval all finished, and the sprint
			// blend under 0.35.
			bool ready = ReloadTimer <= 0f && WeaponDrawTimer <= 0.05f && BoltCycleTimer <= 0f && SprintBlend < 0.35f && FireIntervalTimer <= 0f;
			bool shouldFire = currentWeapon.Data.IsAutomatic ? Input.IsHeld(GameAction.Fire) : Input.WasPressedThisFrame(GameAction.Fire);
			// Automatic weapons fire while the button is held and others once per press. Pressing
			// on an empty magazine plays a click and starts a reload instead.
			if (shouldFire && ready && ActiveTool == Tool.Gun) { if (currentWeapon.AmmoLoaded > 0 || set.InfiniteAmmo) FireWeapon(currentWeapon); else if (Input.WasPressedThisFrame(GameAction.Fire)) { AudioSystem.Instance?.PlayClip(AppHost.StringTable.K(), Bus.Gun, 0.8f); StartReload(); } }
			// The burst counter resets once the trigger is released for 1.6 fire intervals. E.g.
			// MuzzleVelocity 600 gives a 0.1-second interval, so the reset comes after 0.16
			// seconds.
			if (!Input.IsHeld(GameAction.Fire) && ElapsedTime - LastShotTime > 60f / currentWeapon.Data.MuzzleVelocity * 1.6f) currentWeapon.ReserveAmmo = 0;
			// The recoil offset in ViewKick decays exponentially at the weapon's Sway rate once
			// 0.06 seconds have passed after the interval.
			if (ElapsedTime - LastShotTime > 60f / currentWeapon.Data.MuzzleVelocity + 0.06f) ViewKick *= Mathf.Exp(-currentWeapon.Data.Sway * delta);
			SpreadBloom = MathHelper.Damp(SpreadBloom, 0f, 4.5f, delta);
			CurrentSpread = GetWeaponSpread(currentWeapon.Data, speedXZ) + SpreadBloom;
			// CameraRoot holds position and yaw including recoil yaw; BodyRoot below adds eye
			// height and pitch including recoil pitch and sway.
			CameraRoot.Position = PlayerPosition;
			CameraRoot.Rotation = Vec3(0, Yaw + ViewKick.X, 0);
			// Sway grows with breathing intensity, plus a small extra when fully scoped. Sines at
			// unrelated frequencies keep the motion from looking periodic.
			float swayScale = BreathIntensity * 0.012f + (currentWeapon.Data.HasScope && AimAmount > 0.9f ? 0.0018f : 0f);
			float swayPitch = MathF.Sin(ElapsedTime * 1.9f) * swayScale + MathF.Sin(ElapsedTime * 0.73f) * swayScale * 0.5f;
			float swayYaw = MathF.Cos(ElapsedTime * 1.27f) * swayScale * 0.7f;
			BodyRoot.Position = Vec3(0, eyeHeight, 0);
			BodyRoot.Rotation = Vec3(ViewPitch + ViewKick.Y + swayPitch, swayYaw, 0);
			float landingView = IsGrounded ? MathHelper.Clamp(speedXZ / 4.5f, 0f, 1.6f) : 0f;
			BobAmount = MathHelper.Damp(BobAmount, landingView, 8f, delta);
			BobPhase3 += speedXZ * delta * 1.9f;
			float bobScale = (set.ViewBob ? 1f : 0.15f) * (1 - AimAmount * 0.75f) * (bodycam ? 1.8f : 1f);
			// The lateral cosine and vertical absolute sine give two vertical bumps per
			// side-to-side cycle. Aiming reduces bob by up to 75%, bodycam multiplies it by 1.8,
			// and disabled bob leaves 15%.
			Camera.Position = Vec3(MathF.Cos(BobPhase3) * 0.022f * BobAmount, MathF.Abs(MathF.Sin(BobPhase3)) * 0.035f * BobAmount - 0.015f * BobAmount, 0) * bobScale;
			// CameraShake scales a fast handheld shake and decays toward zero each frame.
			Vector3 cameraHandheldRot = Vec3(MathF.Sin(ElapsedTime * 31) * 0.6f + MathF.Sin(ElapsedTime * 17.3f), MathF.Sin(ElapsedTime * 23.7f) + MathF.Sin(ElapsedTime * 11.1f) * 0.5f, MathF.Sin(ElapsedTime * 19.3f)) * CameraShake * 0.012f;
			Vector3 bodycamHandheldRot = bodycam ? Vec3(MathF.Sin(ElapsedTime * 1.3f) * 0.0016f + MathF.Sin(ElapsedTime * 3.1f) * 0.0007f, MathF.Sin(ElapsedTime * 1.7f) * 0.0013f + MathF.Sin(ElapsedTime * 4.3f) * 0.0005f, 0f) * (1f - AimAmount * 0.6f) : Vector3.Zero;
			bodycamSway = MathHelper.Damp(bodycamSway, bodycam ? MathHelper.Clamp(-Input.AxisX * 0.0005f, -0.045f, 0.045f) : 0f, 6f, delta);
			Camera.Rotation = Vec3(cameraHandheldRot.X + bodycamHandheldRot.X, cameraHandheldRot.Y + bodycamHandheldRot.Y, MathF.Sin(BobPhase3) * 0.005f * BobAmount * bobScale + cameraHandheldRot.Z + bodycamSway + SlideBlend * 0.07f);
			// Sprint widens the FOV by up to 5 degrees; bodycam adds 12 degrees that fade out as
			// aim eases in.
			Camera.Fov = targetFov + SprintBlend * 5f + (bodycam ? 12f * (1f - MathHelper.EaseInOutQuad(AimAmount)) : 0f);
			UpdateViewModel2(delta);
			UpdateWeaponView(delta, currentWeapon);
			currentWeapon.UpdateMuzzleFlash(delta);
			// Bot mode updates enemies, corpses, walkers, debris, round and network; practice mode
			// recycles and animates targets.
			if (HasCustomOrigin)
			{
				foreach (var w in Enemies) w.Update(delta, this);
				UpdateCorpses(delta);
				UpdateWalkers(delta); UpdateDebris(delta); UpdateRound(delta); SyncNetwork(delta);
			}
			else
			{
				UpdateTargets(delta);
				foreach (Target t in Targets) t.Animate(delta, ElapsedTime);
			}
			UpdateFlickerLights(delta);
			VisualEffects.Process(delta);
			UpdatePickups(delta); UpdateProjectiles(delta);
			if (IsSpectating) UpdateTutorial(delta);
			if (Input.WasPressedThisFrame(GameAction.View)) ToggleThirdPerson();
			UpdateCameraOffset();
			if (HasCustomOrigin) RecordFrame(delta);
			// ViewCamera mirrors the posed camera's transform and FOV after all per-frame changes.
			ViewCamera.GlobalTransform = Camera.GlobalTransform;
			ViewCamera.Fov = Camera.Fov;
			Input.ResetFrame();
		}
		/// <summary>
		/// Spread in degrees goes from set.ReloadTimeEmpty at hip to set.RecoilKick at full aim. A
		/// movement penalty of speed/4.5 (capped at 1.5) times set.RecoilRecovery is reduced by up
		/// to 65% when aiming. Being airborne adds 4, crouch multiplies by 0.75, and breathing adds
		/// up to 1.2.
		/// </summary>
		float GetWeaponSpread(WeaponStats set, float speed)
		{
			float ads = MathHelper.EaseInOutQuad(AimAmount);
			float spreadDeg = MathHelper.Lerp(set.ReloadTimeEmpty, set.RecoilKick, ads);
			spreadDeg += MathHelper.Clamp(speed / 4.5f, 0, 1.5f) * set.RecoilRecovery * (1f - ads * 0.65f);
			if (!IsGrounded) spreadDeg += 4.0f;
			if (IsCrouched) spreadDeg *= 0.75f;
			spreadDeg += BreathIntensity * 1.2f;
			return spreadDeg;
		}
		void SwitchWeapon(int index)
		{
			// Re-selecting the current slot or an out-of-range index does nothing.
			if (index == WeaponIndex || index < 0 || index >= Weapons.Count) return;
			EndAction();
			Weapons[WeaponIndex].Visible = false;
			WeaponIndex = index;
			Weapons[WeaponIndex].Visible = true;
			// A 0.45-second draw blocks firing until it falls to 0.05. The reload and bolt cycle
			// are cancelled and aim restarts from zero.
			WeaponDrawTimer = 0.45f; ReloadTimer = 0f; BoltCycleTimer = 0f; AimAmount = 0f;
			ViewKick *= 0.5f;
			AudioSystem.Instance?.PlayClip(AppHost.StringTable.k(), Bus.Gun, 0.5f);
		}
		void StartReload()
		{
			Weapon weapon = Weapons[WeaponIndex];
			// No reload starts while one is running, with a full magazine, or with a tool other
			// than the gun out.
			if (ReloadTimer > 0f || weapon.AmmoLoaded >= weapon.Data.MagazineSize || ActiveTool != Tool.Gun) return;
			if (Ammo2 <= 0 && !GameSettings.Instance.InfiniteAmmo)
			{
				Hud?.ShowNotice(AppHost.StringTable.Cd());
				return;
			}
			// The rounds are transferred only when ProcessFrame counts this timer down to zero, so
			// switching weapons before then loses the reload.
			ReloadTimer = weapon.Data.ReloadTime;
			ReceiverCopyDropped = false; BoltCycleTimer = 0;
			AudioSystem.Instance?.PlayClip(weapon.Data.ShotSoundPath, Bus.Gun, 0.75f);
			ScheduleSound(weapon);
		}
		void FireWeapon(Weapon wep)
		{
			var set = GameSettings.Instance;
			if (!set.InfiniteAmmo) wep.AmmoLoaded--;
			WeaponStats current = wep.Data;
			// FireIntervalTimer is the fire interval, 60 / MuzzleVelocity seconds (600 gives 0.1).
			// LastShotTime records the shot time for the burst reset and recoil decay.
			FireIntervalTimer = 60f / current.MuzzleVelocity; LastShotTime = ElapsedTime;
			Stats.Shots++; 
			int bulletIdx = wep.ReserveAmmo;
			wep.ReserveAmmo++;
			// The first shot of a burst while nearly standing still gets half the spread.
			float dispersion = (wep.ReserveAmmo == 1 && MathHelper.Hypot(PlayerVelocity.X, PlayerVelocity.Z) < 0.5f ? 0.5f : 1f) * CurrentSpread;
			SpreadBloom = MathF.Min(2.5f, SpreadBloom + (current.IsAutomatic ? 0.2f : 0.35f) * (1f - AimAmount * 0.6f));
			Transform3D cam = Camera.GlobalTransform;
			Vector3 start = cam.Origin;
			Vector3 dir = -cam.Basis.Z.Normalized();
			if (ThirdPerson)
			{
				dir = AimDirection(start, dir);
				start = EyePos;
			}
			Vector3 right = cam.Basis.X.Normalized();
			Vector3 up = cam.Basis.Y.Normalized();
			// The square root of the random value spreads hits evenly over the cone's disc instead
			// of bunching them at the centre.
			float spreadRad = dispersion * MathF.Sqrt(MathHelper.RandomUnit()) * MathF.PI / 180f;
			float randomAngle = MathHelper.RandomRange(0f, MathF.Tau);
			Vector3 direction = (dir + right * MathF.Tan(spreadRad * MathF.Cos(randomAngle)) + up * MathF.Tan(spreadRad * MathF.Sin(randomAngle))).Normalized();
			// The shot is sent to the match with its origin and direction before local hit
			// resolution.
			Match?.Send(new RoomState
			{
				Kind = AppHost.StringTable.CE(),
				WeaponSlot = WeaponIndex,
				Aim = RoomState.ToFloats(start),
				Direction = RoomState.ToFloats(direction)
			});
			World.RayHit? wallHit = Level.Raycast(start, start + direction * 1200, false);
			// A wall hit shortens the range used by all later tests, so nothing behind the wall
			// can be hit.
			float bulletRange = wallHit == null ? 1200 : wallHit.Value.Height * 1200 + 0.05f;
			Target target = null;
			(float d, Vector3 head, Vector3 chest, Zone zone) targetHit = default;
			foreach (Target t in Targets)
			{
				var hit = t.RaycastHit(start, direction, bulletRange);
				if (hit != null && (target == null || hit.Value.Item1 < targetHit.d))
				{
					target = t;
					targetHit = hit.Value;
				}
			}
			Humanoid dummy = null;
			(float d, Vector3 head, Vector3 chest, Zone zone, string part, Node3D node) dummyHit = default;
			// Each later search is limited to the nearest hit so far, so the chosen branch below
			// is always the closest hit.
			float nearest = target == null ? bulletRange : targetHit.d;
			foreach (Humanoid dummy1 in Enemies.Concat(Corpses))
			{
				var hit = dummy1.RaycastBody(start, direction, nearest);
				if (hit != null && (dummy == null || hit.Value.Item1 < dummyHit.d)) { dummy = dummy1; dummyHit = hit.Value; }
			}
			IsPlaying = true;
			if (HasCustomOrigin)
			{
				foreach (var w in Enemies)
				{
					if (w.IsAlive)
					{
						// Living enemies within 75 units are notified of the shot at the player's
						// position.
						if ((w.GroundPosition - PlayerPosition).Length() < 75)
						{
							w.NotifyNoise(PlayerPosition, ElapsedTime);
						}
					}
				}
			}
			var playerHit = Match == null ? null : RaycastPlayers(start, direction, dummy == null ? nearest : dummyHit.d);
			if (playerHit != null)
			{
				ApplyHit(playerHit.Value.Item1.Id, playerHit.Value.Item2.Item5, playerHit.Value.Item2.Item2, playerHit.Value.Item2.Item3, direction, current, (playerHit.Value.Item2.Item2 - start).Length());
			}
			else if (dummy != null)
			{
				HandleEnemyHit(dummy, dummyHit.head, dummyHit.chest, dummyHit.zone, dummyHit.node, dummyHit.part, start, direction, current);
			}
			else if (target != null)
			{
				HandleTargetHit(target, targetHit.head, targetHit.chest, targetHit.zone, start, direction, current);
			}
			else if (wallHit != null)
			{
				HandleWorldHit(wallHit.Value, start, direction, current);
			}
			float deg2rad = 0.017453292f;
			// Vertical kick is full for the first eight shots and 0.55 after, with ±12% jitter. It
			// is reduced while crouched and slightly while aiming.
			float pitchAmt = current.AimDistance * (bulletIdx < 8 ? 1f : 0.55f) * MathHelper.RandomRange(0.88f, 1.12f) * (IsCrouched ? 0.8f : 1f) * (1f - AimAmount * 0.15f);
			// Horizontal kick is random for the first four shots, then follows a sine drift by
			// shot index plus jitter.
			float yawAmt = current.AimSpeed * (bulletIdx < 4 ? MathHelper.RandomRange(-0.45f, 0.45f) : MathF.Sin(bulletIdx * 0.55f) * 1.2f + MathHelper.RandomRange(-0.5f, 0.5f));
			ViewKick.Y += pitchAmt * deg2rad;
			ViewKick.X += yawAmt * deg2rad;
			RecoilZSpeed += current.BulletMass * 55f;
			RecoilPitchSpeed += current.BulletMass * 160f * (current.HasScope ? 1.5f : 1f);
			wep.ShowMuzzleFlash();
			AudioSystem.Instance?.PlayClip(current.ModelPath, Bus.Gun, 1f);
			if (CreatureCatalog.IsValidIndex(wep.SelectedIndex)) AudioSystem.Instance?.PlayClip(AppHost.StringTable.Ce() + CreatureCatalog.All[wep.SelectedIndex].ThemeKey, Bus.Gun, 0.6f);
			SkinFirePulse = 1;
			if (current.WeaponId == WeaponID.Glock) PistolSlideOffset = 0.034f;
			// Bolt-action weapons block firing for 1.15 seconds and emit their trail 0.62 seconds
			// after the shot; other weapons emit it immediately.
			if (current.IsBoltAction)
			{
				BoltCycleTimer = 1.15f;
				DelayedActions.Add(new(ElapsedTime + 0.32f, () => { }));
				DelayedActions.Add(new(ElapsedTime + 0.62f, () => { FireMuzzleTrail(wep); }));
			}
			else FireMuzzleTrail(wep);
			// Emptying the magazine schedules an automatic reload 0.35 seconds later.
			if (wep.AmmoLoaded == 0 && !set.InfiniteAmmo) DelayedActions.Add(new(ElapsedTime + 0.35f, () => { StartReload(); }));
		}
	}
}
