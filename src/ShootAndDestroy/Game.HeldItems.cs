/*
 * Handles the player's held items. It builds first-person models for the knife, grenade and
 * thermal viewer, reads tool-switch input each frame, poses the held model from timers, and runs
 * knife strikes, grenade flight and blasts. HandleToolInput advances the shared timers ShootDelay,
 * KnifeTimer and FireCooldown and changes ActiveTool. UpdateViewModel reads those same timers to
 * choose a pose, so within a frame it should run after the input step. A strike calls
 * PerformMelee, while a grenade throw adds an entry to Debris that UpdateProjectiles moves until
 * its fuse runs out and Explode fires. Kills from either path go through OnEnemyKilled, which
 * scores them and drops pickups that ClearPickups later frees.
 */
using App.Avatars;
using Engine;
using AppHost;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ShootAndDestroy;
public sealed partial class Game : Node3D
{
    /// <summary>
    /// Builds the held-item models once: a hand and arm for the knife, a crank model and arm for
    /// the grenade, and a card for the thermal viewer showing an offscreen viewport. All three
    /// start hidden under HolsteredTool, so UpdateViewModel can pose any of them by moving that one
    /// node.
    /// </summary>
    private void BuildViewModel()
    {
        HolsteredTool.Scale = Vector3.One * 0.7f;
        WeaponRoot.AddChild(HolsteredTool);

        // pq is the shared grip point, and er is measured from it so both arms attach at the same
        // spot on the knife and grenade models.
        var pq = Vec3(0, -0.07f, 0.035f);
        var hand = PickupVisuals.BuildHandModel();
        hand.Position = pq;
        // Both factors turn about X, and Godot applies the right factor first, so the net turn is
        // PI/2 - 0.5, about 1.07 rad.
        hand.Quaternion = new Quaternion(Vec3(1, 0, 0), -0.5f) * new Quaternion(Vec3(1, 0, 0), MathF.PI / 2);
        KnifeModel.AddChild(hand);

        var er = pq + Vec3(0.038f, 0.005f, 0.071f);
        PickupVisuals.BuildArm(KnifeModel, er, Vec3(-0.02f, 0.4f, -0.9f), Vec3(0.1f, -0.3f, 0.13f).Normalized());

        // EffectsRoot is kept as a field so HandleToolInput can show it when a grenade is readied
        // and ThrowGrenade can hide it once the thrown copy is spawned.
        EffectsRoot = PickupVisuals.BuildCrank();
        EffectsRoot.Position = pq + Vec3(-0.01f, 0f, -0.01f);
        GrenadeModel.AddChild(EffectsRoot);
        PickupVisuals.BuildArm(GrenadeModel, er, Vec3(-0.02f, 0.4f, -0.9f), Vec3(0.1f, -0.3f, 0.13f).Normalized());

        // The viewport starts with updates disabled; UpdateViewModel turns it to Always only while
        // the thermal viewer is the active tool. With Disable3D set, it draws only the 2D
        // ThermalScreen child.
        ThermalViewport = new SubViewport() { Size = new Vector2I(512, 320), RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled, TransparentBg = false, Disable3D = true };
        Thermal = new ThermalScreen();
        ThermalViewport.AddChild(Thermal);
        AddChild(ThermalViewport);
        // The card uses the viewport's texture, so each viewport render shows on the held card
        // without further copying.
        ThermalModel.AddChild(PickupVisuals.BuildSignCard(ThermalViewport.GetTexture()));
        // The two arms mirror each other in X: start point, direction and bend vector all flip
        // sign on X.
        PickupVisuals.BuildArm(ThermalModel, Vec3(-0.14f, -0.06f, 0f) + Vec3(-0.25f, -0.8f, 0.5f).Normalized() * 0.05f, Vec3(0.25f, 0.8f, -0.5f), Vec3(-0.08f, -0.3f, 0.1f).Normalized());
        PickupVisuals.BuildArm(ThermalModel, Vec3(0.14f, -0.06f, 0f) + Vec3(0.25f, -0.8f, 0.5f).Normalized() * 0.05f, Vec3(-0.25f, 0.8f, -0.5f), Vec3(0.08f, -0.3f, 0.1f).Normalized());
        // Layers are applied after the arms are already children, so the recursive ApplyLayers
        // call also covers the arms.
        foreach (var be in new[] { KnifeModel, GrenadeModel, ThermalModel })
        {
            be.Visible = false;
            HolsteredTool.AddChild(be);
            ApplyLayers(be);
        }
        SetupScope();
    }
    /// <summary>
    /// Walks the node tree depth-first and puts every visual except lights onto render layer
    /// bitmask 2 with shadow casting off, so held models cast no shadows. Lights keep their own
    /// layers.
    /// </summary>
    private static void ApplyLayers(Node node)
    {
        if (node is VisualInstance3D visual && !(visual is Light3D)) { visual.Layers = 2; if (visual is GeometryInstance3D geometry) geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off; }
        foreach (var child in node.GetChildren()) ApplyLayers(child);
    }

    /// <summary>
    /// When Hud is null, the message is dropped silently.
    /// </summary>
    private void ShowMessage(string message) { Hud?.ShowNotice(message); }

