/*
 * Runs spawning, hit handling and weapon posing inside Game. Enemies are placed at hide markers or
 * along patrol loops. Bullet hits on the world, on enemies and on practice targets all share one
 * distance-based volume and one zone multiplier, then play effects, update Stats counters and
 * report either a kill or a hit marker. Reinforcements call TrySpawnEnemy on a countdown kept in
 * ReinforcementTimer, and destructible props hit by world shots turn into Debris2 pieces once their Durability
 * runs out. SetupScope must run before DeployDrone, which builds the drone and turns on the scope
 * viewport that RecallDrone turns off again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

public sealed partial class Game : Node3D
{
    /// <summary>
    /// True only when the current weapon has a scope and AimAmount is above 0.8; the same test
    /// hides WeaponRoot in UpdateWeaponView.
    /// </summary>
    public bool Scoped => Weapons[WeaponIndex].Data.HasScope && AimAmount > 0.8f;

    /// <summary>
    /// Drone state is kept in IsDroneActive, so any code that writes IsDroneActive also deploys or clears the
    /// drone flag.
    /// </summary>
    public bool DroneActive
    {
        get => IsDroneActive;
        private set => IsDroneActive = value;
    }

    /// <summary>
    /// Reads DroneBatteryCharge, which DeployDrone resets to 1 on each deploy.
    /// </summary>
    public float DroneBattery => DroneBatteryCharge;

    /// <summary>
    /// Null whenever the drone is inactive, even if DroneNode still points at a node.
    /// </summary>
    public Vector3? DronePosition => !DroneActive || DroneNode == null ? null : (Vector3?)DroneNode.GlobalPosition;

    /// <summary>
    /// Spawns a shell casing at the weapon's HandOffset in world space, with a velocity along the
    /// camera's right and up axes, a small part along its Z axis, and PlayerVelocity added so the
    /// casing keeps pace with a moving player.
    /// </summary>
    private void FireMuzzleTrail(Weapon weapon)
    {
        Vector3 start = weapon.ModelRoot.GlobalTransform * weapon.Data.HandOffset;
        Transform3D view = Camera.GlobalTransform;
        Vector3 velocity = (view.Basis.X.Normalized() * MathHelper.RandomRange(1.8f, 2.8f))
            + (view.Basis.Y.Normalized() * MathHelper.RandomRange(1.2f, 2f))
            + (view.Basis.Z.Normalized() * MathHelper.RandomRange(0.1f, 0.6f))
            + PlayerVelocity;
        VisualEffects.SpawnShellCasing(start, velocity, weapon.Data, view.Basis);
    }

    /// <summary>
    /// Makes up to 80 random placement attempts and returns true at the first accepted spot, or
    /// false if every attempt is rejected or no spawn data exists.
    /// </summary>
    public bool TrySpawnEnemy(bool alerted)
    {
        GameSettings settings = GameSettings.Instance;
        // Eye point for the visibility test: the player position if HasCustomOrigin is set,
        // otherwise Level.Offset, raised 1.5 m.
        Vector3 eye = (HasCustomOrigin ? PlayerPosition : Level.Offset) + new Vector3(0f, 1.5f, 0f);
        // Exits early when there are no markers and every patrol loop is empty; All returns true
        // on an empty list, so having no loops at all also exits.
        if (Level.Markers.Count == 0)
        {
            if (Level.PathPoints.All(static path => path.Count == 0))
            {
                return false;
            }
        }

        // The choice is made once per call, not per attempt. With no loops, markers are always
        // used; with no markers, loops are used; otherwise markers win with chance 0.45 when
        // alerted and 0.62 when calm.
        bool useMarker = Level.Markers.Count > 0 && (Level.PathPoints.Count == 0 || (alerted ? MathHelper.Chance(0.45f) : MathHelper.Chance(0.62f)));
        for (int attempt = 0; attempt < 80; attempt++)
        {
            // A fresh filter per attempt; its Center is the candidate spot tested below.
            NearbyEnemyFilter filter = new();
            float heading = 0f;
            List<Vector3> path = null;
            if (useMarker)
            {
                (Vector3 spot, float facing) = Level.Markers[MathHelper.RandomIndex(Level.Markers.Count)];
                filter.Center = spot;
                heading = facing;
            }
            else
            {
                List<Vector3> loop = Level.PathPoints[MathHelper.RandomIndex(Level.PathPoints.Count)];
                // An empty loop uses up one of the 80 attempts without placing anything.
                if (loop.Count == 0)
                {
                    continue;
                }

                Vector3 from = loop[MathHelper.RandomIndex(loop.Count)];
                Vector3 to = loop[MathHelper.RandomIndex(loop.Count)];
                path = loop;
                // Picks a random point on the segment between two random waypoints of the same
                // loop; if both picks are the same waypoint, the point is that waypoint. Y is then
                // pinned to 0.02 to sit on the ground.
                filter.Center = from + ((to - from) * MathHelper.RandomRange(0f, 1f));
                filter.Center.Y = 0.02f;
            }

            // Rejects a spot that is closer horizontally to the player than 35 m when alerted or
            // 30 m when calm, within 28 m of Level.Offset, inside a blocking box, or near another
            // enemy. The visibility check applies only during the first 50 attempts, so attempts
            // 50 to 79 may place an enemy in view rather than fail. Example: a spot 32 m away is
            // rejected when alerted but can pass when calm.
            if ((new Vector3(filter.Center.X - PlayerPosition.X, 0f, filter.Center.Z - PlayerPosition.Z).Length() < (alerted ? 35 : 30))
                || (new Vector3(filter.Center.X - Level.Offset.X, 0f, filter.Center.Z - Level.Offset.Z).Length() < 28f)
                || Level.FirstBlockingBox(filter.Center + new Vector3(0, 0.05f, 0), 0.35f, 1.7f, 0.45f, 0f).HasValue
                || Enemies.Any(filter.IsNearby)
                || (attempt < 50 && Level.IsClearLineOfSight(eye, filter.Center + new Vector3(0, 1.4f, 0))))
            {
                continue;
            }

            // BotIdCounter advances only on an accepted spawn, and each new enemy gets the value
            // held before the increment.
            Humanoid spawned = new(BotIdCounter++, filter.Center, ElapsedTime, (float)settings.BotHealth, true);
            spawned.Build();
            // Hider (stationary) or patroller (walk a loop of waypoints).
            // Hider: stand at the spot facing its direction, sometimes crouched.
            if (useMarker)
            {
                spawned.BotRole = Humanoid.Role.Hider;
                spawned.WanderPhase = heading;
                // Spawns crouched with chance 0.35.
                spawned.HiddenCrouch = MathHelper.Chance(0.35f) ? 1 : 0;
                spawned.Heading = heading;
            }
            else
            {
                // Patroller: walk the precomputed loop.
                spawned.BotRole = Humanoid.Role.Patroller;
                spawned.PatrolPoints = path;
                // Starts at a random waypoint index with a random heading between 0 and about 2π.
                spawned.PatrolIndex = MathHelper.RandomIndex(path.Count);
                spawned.Heading = MathHelper.RandomRange(0, 6.28f);
            }

            // Alerted spawns start with the player's current position as last seen; hiders go to
            // Engage and patrollers to Search.
            if (alerted)
            {
                spawned.HasTarget = true;
                spawned.LastSeenPosition = PlayerPosition;
                spawned.LastSeenTime = ElapsedTime;
                spawned.State = spawned.BotRole == Humanoid.Role.Hider ? Humanoid.AIState.Engage : Humanoid.AIState.Search;
            }

            // Root rotation is set from Heading before the node enters the tree.
            spawned.Root.Rotation = new Vector3(0, spawned.Heading, 0);
            AddChild(spawned.Root);
            Enemies.Add(spawned);
            return true;
        }
        return false;
    }

    private void HandleWorldHit(World.RayHit hit, Vector3 origin, Vector3 direction, WeaponStats stats)
    {
        // Volume is 14 divided by the distance, with the distance floored at 1 and the result
        // clamped to 0.3–1. At 7 m this gives 1, at 28 m 0.5, and at 70 m 0.2, which is raised to
        // 0.3.
        float distance = (hit.Position - origin).Length();
        float volume = MathHelper.Clamp(14f / Math.Max(distance, 1f), 0.3f, 1f);
        VehicleInfo destructible = Level.FindEnemy(hit.Variant);
        // A prop matched by the hit's Variant takes 60 % of the weapon damage before the impact
        // effect plays.
        if (destructible != null)
        {
            DamageDestructible(destructible, stats.Damage * 0.6f, hit.Position, direction);
        }

        VisualEffects.SpawnSurfaceImpact(hit.Position, hit.Direction, hit.Kind, direction);
        string clip;
        // Dirt, sandbag and rubber share one clip; every surface not listed, Default included,
        // uses the fallback clip.
        switch (hit.Kind)
        {
            case Surface.Metal:
                clip = AppHost.StringTable.o();
                break;

            case Surface.Wood:
                clip = AppHost.StringTable.P();
                break;

            case Surface.Dirt:
            case Surface.Sandbag:
            case Surface.Rubber:
                clip = AppHost.StringTable.p();
                break;

            default:
                clip = AppHost.StringTable.O();
                break;
        }

        string impactClip = clip;
        AudioSystem.Instance?.PlayClip(impactClip, Bus.Hit, volume * 0.8f);
        // A ricochet is added on 30 % of metal hits and 8 % of Default hits, quieter than the
        // impact.
        if ((hit.Kind == Surface.Metal && MathHelper.Chance(0.3f)) || (hit.Kind == Surface.Default && MathHelper.Chance(0.08f)))
        {
            string ricochetClip = AppHost.StringTable.Q();
            AudioSystem.Instance?.PlayClip(ricochetClip, Bus.Hit, volume * 0.6f);
        }
    }

    private void HandleEnemyHit(Humanoid enemy, Vector3 point, Vector3 normal, Zone zone, Node3D bone, string boneName, Vector3 origin, Vector3 direction, WeaponStats stats)
    {
        GameSettings settings = GameSettings.Instance;
        float distance = (point - origin).Length();
        float volume = MathHelper.Clamp(14f / Math.Max(distance, 1f), 0.3f, 1f);
        // Limb hits scale damage by stats.SpreadFactor and head hits by stats.FireRate; every
        // other zone scales by 1.
        float multiplier;
        switch (zone)
        {
            case Zone.Limb:
                multiplier = stats.SpreadFactor;
                break;

            case Zone.Head:
                multiplier = stats.FireRate;
                break;

            default:
                multiplier = 1f;
                break;
        }

        float damage = stats.Damage * multiplier;
        // Pistol body shots lose damage beyond 25 m, down to 70 %.
        if (stats.WeaponId == WeaponID.Glock && distance > 25f)
        {
            if (zone != Zone.Head)
            {
                // Example: at 40 m the factor is 1 − 15/60 = 0.75; from 43 m onward it stays at
                // the 0.7 floor.
                damage *= Math.Max(0.7f, 1f - ((distance - 25f) / 60f));
            }
        }

        // Zeroed damage still goes through TakeHit and is counted in Stats.Hits, but it skips the
        // hit sound below.
        if (settings.HeadshotOnly && zone != Zone.Head)
        {
            damage = 0f;
        }
        // Only the blood visuals depend on the setting; BloodSpawns and ApplyBloodEffect run
        // either way.
        if (settings.Blood)
        {
            VisualEffects.SpawnBodyImpact(point, normal, direction, stats.AdsSpeed * (zone == Zone.Head ? 1.3f : 1f), zone == Zone.Head);
        }
        if (settings.Blood)
        {
            VisualEffects.AttachDecalToNode(bone, point, normal, (stats.AdsSpeed > 1.5f) || (zone == Zone.Head));
        }
        // The point is stored in the bone's local space through the affine inverse, so it follows
        // the bone; the list keeps the newest six.
        enemy.BloodSpawns.Add((bone, bone.GlobalTransform.AffineInverse() * point));
        if (enemy.BloodSpawns.Count > 6)
        {
            enemy.BloodSpawns.RemoveAt(0);
        }

        // Intensity is 2 when AdsSpeed is at least 2, otherwise 1.
        ApplyBloodEffect(enemy, boneName, bone, point, direction, stats.AdsSpeed >= 2f ? 2 : 1);
        AudioSystem.Instance?.PlayClip((zone == Zone.Head) ? AppHost.StringTable.M() : AppHost.StringTable.l(), Bus.Hit, volume);
        // Shots on a dead enemy only push the corpse with an impulse scaled by AdsSpeed, add a
        // spray and raise DeathWeight to at least 0.7; no damage is applied and no stats change.
        if (!enemy.IsAlive)
        {
            enemy.Corpse?.ApplyImpulse(point, direction * 3.2f * stats.AdsSpeed, 0.4f);
            VisualEffects.SpawnBloodSpray(point, 0.8f);
            enemy.DeathWeight = Math.Max(enemy.DeathWeight, 0.7f);
            return;
        }

        // Counted for every hit on a living enemy before damage is applied, zero-damage hits
        // included.
        Stats.Hits++;
        // A true result means this hit killed the enemy, so OnEnemyKilled replaces the hit marker
        // and hit sound. The last argument is true when AdsSpeed is at least 1.9.
        if (enemy.TakeHit(damage, zone, direction, ElapsedTime, stats.AdsSpeed >= 1.9f))
        {
            OnEnemyKilled(enemy, zone == Zone.Head, distance, stats.DisplayName);
            return;
        }

        Hud?.SetHitMarker(false, zone == Zone.Head);
        if (settings.HitSound && damage > 0f)
        {
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.m(), Bus.UI, 0.7f);
        }
    }

    /// <summary>
    /// Follows the enemy path without the Blood or HeadshotOnly settings, and scores kills here:
    /// Stats.Kills on each kill, Stats.Headshots on head kills, and 150 or 100 points added to
    /// Stats.Score.
    /// </summary>
    private void HandleTargetHit(Target target, Vector3 point, Vector3 normal, Zone zone, Vector3 origin, Vector3 direction, WeaponStats stats)
    {
        GameSettings settings = GameSettings.Instance;
        float distance = (point - origin).Length();
        float volume = MathHelper.Clamp(14f / Math.Max(distance, 1f), 0.3f, 1f);
        float multiplier;
        switch (zone)
        {
            case Zone.Limb:
                multiplier = stats.SpreadFactor;
                break;

            case Zone.Head:
                multiplier = stats.FireRate;
                break;

            default:
                multiplier = 1f;
                break;
        }

        float damage = stats.Damage * multiplier;
        // Same pistol range falloff as for enemies.
        if (stats.WeaponId == WeaponID.Glock && distance > 25f)
        {
            if (zone != Zone.Head)
            {
                damage *= Math.Max(0.7f, 1f - ((distance - 25f) / 60f));
            }
        }

        VisualEffects.SpawnBodyImpact(point, normal, direction, stats.AdsSpeed * (zone == Zone.Head ? 1.3f : 1f), zone == Zone.Head);
        // The decal is attached to the target node itself rather than to a bone.
        VisualEffects.AttachDecalToNode(target, point, normal, stats.AdsSpeed > 1.5f || zone == Zone.Head);
        AudioSystem.Instance?.PlayClip((zone == Zone.Head) ? AppHost.StringTable.M() : AppHost.StringTable.l(), Bus.Hit, volume);
        // A dead target still shows the impact and plays the sound, but scores nothing.
        if (!target.IsAlive)
        {
            return;
        }

        Stats.Hits++;
        if (target.TakeDamage(damage, zone, direction))
        {
            Stats.Kills++;
            if (zone == Zone.Head)
            {
                Stats.Headshots++;
            }

            int points = zone == Zone.Head ? 150 : 100;
            Stats.Score += points;
            Hud?.ShowPopup(zone == Zone.Head, distance, points);
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.N(), Bus.UI, 0.8f);
            return;
        }

        Hud?.SetHitMarker(false, zone == Zone.Head);
        if (settings.HitSound && damage > 0f)
        {
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.m(), Bus.UI, 0.7f);
        }
    }

    /// <summary>
    /// Rebuilds the weapon's local position and rotation from zero each frame by adding layers
    /// (sway, roll, bob, idle, stance, poses, reload arc, action offset, lowering, springs), then
    /// writes them out. The action twist must come after Rotation is set, because setting Rotation
    /// overwrites Quaternion.
    /// </summary>
    private void UpdateWeaponView(float delta, Weapon weapon)
    {
        // On a weapon switch, the previous weapon's float parameter is reset to 0 before the new
        // index is tracked. SkinFirePulse then decays by 5 per second to 0, so 1 reaches 0 in 0.2 s.
        if (SkinFirePulse > 0f || LastWeaponIndex != weapon.SelectedIndex)
        {
            if (LastWeaponIndex != weapon.SelectedIndex)
            {
                WeaponVisuals.SetWeaponFloatParameter(LastWeaponIndex, 0f);
                LastWeaponIndex = weapon.SelectedIndex;
            }
            SkinFirePulse = Math.Max(0f, SkinFirePulse - (delta * 5f));
            WeaponVisuals.SetWeaponFloatParameter(weapon.SelectedIndex, SkinFirePulse);
        }

        GameSettings settings = GameSettings.Instance;
        WeaponStats stats = weapon.Data;
        float aim = MathHelper.EaseInOutQuad(AimAmount);
        // The eased aim blends from stats.HipRefPos to AdsPos; fully aimed means exactly AdsPos before
        // the other layers are added.
        Vector3 position = MathHelper.LerpVector(stats.HipRefPos, stats.AdsPos, aim);
        Vector3 rotation = Vector3.Zero;
        // Input is scaled by 0.0003, clamped to ±0.03 and smoothed into LookSway; swayScale
        // keeps 15 % of the sway when fully aimed.
        float swayX = MathHelper.Clamp(-Input.AxisX * 0.0003f, -0.03f, 0.03f);
        float swayY = MathHelper.Clamp(Input.AxisY * 0.0003f, -0.03f, 0.03f);
        LookSway = new Vector2(MathHelper.Damp(LookSway.X, swayX, 9f, delta), MathHelper.Damp(LookSway.Y, swayY, 9f, delta));
        float swayScale = 1f - (aim * 0.85f);
        position += new Vector3(LookSway.X, LookSway.Y, 0f) * swayScale;
        // Player velocity is turned into view space by −Yaw, and sideways speed drives roll.
        // Example: 4 m/s sideways gives −0.1, which is clamped to −0.08.
        Vector3 localVelocity = new Basis(Vector3.Up, -Yaw) * PlayerVelocity;
        StrafeTilt = MathHelper.Damp(StrafeTilt, MathHelper.Clamp(-localVelocity.X * 0.025f, -0.08f, 0.08f), 6f, delta);
        rotation.Z += StrafeTilt * (1f - (aim * 0.7f));
        position.X += StrafeTilt * 0.05f * (1f - aim);
        rotation += new Vector3(LookSway.Y * 1.4f, LookSway.X * 2.2f, LookSway.X * 1.2f) * swayScale;
        // With ViewBob off, bob is cut to 30 % rather than removed. The vertical term uses −|sin|,
        // so the weapon only dips.
        float bob = settings.ViewBob ? BobAmount : BobAmount * 0.3f;
        position += new Vector3(MathF.Cos(BobPhase3) * 0.011f, -MathF.Abs(MathF.Sin(BobPhase3)) * 0.01f, 0f) * bob * (1f - (aim * 0.85f));
        // Idle drift grows with BreathIntensity by a factor of 1 + 5h.
        position.Y += MathF.Sin(ElapsedTime * 1.6f) * 0.0015f * (1f + (BreathIntensity * 5f)) * (1f - (aim * 0.6f));
        position.X += MathF.Cos(ElapsedTime * 1.1f) * 0.0008f * (1f + (BreathIntensity * 5f)) * (1f - (aim * 0.6f));
        // The default WeaponID value is posed like the AK.
        bool isRifle = stats.WeaponId == default(WeaponID) || stats.WeaponId == WeaponID.AK;
        if (settings.Bodycam)
        {
            if (isRifle)
            {
                position += new Vector3(-0.005f, 0.01f, 0.08f) * (1f - aim);
                rotation += new Vector3(0.17f, 0.11f, 0f) * (1f - aim);
            }
            else
            {
                position += (stats.WeaponId == WeaponID.Glock ? new Vector3(-0.03f, 0.01f, -0.02f) : new Vector3(-0.01f, -0.005f, -0.06f)) * (1f - aim);
                rotation += new Vector3(-0.08f, 0.14f, 0.06f) * (1f - aim);
            }
        }
        else if (isRifle)
        {
            position += new Vector3(-0.03f, 0.01f, 0.11f) * (1f - aim);
            rotation += new Vector3(0.08f, 0.16f, 0.06f) * (1f - aim);
        }
        else
        {
            rotation += new Vector3(0f, 0.08f, 0.03f) * (1f - aim);
        }

        // SprintBlend scales a fixed tilted pose linearly; at 0 it has no effect.
        position += new Vector3(-0.05f, -0.045f, 0.04f) * SprintBlend;
        rotation += new Vector3(-0.32f, 0.8f, 0.28f) * SprintBlend;
        if (ReloadTimer > 0f)
        {
            // Progress runs from 0 to 1 as ReloadTimer counts down over ReloadTime, and sin(πp)
            // peaks halfway. Example: half the time left gives an arc of 1.
            float progress = 1f - (ReloadTimer / stats.ReloadTime);
            float arc = MathF.Sin(MathF.Min(1f, progress) * MathF.PI);
            position += new Vector3(-0.01f, -0.03f, 0.02f) * arc;
            rotation += new Vector3(-0.12f, 0.2f, 0.45f) * arc;
        }

        Vector3 actionTwist = Vector3.Zero;
        // A negative ActionProgress means no action is running; the twist is held here and applied
        // after Rotation is written.
        if (ActionProgress >= 0f)
        {
            (Vector3 offset, Vector3 twist) = GetWeaponOffsets(stats.WeaponId);
            position += offset;
            actionTwist = twist;
        }

        if (WeaponDrawTimer > 0f)
        {
            // Example: the 0.3 set by RecallDrone gives lowered = 0.667, so the weapon drops about
            // 0.111 and pitches down about 0.467.
            float lowered = WeaponDrawTimer / 0.45f;
            position.Y -= MathHelper.Square(lowered) * 0.25f;
            rotation.X -= lowered * 0.7f;
        }

        // Two damped springs, each updating velocity before position. KickBack uses stiffness 170
        // and damping 19 and pushes the weapon back; RecoilPitch uses 190 and 21 and pitches it.
        // Both settle toward 0.
        RecoilZSpeed += ((-170f * KickBack) - (19f * RecoilZSpeed)) * delta;
        KickBack += RecoilZSpeed * delta;
        RecoilPitchSpeed += ((-190f * RecoilPitch) - (21f * RecoilPitchSpeed)) * delta;
        RecoilPitch += RecoilPitchSpeed * delta;
        position.Z += KickBack * (1f - (aim * 0.4f));
        position.Y += KickBack * 0.15f;
        rotation.X += RecoilPitch * (1f - (aim * 0.5f));
        weapon.Position = position;
        weapon.Rotation = rotation;
        if (ActionProgress >= 0f)
        {
            // Multiplied after Rotation, so the twist applies on the weapon's own axes in the
            // order Y, X, Z.
            weapon.Quaternion *= new Quaternion(Vector3.Up, actionTwist.Y) * new Quaternion(Vector3.Right, actionTwist.X) * new Quaternion(Vector3.Back, actionTwist.Z);
        }

        if (weapon.SightPivot != null)
        {
            // The sight slides 0.03 along Z only when the magazine is empty, ammo is finite and no
            // reload is running; it moves at damping rate 30.
            bool empty = weapon.AmmoLoaded == 0 && !settings.InfiniteAmmo && ReloadTimer <= 0f;
            PistolSlideOffset = MathHelper.Damp(PistolSlideOffset, empty ? 0.03f : 0f, 30f, delta);
            weapon.SightPivot.Position = weapon.SightRestPosition + new Vector3(0f, 0f, PistolSlideOffset);
        }

        if (weapon.BarrelPivot != null)
        {
            float open = 0f;
            float slide = 0f;
            float? scopeBlend = GetScopeBlend();
            // A scope blend maps to phases 0.22–0.82. Otherwise BoltCycleTimer, counting down from
            // 1.15, maps to 0–1. When neither applies the phase is −1, so open and slide stay 0.
            float phase = scopeBlend.HasValue ? 0.22f + (scopeBlend.Value * 0.6f) : BoltCycleTimer > 0f ? 1f - (BoltCycleTimer / 1.15f) : -1f;
            if (phase >= 0f)
            {
                // Timeline: opens from 0.22 to 0.36, stays open while the slide goes out until
                // 0.52 and back until 0.7, then closes by 0.82. Example: at phase 0.44, open = 1
                // and slide = 0.5, so Z = 0.05 + 0.0375.
                if (phase > 0.22f && phase < 0.36f)
                {
                    open = (phase - 0.22f) / 0.14f;
                }
                else if (phase >= 0.36f && phase < 0.7f)
                {
                    open = 1f;
                    slide = phase < 0.52f ? (phase - 0.36f) / 0.16f : 1f - ((phase - 0.52f) / 0.18f);
                }
                else if (phase >= 0.7f && phase < 0.82f)
                {
                    open = 1f - ((phase - 0.7f) / 0.12f);
                }
            }
            weapon.BarrelPivot.Rotation = new Vector3(0f, 0f, open * 1.3f);
            weapon.BarrelPivot.Position = new Vector3(0.018f, 0.05f, 0.05f + (slide * 0.075f));
        }

        // Hidden only when a scoped weapon is aimed past 0.8 and ActiveTool is its default value.
        WeaponRoot.Visible = !stats.HasScope || !(AimAmount > 0.8f) || ActiveTool != default(Tool);
        UpdateWeaponModel(weapon);
        UpdateViewModel(delta);
    }

    /// <summary>
    /// Returns whether reinforcements remain. ReinforcementTimer is the countdown; it is reset to
    /// 35–55 s after each wave.
    /// </summary>
    private bool TickReinforcements(float delta)
    {
        if (!Level.IsActive || BonusBots <= 0)
        {
            return false;
        }
        ReinforcementTimer -= delta;
        if (ReinforcementTimer <= 0f)
        {
            ReinforcementTimer = MathHelper.RandomRange(35f, 55f);
            // The wave is one bot, or two with chance 0.4, never more than BonusBots remaining.
            int batch = Math.Min(BonusBots, MathHelper.Chance(0.4f) ? 2 : 1);
            int spawned = 0;
            for (int i = 0; i < batch; i++)
            {
                if (TrySpawnEnemy(true))
                {
                    spawned++;
                }
            }
            // BonusBots drops by at least 1 even if every spawn fails, so reinforcements always
            // run out; Kills grows only by bots actually spawned. Example: with 1 left and a
            // failed spawn, BonusBots becomes 0 and no banner is shown.
            BonusBots -= Math.Max(1, spawned);
            Kills += spawned;
            if (spawned > 0)
            {
                Hud?.ShowBanner(AppHost.StringTable.CF(), spawned + AppHost.StringTable.Cf());
            }
        }
        return BonusBots > 0;
    }

    public void DamageDestructible(VehicleInfo prop, float damage, Vector3 point, Vector3 direction)
    {
        DamageClosure closure = new();
        closure.Subject = prop;
        // IsFlipped marks a prop that is already destroyed, so later hits are ignored.
        if (closure.Subject.IsFlipped)
        {
            return;
        }

        closure.Subject.Durability -= damage;
        closure.Destination = closure.Subject.Velocity;
        // Anchor is nudged 0.02 along the shot from its rest point in Velocity; the delayed action
        // calls ApplyPosition 0.06 s later through the captured closure.
        closure.Subject.Anchor.Position = closure.Destination + (direction * 0.02f);
        DelayedActions.Add((ElapsedTime + 0.06f, new Action(closure.ApplyPosition)));
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.P(), Bus.Hit, 0.9f);
        if (closure.Subject.Durability > 0f)
        {
            return;
        }

        // Destruction frees the anchor, adds Tier to Level.Ignored and spawns six pieces. Pieces
        // lie along X when IsAlive and along Z otherwise, spread at (i − 2.5) × 0.18, from −0.45
        // to 0.45.
        closure.Subject.IsFlipped = true;
        closure.Subject.Anchor.QueueFree();
        Level.Ignored.Add(closure.Subject.Tier);
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.n(), Bus.Hit, 1f);
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.P(), Bus.Hit, 1f);
        for (int i = 0; i < 6; i++)
        {
            MeshInstance3D piece = new()
            {
                Mesh = PrimitiveMeshes.CreateBox(closure.Subject.IsAlive ? 0.18f : 0.05f, MathHelper.RandomRange(0.5f, 1.1f), closure.Subject.IsAlive ? 0.05f : 0.18f, closure.Subject.Paint, 1f, false)
            };
            VisualEffects.AddChild(piece);
            float offset = (i - 2.5f) * 0.18f;
            piece.GlobalPosition = closure.Subject.Velocity + (closure.Subject.IsAlive
                ? new Vector3(offset, MathHelper.RandomRange(-0.6f, 0.6f), 0f)
                : new Vector3(0f, MathHelper.RandomRange(-0.6f, 0.6f), offset));
            piece.Rotation = new Vector3(MathHelper.RandomRange(-0.3f, 0.3f), MathHelper.RandomRange(-0.3f, 0.3f), MathHelper.RandomRange(-0.3f, 0.3f));
            // Each record's Position takes the shot direction scaled by 2–4 plus a random offset
            // with an upward bias of 0.5–2; Velocity is random within ±6 per axis.
            Debris2.Add(new NodeRecord
            {
                Node = piece,
                Position = (direction * MathHelper.RandomRange(2f, 4f)) + new Vector3(MathHelper.RandomRange(-1f, 1f), MathHelper.RandomRange(0.5f, 2f), MathHelper.RandomRange(-1f, 1f)),
                Velocity = new Vector3(MathHelper.RandomRange(-6f, 6f), MathHelper.RandomRange(-6f, 6f), MathHelper.RandomRange(-6f, 6f))
            });
        }

        // Debris is trimmed, then cover points are invalidated after the prop's removal.
        TrimDebris();
        Level.InvalidateCoverPoints();
    }

    private float FlickerLevel(int index)
    {
        // Index 0 is a steady hum between 0.84 and 1.0.
        if (index == 0)
        {
            return 0.92f + (0.08f * MathF.Sin(ElapsedTime * 50));
        }
        // A 13.7 s time offset per index keeps lamps out of step. Noise changes in 1/13 s slots;
        // the slower hash changes about every 2.2 s and, when below 0.18, starts an outage that is
        // mostly 0.02 with short 0.75 bursts.
        float time = ElapsedTime + (index * 13.7f);
        float noise = Hash.HashUnit((int)MathF.Floor(time * 13), index, 99);
        if (Hash.HashUnit((int)MathF.Floor(time * 0.45f), index, 55) < 0.18f)
        {
            if (noise < 0.85f)
                return 0.02f;
            return 0.75f;
        }
        // Outside an outage the level is 0.85–1.0, with dropouts to 0.04 when noise is below 0.14.
        if (noise < 0.14f)
            return 0.04f;
        return 0.85f + (0.15f * noise);
    }

    private void UpdateFlickerLights(float delta)
    {
        // The closure carries CameraPos into the projection used to rank spawns.
        LightClosure closure = new();
        closure.Owner = this;
        if (Level.ItemSpawns.Count == 0)
        {
            return;
        }

        // Four lights are created once, on the first call with spawns. FlickerLightSpawnIndices maps each light
        // to a spawn index, with −1 meaning unused.
        if (FlickerLights.Count == 0)
        {
            for (int i = 0; i < 4; i++)
            {
                OmniLight3D light = new()
                {
                    OmniRange = 7.5f,
                    OmniAttenuation = 2f,
                    LightColor = MaterialFactory.CreateRgbColor(0.85f, 0.95f, 1f, 1f),
                    LightEnergy = 0f,
                    Visible = false,
                    ShadowEnabled = false
                };
                AddChild(light);
                FlickerLights.Add(light);
            }
            Array.Fill(FlickerLightSpawnIndices, -1);
        }
        LightTimer -= delta;
        // Every 0.4 s, spawns are projected, filtered and ordered through the cached selectors;
        // the first four are assigned and any leftover lights are marked −1.
        if (LightTimer <= 0f)
        {
            LightTimer = 0.4f;
            closure.Origin = CameraPos;
            List<(int, float)> nearest = Enumerable.Range(0, Level.ItemSpawns.Count)
                .Select(closure.ProjectIndex)
                .Where(DelegateCache.Selectors.GetFirstItem)
                .OrderBy(DelegateCache.Selectors.FormatTuple)
                .Take(4)
                .ToList();
            Array.Fill(FlickerLightSpawnIndices, -1);
            for (int i = 0; i < nearest.Count; i++)
            {
                FlickerLightSpawnIndices[i] = nearest[i].Item1;
                FlickerLights[i].Position = Level.ItemSpawns[nearest[i].Item1].Item1;
            }
        }
        float[] levels = new float[4];
        for (int i = 0; i < 4; i++)
        {
            levels[i] = FlickerLevel(i);
        }
        StandardMaterial3D[] materials = Level.FlickerMats;
        for (int i = 0; i < materials.Length; i++)
        {
            float level = levels[i];
            materials[i].Emission = new Color(0.5f * level, 0.56f * level, 0.6f * level);
        }
        for (int i = 0; i < FlickerLights.Count; i++)
        {
            int spawnIndex = FlickerLightSpawnIndices[i];
            FlickerLights[i].Visible = spawnIndex >= 0;
            if (spawnIndex >= 0)
            {
                // Energy is 85/150, about 0.567, times the level chosen by the spawn's Item2.
                FlickerLights[i].LightEnergy = 85f * levels[Level.ItemSpawns[spawnIndex].Item2] / 150f;
            }
        }
    }

    private void SetupScope()
    {
        // 512×304 viewport that starts Disabled, so it renders only when a caller asks for it.
        SubViewport viewport = new()
        {
            Name = AppHost.StringTable.CG(),
            Size = new Vector2I(512, 304),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            TransparentBg = false,
            Msaa3D = Viewport.Msaa.Disabled
        };
        ScopeViewport = viewport;
        DroneCamera = new Camera3D
        {
            Near = 0.05f,
            Far = 800f,
            Fov = 78f,
            KeepAspect = Camera3D.KeepAspectEnum.Width,
            CullMask = 0xFFFFFu & ~((1u << 1) | (1u << 5))
        };
        ScopeViewport.AddChild(DroneCamera);
        AddChild(ScopeViewport);
        // The badge shows the viewport texture, and the two arms mirror each other on X;
        // DroneModel starts hidden under DroneModelParent.
        DroneModel.AddChild(MeshFactory.BuildBadge(ScopeViewport.GetTexture()));
        PickupVisuals.BuildArm(
            DroneModel,
            new Vector3(-0.192f, -0.055f, 0f) + (new Vector3(-0.2f, -0.8f, 0.55f).Normalized() * 0.05f),
            new Vector3(0.2f, 0.8f, -0.55f),
            new Vector3(-0.08f, -0.3f, 0.12f).Normalized());
        PickupVisuals.BuildArm(
            DroneModel,
            new Vector3(0.192f, -0.055f, 0f) + (new Vector3(0.2f, -0.8f, 0.55f).Normalized() * 0.05f),
            new Vector3(-0.2f, 0.8f, -0.55f),
            new Vector3(0.08f, -0.3f, 0.12f).Normalized());
        DroneModel.Visible = false;
        DroneModelParent.AddChild(DroneModel);
        HolsteredTool.AddChild(DroneModelParent);
        ApplyLayers(DroneModel);
    }

    public void DeployDrone()
    {
        // Needs DroneReady, no active drone, and a viewport built by SetupScope.
        if (!DroneReady || DroneActive || ScopeViewport == null)
        {
            return;
        }

        Node3D drone = MeshFactory.BuildAssembly();
        // Placed 1.3 m up and 0.6 m ahead along (−sin Yaw, 0, −cos Yaw).
        drone.Position = PlayerPosition + new Vector3(0f, 1.3f, 0f) + (new Vector3(-MathF.Sin(Yaw), 0f, -MathF.Cos(Yaw)) * 0.6f);
        MeshFactory.SetLayersRecursive(drone, 32u, true);
        AddChild(drone);
        DroneParts.Clear();
        foreach (Node child in drone.GetChildren())
        {
            if (child is Node3D part && part.Name == new StringName(AppHost.StringTable.Cg()))
            {
                DroneParts.Add(part);
            }
        }

        DroneNode = drone;
        // DroneYaw keeps the deploy yaw that UpdateDroneCamera uses to orient DroneVelocity.
        DroneYaw = Yaw;
        Pitch = -0.25f;
        DroneVelocity = new Vector3(0f, 2.5f, 0f);
        DroneBatteryCharge = 1f;
        DroneScanTimer = 0f;
        DroneFrameCount = 0;
        DroneActive = true;
        ActiveTool = Tool.Drone;
        ShootDelay = 0f;
        // DroneNode is set before UpdateDroneCamera, which returns early without it; the viewport
        // then renders a single frame.
        UpdateDroneCamera();
        ScopeViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.X(), Bus.UI, 0.7f);
        ShowMessage(AppHost.StringTable.CH());
    }

    public void RecallDrone()
    {
        if (!DroneActive)
        {
            return;
        }

        DroneActive = false;
        // The validity check skips freeing a node that has already been freed.
        if (DroneNode != null && GodotObject.IsInstanceValid(DroneNode))
        {
            DroneNode.QueueFree();
        }
        DroneNode = null;
        DroneParts.Clear();
        if (ScopeViewport != null)
        {
            ScopeViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        }
        // The tool switches back to Gun only if the drone was the active tool; WeaponDrawTimer 0.3
        // starts the lowered-weapon pose used in UpdateWeaponView.
        if (ActiveTool == Tool.Drone)
        {
            ActiveTool = Tool.Gun;
            WeaponDrawTimer = 0.3f;
        }
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.k(), Bus.Gun, 0.4f);
    }

    /// <summary>
    /// Frees the Temporary nodes of live enemies and corpses and clears SpottedTimeBySeed; the Enemies
    /// and Corpses lists are left as they are.
    /// </summary>
    private void ResetEnemies()
    {
        SpottedTimeBySeed.Clear();
        foreach (Humanoid enemy in Enemies)
        {
            FreeEnemyView(enemy);
        }
        foreach (Humanoid corpse in Corpses)
        {
            FreeEnemyView(corpse);
        }
    }

    private static void FreeEnemyView(Humanoid humanoid)
    {
        if (humanoid.Temporary != null && GodotObject.IsInstanceValid(humanoid.Temporary))
        {
            humanoid.Temporary.QueueFree();
        }
        humanoid.Temporary = null;
    }

    /// <summary>Tests a candidate spawn spot against the enemies already placed.</summary>
    private sealed class NearbyEnemyFilter
    {
        public Vector3 Center;

        /// <summary>True when the enemy stands within 2.2 m of Center horizontally.</summary>
        public bool IsNearby(Humanoid enemy) => MathHelper.Hypot(enemy.GroundPosition.X - Center.X, enemy.GroundPosition.Z - Center.Z) < 2.2f;
    }

    /// <summary>Carries a hit prop and its rest point to the delayed settle action.</summary>
    private sealed class DamageClosure
    {
        public VehicleInfo Subject;
        public Vector3 Destination;

        /// <summary>Moves the nudged anchor back to its rest point, unless the prop was destroyed meanwhile.</summary>
        public void ApplyPosition()
        {
            if (Subject.IsFlipped) return;
            Subject.Anchor.Position = Destination;
        }
    }

    /// <summary>Carries the camera position into the projection that ranks lamp spawns.</summary>
    private sealed class LightClosure
    {
        public Game Owner;
        public Vector3 Origin;

        /// <summary>Pairs a spawn index with its distance from Origin.</summary>
        public (int, float) ProjectIndex(int index) => (index, Owner.Level.ItemSpawns[index].pos.DistanceTo(Origin));
    }

    /// <summary>Cached selectors for ranking lamp spawns.</summary>
    private static class DelegateCache
    {
        public static class Selectors
        {
            /// <summary>Keeps lamps within 30 m of the camera.</summary>
            public static readonly Func<(int, float), bool> GetFirstItem = spawn => spawn.Item2 < 30f;
            /// <summary>Orders lamps by their distance.</summary>
            public static readonly Func<(int, float), float> FormatTuple = spawn => spawn.Item2;
        }
    }

    private void UpdateDroneCamera()
    {
        if (DroneNode == null)
        {
            return;
        }

        // DroneVelocity is rotated by −DroneYaw about Up, and its X and Z tilt roll and pitch by
        // a factor of 0.04. With the deploy value (0, 2.5, 0) both are 0, so the lens pitch is
        // just Pitch, −0.25.
        Vector3 tilt = new Quaternion(Vector3.Up, -DroneYaw) * DroneVelocity;
        Transform3D body = DroneNode.GlobalTransform;
        // The lens sits 0.05 m below and 0.14 m ahead of the drone body, in the body's space.
        Transform3D lens = new(Basis.FromEuler(new Vector3(Pitch + (tilt.Z * 0.04f), 0f, -tilt.X * 0.04f), EulerOrder.Yxz), new Vector3(0f, -0.05f, -0.14f));
        DroneCamera.GlobalTransform = body * lens;
    }
}