    /// <summary>
    /// Processes tool input for one frame. Every switch is refused while a grenade throw is under
    /// way, and switching resets ShootDelay so the raise animation in UpdateViewModel restarts from
    /// its lowered pose.
    /// </summary>
    private void HandleToolInput(float delta)
    {
        GameSettings settings = GameSettings.Instance;
        if (Input.WasPressedThisFrame(GameAction.Drone) && ActiveTool != Tool.Grenade)
        {
            if (DroneReady)
                UpdateDroneAction();
            else
                ShowMessage(StringTable.Cj());
        }
        // While the drone is the active tool, only ShootDelay advances. The early return also
        // skips the knife, grenade, thermal and infinite-ammo steps below.
        if (ActiveTool == Tool.Drone)
        {
            ShootDelay += delta;
            return;
        }
        if (Input.WasPressedThisFrame(GameAction.Knife) && ActiveTool != Tool.Grenade)
        {

            // Pressing the knife key again goes back to the gun. Pressing it from any other tool
            // arms the knife with no strike running, which is what KnifeTimer = -1 marks.
            if (ActiveTool == Tool.Knife)
            {
                ActiveTool = Tool.Gun;
                WeaponDrawTimer = 0.3f;
            }
            else
            {
                ActiveTool = Tool.Knife;
                KnifeTimer = -1f;
                ShootDelay = 0f;
            }
            var audio = AudioSystem.Instance;
            audio?.PlayClip(StringTable.k(), Bus.Gun, 0.4f);
        }
        if (Input.WasPressedThisFrame(GameAction.Grenade) && ActiveTool != Tool.Grenade)
        {
            if (GrenadeCount > 0)
            {
                // Remembers which tool to return to after the throw. The thermal viewer maps to
                // the gun, so a throw never ends with the viewer raised.
                HolsteredToolKind = ActiveTool == Tool.Thermal ? Tool.Gun : ActiveTool;
                ActiveTool = Tool.Grenade;
                ShootDelay = 0f;
                GrenadeThrown = false;
                EffectsRoot.Visible = true;
                // DelayedActions holds (due time, action) pairs, so the sound plays 0.12 s after
                // the grenade is readied.
                DelayedActions.Add((ElapsedTime + 0.12f, PlayGunSoundSecondary));
            }
            else
                ShowMessage(StringTable.CK());
        }
        if (Input.WasPressedThisFrame(GameAction.Thermal) && ActiveTool != Tool.Grenade)
        {
            if (!HasThermal)
                ShowMessage(StringTable.Ck());
            else if (ActiveTool == Tool.Thermal)
            {
                // A negative FireCooldown means the viewer is fully up. The first press starts the
                // 0.3 s lowering, and further presses during the lowering do nothing because
                // FireCooldown is then 0 or more.
                if (FireCooldown < 0f)
                {
                    FireCooldown = 0f;
                    var audio = AudioSystem.Instance;
                    audio?.PlayClip(StringTable.k(), Bus.Gun, 0.4f);
                }
            }
            else
            {
                ActiveTool = Tool.Thermal;
                ShootDelay = 0f;
                // -1 marks the viewer as not lowering, which lets UpdateViewModel use the raise
                // curve instead of the lowering curve.
                FireCooldown = -1f;
                var audio = AudioSystem.Instance;
                audio?.PlayClip(StringTable.X(), Bus.UI, 0.6f);
            }
        }
        ShootDelay += delta;
        if (ActiveTool == Tool.Knife)
        {
            // A strike timeline: KnifeTimer starts at 0, the hit lands once after 0.12 s because
            // KnifeStrikeResolved guards it, and the timer returns to -1 after 0.5 s. Fire presses are
            // ignored until then.
            if (Input.WasPressedThisFrame(GameAction.Fire) && KnifeTimer < 0f)
            {
                KnifeTimer = 0f;
                KnifeStrikeResolved = false;
                var audio = AudioSystem.Instance;
                audio?.PlayClip(StringTable.V(), Bus.Gun, 0.8f);
            }
            if (KnifeTimer >= 0f)
            {
                KnifeTimer += delta;
                if (!KnifeStrikeResolved && KnifeTimer > 0.12f)
                {
                    KnifeStrikeResolved = true;
                    PerformMelee();
                }
                if (KnifeTimer > 0.5f)
                    KnifeTimer = -1f;
            }
        }
        if (ActiveTool == Tool.Grenade)
        {
            // Grenade timeline on ShootDelay: the throw happens on the first frame past 0.56 s,
            // and after 0.95 s the remembered tool returns with ShootDelay reset so it plays its
            // own raise.
            if (!GrenadeThrown && ShootDelay > 0.56f)
                ThrowGrenade();
            if (ShootDelay > 0.95f)
            {
                ActiveTool = HolsteredToolKind;
                ShootDelay = 0f;
                WeaponDrawTimer = 0.25f;
            }
        }
        // The lowering ends after 0.3 s and always switches to the gun, whatever tool was held
        // before the viewer.
        if (ActiveTool == Tool.Thermal && FireCooldown >= 0f)
        {
            FireCooldown += delta;
            if (FireCooldown > 0.3f)
            {
                ActiveTool = Tool.Gun;
                FireCooldown = -1f;
                WeaponDrawTimer = 0.25f;
            }
        }
        // With infinite ammo set, Ammo2 is raised to at least 999 every frame and never lowered.
        if (settings.InfiniteAmmo)
            Ammo2 = Math.Max(Ammo2, 999);
    }
    /// <summary>
    /// Toggles the drone: an active drone is recalled, and otherwise one is deployed.
    /// </summary>
    private void UpdateToolAction()
    {
        if (DroneActive)
            RecallDrone();
        else
            DeployDrone();
    }

    private void UpdateDroneAction() { UpdateToolAction(); }

    /// <summary>
    /// The pin pulled from a readied grenade, played 0.12 s after HandleToolInput raises it.
    /// </summary>
    private void PlayGunSoundSecondary() => AudioSystem.Instance?.PlayClip(StringTable.U(), Bus.Gun, 0.6f);

    /// <summary>
    /// The lever springing off a thrown grenade, played 0.15 s after ThrowGrenade.
    /// </summary>
    private void PlayReloadSound() => AudioSystem.Instance?.PlayClip(StringTable.u(), Bus.Gun, 0.5f);



    /// <summary>
    /// Shows only the model for ActiveTool and poses HolsteredTool from the current timers. The bob
    /// offset traces cos on X and -|sin| on Y; for example, BobPhase3 = PI/2 gives (0, -0.01, 0)
    /// times BobAmount.
    /// </summary>
    private void UpdateViewModel(float delta)
    {
        Weapons[WeaponIndex].Visible = ActiveTool == Tool.Gun;
        KnifeModel.Visible = ActiveTool == Tool.Knife;
        GrenadeModel.Visible = ActiveTool == Tool.Grenade;
        ThermalModel.Visible = ActiveTool == Tool.Thermal;
        DroneModel.Visible = ActiveTool == Tool.Drone;
        ThermalViewport.RenderTargetUpdateMode = ActiveTool == Tool.Thermal ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        var vector = Vec3(MathF.Cos(BobPhase3) * 0.011f, -MathF.Abs(MathF.Sin(BobPhase3)) * 0.01f, 0.0f) * BobAmount;
        switch (ActiveTool)
        {
            case Tool.Knife:
                {
                    var pos = Vec3(0.15f, -0.16f, -0.34f) + vector;
                    var rotation = Vec3(0.15f, 0.1f, 0.1f);
                    if (WeaponDrawTimer > 0.0f)
                        pos.Y -= WeaponDrawTimer * 0.5f;
                    // During the first 0.25 s after a switch, the knife rises from 0.25 below its
                    // rest height and eases up to rest; from 0.25 s on there is no offset.
                    if (ShootDelay < 0.25f)
                        pos.Y -= (1.0f - MathHelper.EaseOutQuad(ShootDelay / 0.25f)) * 0.25f;
                    if (KnifeTimer >= 0.0f)
                    {
                        var t = KnifeTimer;
                        var posDelta1 = Vec3(0.05f, 0.05f, 0.04f);
                        var rotDelta1 = Vec3(0.3f, 0.5f, 0.6f);
                        var posDelta2 = Vec3(-0.14f, -0.05f, -0.12f);
                        var rotDelta2 = Vec3(-0.4f, -0.7f, -0.5f);
                        // Three strike phases: a linear wind-up to delta1 over 0.08 s, an eased
                        // swing from delta1 to delta2 until 0.2 s, and an eased return to rest
                        // until 0.5 s. At t = 0.04, u = 0.5 and the position offset is (0.025,
                        // 0.025, 0.02).
                        if (t < 0.08f)
                        {
                            var u = t / 0.08f;
                            pos += posDelta1 * u;
                            rotation += rotDelta1 * u;
                        }
                        else if (t < 0.2f)
                        {
                            var u = MathHelper.EaseOutQuad((t - 0.08f) / 0.12f);
                            pos += posDelta1.Lerp(posDelta2, u);
                            rotation += rotDelta1.Lerp(rotDelta2, u);
                        }
                        else
                        {
                            var u = MathHelper.EaseInOutQuad((t - 0.2f) / 0.3f);
                            pos += posDelta2.Lerp(Vector3.Zero, u);
                            rotation += rotDelta2.Lerp(Vector3.Zero, u);
                        }
                    }
                    HolsteredTool.Position = pos;
                    HolsteredTool.Rotation = rotation;
                    break;
                }
            case Tool.Grenade:
                // Keypoints are (time, position, rotation). The loop finds the first keypoint
                // whose time is at or after ShootDelay and blends from the one before it. Past
                // 0.95 s the last segment is used, with the amount clamped to 1.
                var keypointTime = ShootDelay;
                var grenadeKeypoints = new[]
                {
                    (0f, Vec3(0.14f, -0.36f, -0.3f), Vec3(-0.5f, 0f, 0f)),
                    (0.25f, Vec3(0.12f, -0.13f, -0.3f), Vec3(0f, 0.1f, 0.1f)),
                    (0.5f, Vec3(0.2f, -0.03f, -0.12f), Vec3(0.7f, 0.2f, 0.3f)),
                    (0.62f, Vec3(0.02f, -0.07f, -0.62f), Vec3(-0.9f, -0.2f, -0.2f)),
                    (0.95f, Vec3(0.1f, -0.42f, -0.4f), Vec3(-1f, 0f, 0f))
                };
                var position = grenadeKeypoints[0].Item2;
                var rotation2 = grenadeKeypoints[0].Item3;
                for (var i = 1; i < grenadeKeypoints.Length; ++i)
                    if (keypointTime <= grenadeKeypoints[i].Item1 || i == grenadeKeypoints.Length - 1)
                    {
                        var keypoint1 = grenadeKeypoints[i - 1];
                        var keypoint2 = grenadeKeypoints[i];
                        var amount = MathHelper.Clamp((keypointTime - keypoint1.Item1) / (keypoint2.Item1 - keypoint1.Item1), 0f, 1f);
                        // The segment into the 0.62 s keypoint squares its amount, so it speeds up
                        // into the forward pose; the others ease in and out. At ShootDelay 0.56
                        // the amount is 0.5 and the weight is 0.25.
                        var weight = i == 3 ? MathHelper.Square(amount) : MathHelper.EaseInOutQuad(amount);
                        position = keypoint1.Item2.Lerp(keypoint2.Item2, weight);
                        rotation2 = keypoint1.Item3.Lerp(keypoint2.Item3, weight);
                        break;
                    }
                // The bob is added after blending, so it rides on top of the throw motion.
                HolsteredTool.Position = position + vector;
                HolsteredTool.Rotation = rotation2;
                break;
            case Tool.Thermal:
                // Raising blends over 0.35 s. While lowering, the blend is 1 -
                // (FireCooldown/0.3)^2, so FireCooldown 0.15 gives 0.75. The screen is redrawn
                // only once the viewer is more than 0.2 raised.
                var num2 = MathHelper.EaseOutQuad(MathF.Min(1f, ShootDelay / 0.35f));
                if (FireCooldown >= 0.0f)
                    num2 = 1f - MathHelper.Square(MathF.Min(1f, FireCooldown / 0.3f));
                HolsteredTool.Position = Vec3(0.0f, -0.45f, -0.26f).Lerp(Vec3(0.0f, -0.085f, -0.3f), num2) + vector * 0.5f;
                HolsteredTool.Rotation = Vec3(-1f, 0.0f, 0.2f).Lerp(Vec3(-0.06f, 0.0f, 0.0f), num2);
                if (num2 > 0.2f)
                    UpdateThermalScreen();
                break;
            case Tool.Drone:
                var num1 = MathHelper.EaseOutQuad(MathF.Min(1f, ShootDelay / 0.35f));
                HolsteredTool.Position = Vec3(0.0f, -0.45f, -0.26f).Lerp(Vec3(0.0f, -0.1f, -0.32f), num1) + vector * 0.4f;
                HolsteredTool.Rotation = Vec3(-1f, 0.0f, 0.2f).Lerp(Vec3(-0.12f, 0.0f, 0.0f), num1);
                break;
        }
    }
    /// <summary>
    /// Projects each enemy and fading corpse as a segment from ground point to head or chest into
    /// normalized viewer coordinates. The segments are stored in Thermal.Samples from farthest to
    /// nearest, and a redraw is queued.
    /// </summary>
    private void UpdateThermalScreen()
    {
        var affineInverse = Camera.GlobalTransform.AffineInverse();
        var num = MathF.Tan(0.55850536f);
        // num scales X and num2 scales Y; their ratio 1.6 matches the 512 by 320 viewport.
        var num2 = num / 1.6f;
        var list = new List<(Vector2, Vector2, float, float)>();
        foreach (var enemy in this.Enemies.Concat(this.Corpses))
        {
            var num3 = 1f;
            if (!enemy.IsAlive)
            {
                // A dead body fades over 25 s, measured from enemy.ImpactForce against
                // ElapsedTime, starting at 0.8. After 10 s it reads 0.6 × 0.8 = 0.48, and it is
                // dropped once the value is 0.05 or less, about 23.4 s after.
                num3 = MathF.Max(0f, 1f - (this.ElapsedTime - enemy.ImpactForce) / 25f) * 0.8f;
                if (num3 <= 0.05f)
                {
                    continue;
                }
            }
            // In camera space, the view looks down -Z, so points must have Z below -0.3 to be
            // drawn. This culls anything behind the camera or within 0.3 m.
            var tip = affineInverse * enemy.GroundPosition;
            var tail = (enemy.IsAlive ? enemy.HeadWorld + Vec3(0f, 0.12f, 0f) : enemy.ChestWorld + Vec3(0f, 0.25f, 0f));
            var p = affineInverse * tail;
            if (tip.Z >= -0.3f || p.Z >= -0.3f)
            {
                continue;
            }
            // A perspective divide: a value of ±1 sits at the edge of the scaled view. Only the
            // start point is culled, at 1.4 in X or 1.6 in Y, so the end point may lie outside.
            var start = new Vector2(tip.X / -tip.Z / num, tip.Y / -tip.Z / num2);
            var end = new Vector2(p.X / -p.Z / num, p.Y / -p.Z / num2);
            if (MathF.Abs(start.X) > 1.4f || MathF.Abs(start.Y) > 1.6f)
            {
                continue;
            }
            list.Add((start, end, num3, -tip.Z));
        }
        // Sorting by descending depth puts the nearest figures last in Samples.
        list.Sort((a, b) => b.Item4.CompareTo(a.Item4));
        Thermal.Samples.Clear();
        foreach (var (item , item2 , item3 , _) in list)
        {
            Thermal.Samples.Add((item, item2, item3));
        }
        // FrameIndex wraps at 1200, so it stays in 0..1199.
        Thermal.FrameIndex++;
        Thermal.FrameIndex %= 1200;
        Thermal.QueueRedraw();
    }
    /// <summary>
    /// Resolves one knife hit. It first finds the nearest body crossed by a 2.3 m ray. If none, it
    /// takes the first live enemy within 1.9 m horizontally and within a cone where the dot product
    /// exceeds 0.75, about 41 degrees. If still none, it tries the world. Damage then depends on
    /// the zone hit.
    /// </summary>
    private void PerformMelee()
    {
        IsInventoryOpen = true;
        var globalTransform = Camera.GlobalTransform;
        var origin = globalTransform.Origin;
        var vector = -globalTransform.Basis.Z.Normalized();
        Humanoid closest = null;
        // The tuple starts at default and is read only after closest has been set, so the zero
        // distance never wins a comparison.
        var (num, hitPoint, hitNormal, hitZone, hitBone, hitNode) = default((float, Vector3, Vector3, Zone, string, Node3D));
        foreach (var enemy in this.Enemies.Concat(this.Corpses))
        {
            var valueTuple = enemy.RaycastBody(origin, vector, 2.3f);
            if (valueTuple == null)
            {
                continue;
            }
            var num2 = valueTuple.Value.Item1;
            if (closest == null || num2 < num)
            {
                closest = enemy;
                (num, hitPoint, hitNormal, hitZone, hitBone, hitNode) = valueTuple.Value;
            }
        }
        // The reach passed to TryShootPlayer is the nearest body distance when a body was hit, and
        // the full 2.3 m otherwise. A true result ends the strike.
        if (TryShootPlayer(origin, vector, (closest != null) ? num : 2.3f))
        {
            return;
        }
        var target = closest;
        var zone2 = Zone.Torso;
        var point = Vector3.Zero;
        var normal = Vector3.Up;
        Node3D parent = null;
        string text = null;
        if (closest != null)
        {
            target = closest;
            zone2 = hitZone;
            point = hitPoint;
            normal = hitNormal;
            parent = hitNode;
            text = hitBone;
        }
        else
        {
            // The fallback takes the first live enemy in range, not the nearest. It places the hit
            // 0.15 m in front of the chest, facing back toward the player.
            foreach (var item in this.Enemies.Where(enemy => enemy.IsAlive))
            {
                var chestWorld = item.ChestWorld;
                var vector3 = chestWorld - origin;
                if (Vec3(vector3.X, 0f, vector3.Z).Length() < 1.9f)
                {
                    var direction = vector3.Normalized();
                    if (direction.Dot(vector) > 0.75f)
                    {
                        target = item;
                        zone2 = Zone.Torso;
                        point = chestWorld - vector3.Normalized() * 0.15f;
                        normal = -vector3.Normalized();
                        break;
                    }
                }
            }
        }

        if (target == null)
        {
            // With no body target, a world ray of the same reach is cast. Sound, impact and
            // destructible damage of 40 follow only when the hit's Variant is 0 or more; otherwise
            // the strike does nothing.
            var worldHit = Level.Raycast(origin, origin + vector * 2.3f, false);
            if (worldHit != null)
            {
                if (worldHit.Value.Variant >= 0)
                {
                    var audio = AudioSystem.Instance;
                    audio?.PlayClip(StringTable.P(), Bus.Hit, 0.7f);
                    VisualEffects.SpawnSurfaceImpact(worldHit.Value.Position, worldHit.Value.Direction, worldHit.Value.Kind, vector);
                    var vehicle = Level.FindEnemy(worldHit.Value.Variant);
                    if (vehicle != null)
                    {
                        DamageDestructible(vehicle, 40f, worldHit.Value.Position, vector);
                    }
                }
                return;
            }
            return;
        }
        int num3;
        // Damage by zone: 160 for the head, 80 for the torso, and 55 for any other zone.
        switch (zone2)
        {
            default:
                num3 = 55;
                break;
            case Zone.Head:
                num3 = 160;
                break;
            case Zone.Torso:
                num3 = 80;
                break;
        }
        var num4 = (float)num3;
        var settings = GameSettings.Instance;
        if (settings.Blood)
        {
            VisualEffects.SpawnBodyImpact(point, normal.Normalized(), vector, 0.9f, zone2 == Zone.Head);
        }
        if (parent != null)
        {
            if (settings.Blood)
            {
                VisualEffects.AttachDecalToNode(parent, point, normal.Normalized(), true);
            }
            // The blood point is stored in the parent's local space so it stays attached as the
            // parent moves. Only the six newest are kept; the oldest is dropped first.
            target.BloodSpawns.Add((parent, parent.GlobalTransform.AffineInverse() * point));
            if (target.BloodSpawns.Count > 6)
            {
                target.BloodSpawns.RemoveAt(0);
            }
            this.ApplyBloodEffect(target, text, parent, point, vector, 1f);
        }
        // A corpse hit passes the point, a push of 2.5 times the aim direction and 0.4 to
        // target.Corpse.ApplyImpulse, and raises DeathWeight to at least 0.8.
        if (!target.IsAlive && target.Corpse != null)
        {
            target.Corpse.ApplyImpulse(point, vector * 2.5f, 0.4f);
            target.DeathWeight = MathF.Max(target.DeathWeight, 0.8f);
            VisualEffects.SpawnBloodSpray(point, 1f);
        }
        var hitAudio = AudioSystem.Instance;
        hitAudio?.PlayClip(StringTable.l(), Bus.Hit, 1f);
        // Only live targets add to Stats.Hits and take damage. TakeHit returning true counts as a
        // kill; otherwise a hit marker is shown, flagged when the hit was to the head.
        if (target.IsAlive)
        {
            ++Stats.Hits;
            if (target.TakeHit(num4, zone2, vector, ElapsedTime, false))
            {
                var killed = target;
                var headshot = zone2 == Zone.Head;
                var vector4 = point - origin;
                this.OnEnemyKilled(killed, headshot, vector4.Length(), Translator.Translate(StringTable.CL()));
            }
            else
            {
                var hud = Hud;
                hud?.SetHitMarker(false, zone2 == Zone.Head);
            }
        }
    }
    /// <summary>
    /// Spawns a grenade model 0.45 m ahead, 0.12 m right and 0.05 m below the camera. If the level
    /// lies between camera and spawn point, the point is pulled back to 70% of hit.Value.Height
    /// along that line, so Height 0.5 places it 0.35 of the way.
    /// </summary>
    private void ThrowGrenade()
    {
        GrenadeThrown = true;
        EffectsRoot.Visible = false;
        --GrenadeCount;
        var globalTransform = Camera.GlobalTransform;
        var origin = globalTransform.Origin;
        var vector = -globalTransform.Basis.Z.Normalized();
        var vector2 = globalTransform.Basis.X.Normalized();
        var p = PickupVisuals.BuildCrank();
        var vector3 = origin + vector * 0.45f + vector2 * 0.12f - Vec3(0f, 0.05f, 0f);
        var hit = Level.Raycast(origin, vector3, false);
        if (hit != null)
        {
            vector3 = origin + (vector3 - origin) * MathF.Max(0f, hit.Value.Height * 0.7f);
        }
        VisualEffects.AddChild(p);
        p.GlobalPosition = vector3;
        // The Bullet's Position field holds the launch velocity: 15 along the view, plus 3.2 up,
        // plus 0.8 of the player's velocity. Velocity holds a random spin of up to 12 per axis,
        // which UpdateProjectiles adds to the rotation each second.
        Debris.Add(new Bullet
        {
            Visual = p,
            Position = vector * 15f + Vec3(0f, 3.2f, 0f) + PlayerVelocity * 0.8f,
            Lifetime = 3f,
            Velocity = Vec3(MathHelper.RandomRange(-12f, 12f), MathHelper.RandomRange(-12f, 12f), MathHelper.RandomRange(-12f, 12f))
        });
        var audio = AudioSystem.Instance;
        audio?.PlayClip(StringTable.V(), Bus.Gun, 0.6f);
        DelayedActions.Add((ElapsedTime + 0.15f, PlayReloadSound));
        GrenadesThrown++;
    }
    /// <summary>
    /// Treats box.Position as the minimum corner and box.Normal as the maximum. The test is strict,
    /// so a point on a face is not inside. Ignored boxes are skipped, and the first match wins.
    /// </summary>
    private bool FindBoxAt(Vector3 position, out SurfacePoint found)
    {
        foreach (var num in Level.GetBoxIndicesNear(position, 0.05f))
        {
            if (!Level.Ignored.Contains(num))
            {
                var box = Level.Boxes[num];
                if (position.X > box.Position.X && position.X < box.Normal.X && position.Y > box.Position.Y && position.Y < box.Normal.Y && position.Z > box.Position.Z && position.Z < box.Normal.Z)
                {
                    found = box;
                    return true;
                }
            }
        }
        found = default(SurfacePoint);
        return false;
    }

    /// <summary>
    /// Moves each grenade one step. The loop runs backwards so RemoveAt leaves the unvisited
    /// entries in place. o.Position serves as the velocity: gravity subtracts 9.8 per second from
    /// its Y, and up to three ray-cast sub-steps handle bounces within the frame.
    /// </summary>
    private void UpdateProjectiles(float delta)
    {
        for (var num = Debris.Count - 1; num >= 0; num--)
        {
            var o = Debris[num];
            o.Lifetime -= delta;
            o.Position.Y -= 9.8f * delta;
            var globalPosition = o.Visual.GlobalPosition;
            var globalPosition2 = globalPosition;
            var num2 = delta;
            var num3 = 0;
            while (num3 < 3 && num2 > 1E-05f)
            {
                var to = globalPosition2 + o.Position * num2;
                var hit = Level.Raycast(globalPosition2, to, false);
                if (hit == null)
                {
                    globalPosition2 = to;
                    break;
                }
                var vector = to - globalPosition2;
                // hit.Value.Height is used as the fraction of the segment travelled before the
                // hit. The remaining time is reduced by that distance divided by speed, with speed
                // floored at 0.0001 to avoid dividing by zero.
                var num4 = vector.Length() * hit.Value.Height;
                var f = MathF.Max(o.Position.Length(), 0.0001f);
                num2 -= num4 / f;
                var normal = hit.Value.Direction;
                globalPosition2 = hit.Value.Position + normal * 0.04f;
                var vector2 = normal * o.Position.Dot(normal);
                var vector3 = o.Position - vector2;
                if (o.Position.Length() > 1.5f)
                {
                    var audio = AudioSystem.Instance;
                    audio?.PlayClip(StringTable.o(), Bus.Hit, 0.22f);
                }
                // Bounce rule: the tangential part keeps 0.6 on floors (normal Y above 0.7) or
                // 0.75 on walls, and the normal part reverses at 0.3. For example, (0, -10, 0)
                // hitting a floor becomes (0, 3, 0), and the spin drops to 60%.
                o.Position = vector3 * ((normal.Y > 0.7f) ? 0.6f : 0.75f) - vector2 * 0.3f;
                o.Velocity *= 0.6f;
                if (normal.Y > 0.7f && MathF.Abs(o.Position.Y) < 0.6f)
                {
                    o.Position.Y = 0f;
                }
                num3++;
            }
            // Up to three times, pushes the grenade out through the nearest box face plus 0.04 and
            // removes any velocity pointing back into the box. A point 0.01 inside the max-X face
            // moves +X by 0.05.
            for (var i = 0; i < 3; i++)
            {
                var inside = this.FindBoxAt(globalPosition2, out var box);
                if (!inside)
                {
                    break;
                }
                var side = (new[]
                {
                    (globalPosition2.X - box.Position.X, Vec3(-1f, 0f, 0f)),
                    (box.Normal.X - globalPosition2.X, Vec3(1f, 0f, 0f)),
                    (globalPosition2.Y - box.Position.Y, Vec3(0f, -1f, 0f)),
                    (box.Normal.Y - globalPosition2.Y, Vec3(0f, 1f, 0f)),
                    (globalPosition2.Z - box.Position.Z, Vec3(0f, 0f, -1f)),
                    (box.Normal.Z - globalPosition2.Z, Vec3(0f, 0f, 1f))
                }).MinBy<(float, Vector3), float>(pair => pair.Item1);
                globalPosition2 += side.Item2 * (side.Item1 + 0.04f);
                var push = o.Position.Dot(side.Item2);
                if (push < 0f)
                {
                    o.Position -= side.Item2 * push;
                }
            }
            // If the grenade is still inside a box after three pushes, it returns to last frame's
            // position and stops.
            var stillInside = this.FindBoxAt(globalPosition2, out var _);
            if (stillInside)
            {
                globalPosition2 = globalPosition;
                o.Position = Vector3.Zero;
            }
            // Ground is probed from 0.3 above, and the grenade is kept 0.03 above it. Downward
            // speed under 0.6 stops; faster falls bounce up at 30% while horizontal speed keeps
            // 60%.
            var f2 = Level.GroundHeight(globalPosition2 + Vec3(0f, 0.3f, 0f), 0.05f, 0.45f);
            if (globalPosition2.Y < f2 + 0.03f)
            {
                globalPosition2.Y = f2 + 0.03f;
                if (o.Position.Y < 0f)
                {
                    o.Position = new Vector3(o.Position.X * 0.6f, (MathF.Abs(o.Position.Y) < 0.6f) ? 0f : (-o.Position.Y * 0.3f), o.Position.Z * 0.6f);
                }
            }
            // Speeds under 0.15 snap to zero so a resting grenade stops creeping.
            if (o.Position.Length() < 0.15f)
            {
                o.Position = Vector3.Zero;
            }
            o.Visual.GlobalPosition = globalPosition2;
            var rotation = o.Visual.Rotation;
            var spin = o.Velocity;
            o.Visual.Rotation = rotation + spin * delta;
            // When the fuse runs out, the grenade explodes at its final position this frame, its
            // model is freed and its entry removed.
            if (o.Lifetime <= 0f)
            {
                this.Explode(globalPosition2);
                o.Visual.QueueFree();
                Debris.RemoveAt(num);
            }
        }
    }

    /// <summary>
    /// Applies one blast. Volume is 25 divided by the distance, clamped to 0.2..1, so it is full
    /// within 25 m and 0.5 at 50 m. CameraShake gains 4/(distance + 1.5), capped at 2.2, so a blast
    /// 2.5 m away adds 1.
    /// </summary>
    private void Explode(Vector3 position)
    {
        VisualEffects.SpawnExplosion(position);
        var num = (CameraPos - position).Length();
        var audio = AudioSystem.Instance;
        audio?.PlayClip(StringTable.t(), Bus.Gun, MathHelper.Clamp(25f / MathF.Max(num, 1f), 0.2f, 1f));
        CameraShake = MathF.Min(2.2f, CameraShake + 4f / (num + 1.5f));
        // A snapshot taken with ToList is iterated, so changes to Enemies during the loop do not
        // affect it.
        foreach (var enemy in this.Enemies.ToList())
        {
            if (enemy.IsAlive)
            {
                var chestWorld = enemy.ChestWorld;
                var num2 = (chestWorld - position).Length();
                if (!(num2 >= 8f))
                {
                    if (Level.IsClearLineOfSight(position + Vec3(0f, 0.3f, 0f), chestWorld))
                    {
                        // Live enemies within 8 m with a clear line from 0.3 above the blast take
                        // 190 × (1 - d/8)^1.2 torso damage; 4 m gives about 82.7.
                        var num3 = 190f * MathF.Pow(1f - num2 / 8f, 1.2f);
                        var vector = (chestWorld - position + Vec3(0f, 0.3f, 0f)).Normalized();
                        var settings = GameSettings.Instance;
                        if (settings.Blood)
                        {
                            VisualEffects.SpawnBodyImpact(chestWorld, -vector, vector, 1.2f, false);
                        }
                        if (enemy.TakeHit(num3, Zone.Torso, vector, ElapsedTime, true))
                        {
                            OnEnemyKilled(enemy, false, (chestWorld - PlayerPosition).Length(), Translator.Translate(StringTable.Cl()));
                        }
                    }
                }
            }
        }
        foreach (var body in this.Enemies.Concat(this.Corpses))
        {
            if (!body.IsAlive && body.Corpse != null)
            {
                // Corpses within 7 m of the blast, measured from the first entry of
                // body.Corpse.Positions, get an upward-biased push of 9 × (1 - d/7)^1.5; at 3.5 m that
                // is about 3.2. DeathWeight is raised to at least 0.9.
                var pointMasses = body.Corpse.Positions;
                var point = pointMasses[0];
                var num4 = (point - position).Length();
                if (!(num4 >= 7f))
                {
                    var num5 = MathF.Pow(1f - num4 / 7f, 1.5f) * 9f;
                    body.Corpse.ApplyImpulse(point, (point - position + Vec3(0f, 0.6f, 0f)).Normalized() * num5, 2.5f);
                    body.DeathWeight = MathF.Max(body.DeathWeight, 0.9f);
                    VisualEffects.SpawnBloodSpray(point, 1.4f);
                }
            }
        }
        DamageNearby(position);
        foreach (var vehicle in Level.Blockers.ToList())
        {
            if (!vehicle.IsFlipped)
            {
                // Unflipped blockers within 4.5 m take 999 damage; the blocker's Velocity value is
                // used as its location for both the distance and the push direction.
                if ((vehicle.Velocity - position).Length() < 4.5f)
                {
                    DamageDestructible(vehicle, 999f, vehicle.Velocity, (vehicle.Velocity - position).Normalized());
                }
            }
        }
        // The player takes 150 × (1 - d/8)^1.2 when within 8 m with a clear line from the blast to
        // the camera.
        if (num < 8f && Level.IsClearLineOfSight(position + Vec3(0f, 0.3f, 0f), CameraPos))
        {
            TakeDamage(150f * MathF.Pow(1f - num / 8f, 1.2f), position, false);
        }
    }
    /// <summary>
    /// Counts the kill in Stats, adding to Stats.Headshots only for a headshot. Score is 100, plus 50 for
    /// a headshot, plus whole metres of distance, so a headshot at 23.7 m scores 173. The score is
    /// added to Stats.Score and shown in a popup, and loot drops at the enemy's ground position.
    /// </summary>
    private void OnEnemyKilled(Humanoid enemy, bool headshot, float distance, string verdict)
    {
        var settings = GameSettings.Instance;
        ++Stats.Kills;
        if (headshot)
        {
            ++Stats.Headshots;
        }
        var num = 100 + (headshot ? 50 : 0) + (int)distance;
        Stats.Score += num;
        var hud = this.Hud;
        hud?.ShowPopup(headshot, distance, num);
        if (settings.HitSound)
        {
            var audio = AudioSystem.Instance;
            audio?.PlayClip(StringTable.N(), Bus.UI, 0.8f);
        }
        DropLoot(enemy.GroundPosition);
    }

    private void DropLoot(Vector3 position)
    {
        // Coins are 10 + floor(r^2.2 × 140) with r in 0..1, so most drops are small: r = 0.5 gives
        // 10 + 30 = 40, and the largest is 150.
        var num = 10 + (int)(MathF.Pow(MathHelper.RandomRange(0f, 1f), 2.2f) * 140f);
        SpawnPickup(PickupKind.Coins, num, position + Vec3(MathHelper.RandomRange(-0.4f, 0.4f), 0f, MathHelper.RandomRange(-0.4f, 0.4f)));
        // Coins always drop, scattered within 0.4 m; ammo drops with a 50% chance and health with
        // a 28% chance, each scattered within 0.8 m.
        if (MathHelper.Chance(0.5f))
        {
            SpawnPickup(PickupKind.Ammo, MathHelper.RandomIndex(31) + 30, position + Vec3(MathHelper.RandomRange(-0.8f, 0.8f), 0f, MathHelper.RandomRange(-0.8f, 0.8f)));
        }
        if (MathHelper.Chance(0.28f))
        {
            SpawnPickup(PickupKind.Health, MathHelper.RandomIndex(16) + 25, position + Vec3(MathHelper.RandomRange(-0.8f, 0.8f), 0f, MathHelper.RandomRange(-0.8f, 0.8f)));
        }
    }
    /// <summary>
    /// Snaps the pickup to ground found by probing from 0.5 above the requested point, places it
    /// 0.01 above that ground as a child of Game, and records the same position in Pickups.
    /// </summary>
    public void SpawnPickup(PickupKind kind, int count, Vector3 position)
    {
        var groundHeight = Level.GroundHeight(Vec3(position.X, position.Y + 0.5f, position.Z), 0.1f, 0.45f);
        var vector = Vec3(position.X, groundHeight + 0.01f, position.Z);
        var node3D = PickupVisuals.BuildPickup(kind);
        AddChild(node3D);
        node3D.Position = vector;
        Pickups.Add(new PickupItem
        {
            Body = node3D,
            Kind = kind,
            Count = count,
            Position = vector
        });
    }

    /// <summary>
    /// Frees each pickup body that is still a valid instance, skipping ones already gone, then
    /// empties the list in every case.
    /// </summary>
    public void ClearPickups()
    {
        foreach(var pickup in Pickups)
        {
            if (GodotObject.IsInstanceValid(pickup.Body))
                pickup.Body.QueueFree();
        }
        Pickups.Clear();
    }
}
