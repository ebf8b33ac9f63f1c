/*
 * Manages the match-level state of the shooter that sits outside combat itself. It places and
 * collects pickups, sells shop items for coins, steps through the tutorial and keeps the training
 * range topped up. It also samples replay keyframes, keeps the player body and weapon skins in
 * sync, orbits the title camera, resets everything between rounds and builds layered wound meshes
 * on hit bones. Round entry points (StartRound, StartTraining, ResetRound) set the fields that the
 * per-frame updates then read. Most state is shared through the Enemies, Pickups, Debris and
 * Debris2 lists and through TutorialStep and TutorialStepTimer, which UpdateTutorial uses as its
 * step index and step timer.
 */
#pragma warning disable CA2211
#pragma warning disable CS0219
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Engine;

namespace ShootAndDestroy;

public sealed partial class Game : Node3D
{
    private void SpawnPickups()
    {
        // Old pickups are freed first, so calling this again replaces the set instead of adding to
        // it.
        ClearPickups();
        // Each element gets one random sort key, so OrderBy shuffles the marker positions.
        var spots = Level.Markers.Select(marker => marker.Item1).OrderBy(_ => new Random().Next()).ToList();
        // Up to six randomly chosen path lines add one point each, jittered up to ±3 on X and ±1.5
        // on Z, so pickups also land along routes and not only on markers.
        foreach (var path in Level.PathPoints.OrderBy(_ => new Random().Next()).Take(6))
        {
            if (path.Count > 0)
            {
                var point = path[MathHelper.RandomIndex(path.Count)];
                spots.Add(point + Vec3(MathHelper.RandomRange(-3f, 3f), 0f,
                    MathHelper.RandomRange(-1.5f, 1.5f)));
            }
        }
        // Shuffled again so the path-derived spots are mixed in with the markers before the health
        // and ammo split below.
        spots = spots.OrderBy(_ => new Random().Next()).ToList();
        int placed = 0;
        foreach (var spot in spots)
        {
            var offset = Vec3(spot.X - PlayerPosition.X, 0, spot.Z - PlayerPosition.Z);
            // Spots within 12 units of the player on the horizontal plane are skipped, so nothing
            // appears right next to them; height is ignored.
            if (offset.Length() <= 12) continue;
            // Probes a small box just above the ground at the spot; any blocking geometry rejects
            // the spot rather than nudging it.
            var solid = Level.FirstBlockingBox(spot + Vec3(0f, 0.05f, 0f), 0.30f, 0.50f, 0.45f, 0f);
            if (solid is not null) continue;
            // The first four accepted spots become 40-point health packs and the rest become ammo,
            // so health is placed first whenever enough spots survive.
            if (placed < 4)
            {
                SpawnPickup(PickupKind.Health, 40, spot);
            }
            else
            {
                // The ammo count is 45 plus a random RandomIndex(31) draw, so every ammo pickup
                // gives at least 45.
                SpawnPickup(PickupKind.Ammo, MathHelper.RandomIndex(31) + 45, spot);
            }
            placed++;
            // At most 11 pickups are placed (4 health plus 7 ammo); fewer appear if too many spots
            // were near the player or blocked.
            if (placed >= 11) break;
        }
    }
    private void UpdatePickups(float delta)
    {
        // Iterates backwards because collected pickups are removed by index inside the loop.
        for (int i = Pickups.Count - 1; i >= 0; i--)
        {
            var pickup = Pickups[i];
            // The bob and spin below run even while the player is dead; only collection is gated
            // on being alive.
            pickup.Timer += delta;
            // Bobs 0.03 around a 0.06 lift at 2.2 rad/s and spins at 1.1 rad/s, both driven by the
            // per-pickup timer.
            pickup.Body.Position = pickup.Position + Vec3(0f,
                0.06f + MathF.Sin(pickup.Timer * 2.2f) * 0.030f, 0f);
            pickup.Body.Rotation = Vec3(0f, pickup.Timer * 1.1f, 0f);
            var offset = pickup.Position - PlayerPosition;
            if (!IsAlive) continue;
            var distance = Vec3(offset.X, 0f, offset.Z).Length();
            // Collection needs a horizontal distance under 1.25 and a vertical gap under 1.30, a
            // cylinder around the player rather than a sphere.
            if (distance >= 1.25f || MathF.Abs(offset.Y) >= 1.30f) continue;
            switch (pickup.Kind)
            {
                case PickupKind.Health:
                    // This continue skips the rest of the loop body, so a health pack is left in
                    // place when the player is already at 100 and can be taken later.
                    if (Health >= 100f) continue;
                    // Healing is capped at 100; for example, at 85 health a 40 pack gives 100, not
                    // 125.
                    Health = MathF.Min(100f, Health + pickup.Count);
                    AudioSystem.Instance?.PlayClip(AppHost.StringTable.w(), Bus.UI, 0.9f);
                    ShowMessage(AppHost.StringTable.CM() + pickup.Count);
                    break;
                case PickupKind.Ammo:
                    Ammo2 += pickup.Count;
                    AudioSystem.Instance?.PlayClip(AppHost.StringTable.W(), Bus.UI, 0.9f);
                    ShowMessage(AppHost.StringTable.Cm() + pickup.Count + AppHost.StringTable.CN());
                    break;
                // Any kind other than Health or Ammo is treated as coins and goes through the
                // Coins setter into the shared settings.
                default:
                    Coins += pickup.Count;
                    AudioSystem.Instance?.PlayClip(AppHost.StringTable.v(), Bus.UI, 0.9f);
                    ShowMessage(AppHost.StringTable.Cn() + pickup.Count);
                    break;
            }
            // The node is queued for freeing and dropped from the list in the same step, so no
            // stale body is left behind.
            pickup.Body.QueueFree();
            Pickups.RemoveAt(i);
        }
    }
    public bool TryPurchase(ShopItem item)
    {
        // The price comes from GetShopPrice, and affordability is checked before the ownership
        // checks.
        int cost = GetShopPrice(item);
        if (Coins < cost) return false;
        // Thermal and Drone are one-time items; buying them again while owned returns false
        // without charging.
        if (item == ShopItem.Thermal && HasThermal) return false;
        if (item == ShopItem.Drone && DroneReady) return false;
        // Coins are deducted only after every rejection check has passed, so a failed purchase
        // leaves the balance unchanged.
        Coins -= cost;
        switch (item)
        {
            case ShopItem.Grenade: GrenadeCount += 1; break;
            case ShopItem.Magazine: Ammo2 += 200; break;
            case ShopItem.Thermal: HasThermal = true; break;
            // Every item that is not Grenade, Magazine or Thermal falls through to enabling the
            // drone.
            default: DroneReady = true; break;
        }
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.v(), Bus.UI, 0.8f);
        return true;
    }
    public void StartRound()
    {
        // Starts the tutorial: step index and step timer go back to zero so UpdateTutorial begins
        // at its first step.
        IsSpectating = true;
        TutorialStep = 0;
        TutorialStepTimer = 0;
        foreach (var enemy in Enemies) enemy.Destroy();
        Enemies.Clear();
        ClearPickups();
        PlayerPosition = Level.SpawnPoint;
        // The spawn position is remembered so tutorial step 0 can measure how far the player has
        // walked from it.
        SpawnPoint = PlayerPosition;
        Yaw = 0;
        ViewPitch = -0.03f;
        // The camera limits of the level are used as the arena bounds while the tutorial runs, and
        // the full bounds are restored when it ends.
        ArenaBounds = Level.CameraLimits;
        Health = 100f;
        IsAlive = true;
        CurrentRound = RoundState.Active;
        Hud?.ShowBanner(AppHost.StringTable.aV(), AppHost.StringTable.CO());
    }
    private void UpdateTutorial(float delta)
    {
        // TutorialStepTimer counts the seconds spent in the current step; every transition resets
        // it to zero.
        TutorialStepTimer += delta;
        var end = Level.EndPosition;
        var settings = GameSettings.Instance;
        switch (TutorialStep)
        {
            case 0:
                HintText = Translator.Translate(AppHost.StringTable.Co());
                var moved = Vec3(PlayerPosition.X - SpawnPoint.X, 0, PlayerPosition.Z - SpawnPoint.Z);
                // Advances after the player walks more than 5 units horizontally from the spawn,
                // or after 12 seconds if they don't.
                if (moved.Length() > 5f || TutorialStepTimer > 12f)
                {
                    TutorialStep = 1;
                    TutorialStepTimer = 0;
                    // Three targets, not stunned, are placed relative to the level end position;
                    // these offsets match the first three TrainingSpots.
                    foreach (var spot in new (float, float)[] {(-6, -10), (0, -13), (7, -9)})
                    {
                        SpawnTarget(end + Vec3(spot.Item1, 0, spot.Item2), false);
                    }
                }
                break;
            case 1:
                HintText = Translator.Translate(AppHost.StringTable.CP());
                // Advances once no living enemy remains, meaning all three targets were shot.
                if (!Enemies.Any(enemy => enemy.IsAlive))
                {
                    TutorialStep = 2;
                    TutorialStepTimer = 0;
                }
                break;
            case 2:
                HintText = Translator.Translate(AppHost.StringTable.Cp());
                // Advances once every pickup is collected and more than one second has passed, or
                // after 25 seconds regardless.
                if ((Pickups.Count == 0 && TutorialStepTimer > 1f) || TutorialStepTimer > 25f)
                {
                    TutorialStep = 3;
                    TutorialStepTimer = 0;
                    // A single stunned target is placed for the knife step, at the fourth
                    // TrainingSpots offset.
                    SpawnTarget(end + Vec3(1.5f, 0, -4), true);
                }
                break;
            case 3:
                // The hint is built around the player's current knife key binding, so rebinding
                // changes the text.
                HintText = Translator.Translate(AppHost.StringTable.CQ() +
                    KeyLabels.KeyName(settings.GetKeyBinding(GameAction.Knife)) +
                    AppHost.StringTable.Cq());
                if (!Enemies.Any(enemy => enemy.IsAlive))
                {
                    TutorialStep = 4;
                    TutorialStepTimer = 0;
                    GrenadesThrown = 0;
                    // One grenade is granted and the throw counter cleared, so step 4 can detect a
                    // throw made during this step.
                    GrenadeCount += 1;
                    ShowMessage(AppHost.StringTable.CR());
                    SpawnTarget(end + Vec3(-1f, 0, -12), true);
                    SpawnTarget(end + Vec3(1.2f, 0, -12.6f), true);
                }
                break;
            case 4:
                HintText = Translator.Translate(AppHost.StringTable.Cr() +
                    KeyLabels.KeyName(settings.GetKeyBinding(GameAction.Grenade)) +
                    AppHost.StringTable.CS());
                // Advances when both stunned targets are dead, or when a grenade has been thrown
                // and 20 seconds have passed.
                if (!Enemies.Any(enemy => enemy.IsAlive) || (GrenadesThrown > 0 && TutorialStepTimer > 20f))
                {
                    TutorialStep = 5;
                    TutorialStepTimer = 0;
                }
                break;
            default:
                HintText = Translator.Translate(AppHost.StringTable.Cs());
                // The final step shows its hint for 2.5 seconds, then marks the tutorial done,
                // saves settings, clears targets and restores the full arena bounds.
                if (TutorialStepTimer > 2.5f)
                {
                    IsSpectating = false;
                    HintText = AppHost.StringTable.aI();
                    settings.TutorialDone = true;
                    settings.Save();
                    foreach (var enemy in Enemies) enemy.Destroy();
                    Enemies.Clear();
                    ArenaBounds = Level.Bounds;
                    CurrentRound = RoundState.Intermission;
                    // Listeners are notified only after the round has been switched to
                    // intermission.
                    OnRoundCleared?.Invoke();
                }
                break;
        }
    }
    private void RecordFrame(float delta)
    {
        // RecordingTime runs every frame as the recording clock, while RecordInterval only gates
        // how often a keyframe is taken.
        RecordingTime += delta;
        RecordInterval += delta;
        // Samples at most 15 times per second; the leftover time is discarded, not carried over,
        // so frame spikes don't cause bursts.
        if (RecordInterval < 1f / 15f) return;
        RecordInterval = 0;
        // Each keyframe stores its own snapshot of every enemy taken at this moment.
        var players = Enemies.Select(enemy => new PlayerSnapshot(enemy)).ToArray();
        Hazards.Add(new Keyframe {Time = RecordingTime, Position = PlayerPosition, Yaw = Yaw,
            Grounded = IsAlive, ModelIndex = WeaponIndex, Cadence = Crouch,
            AimPoint = LastAimPoint, Players = players });
        // Caps the history: at 4500 keyframes the oldest 450 are dropped; at 15 per second that is
        // about five minutes before trimming starts.
        if (Hazards.Count > 4500) Hazards.RemoveRange(0, 450);
    }
    public void ClearRecording()
    {
        Hazards.Clear();
        RecordingTime = 0;
        RecordInterval = 0;
    }
    /// <summary>
    /// Lazy sequence in a fixed order: camera, weapon root, enemy and corpse roots with their held
    /// weapon and marker, player body, debris records, bullets, pickups, drone. Changing a list
    /// while enumerating it will throw.
    /// </summary>
    public IEnumerable<Node3D> EnumerateChildren()
    {
        yield return Camera;
        yield return WeaponRoot;
        foreach (var enemy in Enemies.Concat(Corpses))
        {
            yield return enemy.Root;
            // A null check alone still passes nodes Godot has already freed, so IsInstanceValid is
            // also required before yielding them.
            if (enemy.HeldWeapon != null && GodotObject.IsInstanceValid(enemy.HeldWeapon)) yield return enemy.HeldWeapon;
            if (enemy.Temporary != null && GodotObject.IsInstanceValid(enemy.Temporary)) yield return enemy.Temporary;
        }
        if (PlayerActor is not null) yield return PlayerActor.Root;
        foreach (var record in Debris2)
        {
            if (GodotObject.IsInstanceValid(record.Node)) yield return record.Node;
        }
        foreach (var bullet in Debris)
        {
            yield return bullet.Visual;
        }
        foreach (var pickup in Pickups)
        {
            yield return pickup.Body;
        }
        if (DroneNode != null && GodotObject.IsInstanceValid(DroneNode))
            yield return DroneNode;
    }
    public void ApplySkins()
    {
        var equipped = Settings2.Shared.Equipped;
        for (int i = 0; i < Weapons.Count; i++)
        {
            // A weapon slot with no equipped entry gets -1, which fails the validity check and
            // clears the skin.
            int id = i < equipped.Count ? equipped[i] : -1;
            // A skin is applied only when the catalog entry's WeaponIndex equals this weapon slot;
            // otherwise null is passed so the attachments are rebuilt without a skin.
            WeaponVisuals.RebuildWeaponAttachments(
                CreatureCatalog.IsValidIndex(id) && CreatureCatalog.All[id].WeaponIndex == i
                ? CreatureCatalog.All[id] : null, Weapons[i]);
        }
        if (PlayerActor?.HeldWeapon is not null)
        {
            // Weapon indexes above 3 share slot 3's equipped entry; equipped is indexed directly
            // here, so it must hold at least that many entries.
            int slotId = equipped[int.Min(WeaponIndex, 3)];
            // The held third-person weapon accepts any valid catalog id and does not run the
            // slot-matching check used for the first-person weapons above.
            WeaponVisuals.RebuildWeaponAttachments(CreatureCatalog.IsValidIndex(slotId) ? CreatureCatalog.All[slotId] : null, PlayerActor.HeldWeapon);
            UpdatePlayerShadows();
        }
    }
    public int CurrentSkinId => Weapons[WeaponIndex].SelectedIndex;
    public void SpawnViewModel()
    {
        // Any previous body is destroyed first, so only one player body exists; without textures
        // the player simply has none.
        PlayerActor?.Destroy();
        PlayerActor = null;
        if (MaterialTextures.Instance is null) return;
        var style = AvatarMeshCache.Get(MaterialTextures.Instance);
        var doll = new Humanoid(-1, PlayerPosition, 0, 1f, false);
        doll.BodyMesh = (MeshInstance3D)style.AddFigure(doll, 0, 0, 0, true);
        style.ApplyMeshes(doll);
        AddChild(doll.Root);
        // The body and its children go on layer 4, the same layer the wound meshes use.
        Humanoid.SetLayersRecursive(doll.Root, 4);
        PlayerActor = doll;
        UpdatePlayerShadows();
        // An invalid weapon id ensures the next UpdateViewModel2 sees a change and equips the
        // current weapon on the new body.
        CurrentWeapon = (WeaponID)(-1);
    }
    private void UpdateViewModel2(float delta)
    {
        var doll = PlayerActor;
        if (doll is null) return;
        // Hidden while dead, and nothing further is updated until the player is alive again.
        doll.Root.Visible = IsAlive;
        if (!IsAlive) return;
        // Forward from yaw: at yaw 0 this is (0,0,-1), so the body sits 0.2 units behind the
        // player at +Z and is turned half a turn to face the same way.
        var forward = new Vector3(-MathF.Sin(Yaw), 0, -MathF.Cos(Yaw));
        doll.Root.Position = PlayerPosition - forward * 0.2f;
        doll.Root.Rotation = new Vector3(0, Yaw + MathF.PI, 0);
        var stats = Weapons[WeaponIndex].Data;
        // The weapon and its skin are rebuilt only when the weapon id changes, not every frame.
        if (CurrentWeapon != stats.WeaponId)
        {
            doll.EquipWeapon(stats, 4);
            CurrentWeapon = stats.WeaponId;
            // Applies the same slot rule as ApplySkins: the skin is used only if its catalog
            // WeaponIndex matches the current weapon index.
            int slotId = Settings2.Shared.Equipped[int.Min(WeaponIndex, 3)];
            WeaponVisuals.RebuildWeaponAttachments(
                CreatureCatalog.IsValidIndex(slotId) && CreatureCatalog.All[slotId].WeaponIndex == WeaponIndex
                ? CreatureCatalog.All[slotId] : null, doll.HeldWeapon);
            UpdatePlayerShadows();
        }
        doll.ApplyFallPose(delta, PlayerVelocity, Yaw + MathF.PI, Crouch, ElapsedTime, SprintBlend);
    }
    public int Coins
    {
        get => Settings2.Shared.Coins;
        set
        {
            // Works on the difference from the stored balance: a rise goes through AddCoins, a
            // drop through TrySpendCoins, and an equal value does nothing.
            var delta = value - Settings2.Shared.Coins;
            if (delta > 0) Settings2.Shared.AddCoins(delta);
            else if (delta < 0) Settings2.Shared.TrySpendCoins(-delta);
        }
    }
    public Camera3D TitleCam
    {
        get
        {
            // Created on first access and parented to this node; the far plane is copied from the
            // main camera at that moment only.
            if (Scope is null)
            {
                Scope = new Camera3D
                {
                    Name = AppHost.StringTable.CT(),
                    Fov = 60,
                    Far = Camera.Far,
                };
                AddChild(Scope);
            }
            return Scope;
        }
    }
    /// <summary>
    /// A new array is built on each access, offset from the level end position; the first five
    /// entries match the tutorial's target offsets.
    /// </summary>
    public Vector3[] TrainingSpots => new[] {
        Vec3(-6f, 0f, -10f), Vec3(0f, 0f, -13f), Vec3(7f, 0f, -9f),
        Vec3(1.5f, 0f, -4f), Vec3(-1f, 0f, -12f), Vec3(4f, 0f, -14f), Vec3(-8f, 0f, -6f),
    }.Select(spot => spot + Level.EndPosition).ToArray();
    public void ResetRound()
    {
        // The body is rebuilt when it is missing or when the cached mesh detail differs from the
        // body-detail setting clamped to 0..2.
        if (PlayerActor is null ||
            AvatarMeshCache.Instance?.Detail != int.Clamp(GameSettings.Instance.BodyDetail, 0, 2))
            SpawnViewModel();
        RecallDrone();
        ResetEnemies();
        foreach (var enemy in Enemies) enemy.Destroy();
        Enemies.Clear();
        foreach (var corpse in Corpses) corpse.Destroy();
        Corpses.Clear();
        // IsInstanceValid skips nodes that were already freed elsewhere, so QueueFree is never
        // called on a disposed node.
        foreach (var record in Debris2)
            if (GodotObject.IsInstanceValid(record.Node)) record.Node.QueueFree();
        Debris2.Clear();
        DelayedActions.Clear();
        Stats = new Bounds();
        // Purchased items are cleared and the ammo pool is set back to 250 for the new round.
        Ammo2 = 250; GrenadeCount = 0; HasThermal = false; DroneReady = false;
        ClearPickups();
        foreach (var bullet in Debris) if (GodotObject.IsInstanceValid(bullet.Visual)) bullet.Visual.QueueFree();
        Debris.Clear();
        ActiveTool = Tool.Gun;
        FireCooldown = -1f;
        IsTutorial = false;
        HintText = AppHost.StringTable.aI();
        IsSpectating = false;
        IsStageCleared = false;
        CurrentRound = RoundState.Intermission;
        PlayerPosition = Level.Offset;
        PlayerVelocity = Vector3.Zero;
        Yaw = 0;
        ViewPitch = -0.02f;
        ViewKick = Vector2.Zero;
        StaminaLevel = 1;
        IsExhausted = false;
        BreathIntensity = 0; AimAmount = 0; ReloadTimer = 0; WeaponDrawTimer = 0.45f; BoltCycleTimer = 0; FireIntervalTimer = 0;
        ActionProgress = -1;
        Health = 100f;
        IsAlive = true;
        // One assignment clears both kick and difficulty to zero.
        TimeSinceDeath = DamageFlash = 0;
        BotSightings.Clear();
        WeaponRoot.Visible = true;
        // Every weapon is reloaded to a full magazine with an empty reserve, and only slot 0 is
        // left visible, matching WeaponIndex 0.
        for (int i = 0; i < Weapons.Count; i++)
        {
            Weapons[i].AmmoLoaded = Weapons[i].Data.MagazineSize;
            Weapons[i].ReserveAmmo = 0;
            Weapons[i].Visible = i == 0;
        }
        WeaponIndex = 0;
        ArenaBounds = Level.Bounds;
    }
    public void StartTraining()
    {
        IsTutorial = true;
        foreach (var enemy in Enemies) enemy.Destroy();
        Enemies.Clear();
        PlayerPosition = Level.SpawnPoint;
        Yaw = 0;
        ViewPitch = -0.03f;
        ArenaBounds = Level.CameraLimits;
        Health = 100f;
        IsAlive = true;
        CurrentRound = RoundState.Active;
        Kills = 0;
        // Training gives large stocks and both shop items up front; UpdateTrainingSpawns keeps
        // refilling them.
        Ammo2 = 999;
        GrenadeCount = 5;
        HasThermal = true;
        DroneReady = true;
        ClearPickups();
        // Five stunned targets are placed on the first five training spots.
        foreach (var spot in TrainingSpots.Take(5)) SpawnTarget(spot, true);
        // TrainingSpawnTimer is the respawn countdown for training, so starting it at zero lets the first
        // refill happen at once.
        TrainingSpawnTimer = 0;
        Hud?.ShowBanner(AppHost.StringTable.aV(), AppHost.StringTable.Ct());
    }
    public void SpawnTarget(Vector3 position, bool stunned)
    {
        // Each target takes the next bot id and is created with 100 as a constructor value.
        var target = new Humanoid(BotIdCounter++, position, ElapsedTime, 100f, true);
        target.Build();
        target.IsLocked = true;
        target.IsStunned = stunned;
        target.BotRole = Humanoid.Role.Hider;
        // Atan2 of the x and z offsets gives the yaw that turns the target toward the player's
        // current position.
        target.WanderPhase = MathF.Atan2(PlayerPosition.X - position.X, PlayerPosition.Z - position.Z);
        target.Heading = target.WanderPhase;
        target.Root!.Rotation = Vec3(0f, target.Heading, 0f);
        target.EngageDelay = 1.4f;
        AddChild(target.Root);
        Enemies.Add(target);
    }
    private void UpdateTrainingSpawns(float delta)
    {
        // Ammo never drops below 999, and grenades go back up to 5 once fewer than 2 remain.
        Ammo2 = Math.Max(Ammo2, 999);
        if (GrenadeCount < 2) GrenadeCount = 5;
        var candidates = Enemies.Where(enemy => !enemy.IsAlive).ToList();
        // When more than 8 felled targets lie in the list, the oldest is destroyed and taken out
        // of the list.
        if (candidates.Count > 8) { candidates[0].Destroy(); Enemies.Remove(candidates[0]); }
        TrainingSpawnTimer -= delta;
        // A new target is added every 2.5 seconds while fewer than 5 living enemies exist.
        if (Enemies.Count(enemy => enemy.IsAlive) < 5 && TrainingSpawnTimer <= 0f)
        {
            TrainingSpawnTimer = 2.5f;
            // A spot counts as free only when no living enemy stands within 5 units of it on the
            // horizontal plane.
            var freeSpots = TrainingSpots.Where(spot =>
                !Enemies.Any(enemy => enemy.IsAlive &&
                    Vec3(enemy.Root!.Position.X - spot.X, 0, enemy.Root!.Position.Z - spot.Z).Length() < 5f)).ToList();
            if (freeSpots.Count > 0)
            {
                SpawnTarget(freeSpots[MathHelper.RandomIndex(freeSpots.Count)], true);
                Hud?.ShowNotice(AppHost.StringTable.CU());
            }
        }
    }
    public void UpdateTitleScreen(float delta)
    {
        ElapsedTime += delta;
        // The orbit angle grows at 0.035 rad/s, so one full circle takes about 180 seconds.
        TitleOrbitAngle += delta * 0.035f;
        var focus = Vec3(0, 1.5f, -26);
        // Circles the focus point at radius 34, at a height between 5.5 and 10.5 above it that
        // rises and falls on a slower 0.7 factor.
        TitleCam.Position = focus + Vec3(MathF.Sin(TitleOrbitAngle) * 34f,
            8 + MathF.Sin(TitleOrbitAngle * 0.7f) * 2.5f, MathF.Cos(TitleOrbitAngle) * 34f);
        TitleCam.LookAt(focus, Vector3.Up);
        foreach (var enemy in Enemies) enemy.Update(delta, this);
        VisualEffects.Process(delta);
        // Input is reset at the end so per-frame input does not carry over into the next title
        // frame.
        Input.ResetFrame();
    }
    private static MeshInstance3D CreateMeshInstance(Mesh mesh,
        Vector3 position = default)
    {
        return new MeshInstance3D { Mesh = mesh, Position = position };
    }
    private static CylinderMesh CreateCylinder(float topRadius, float bottomRadius,
        float height, Material material)
    {
        var mesh = new CylinderMesh
        {
            TopRadius = topRadius,
            BottomRadius = bottomRadius,
            Height = height,
            RadialSegments = 12,
            Rings = 1,
        };
        mesh.Material = material;
        return mesh;
    }
    private static SphereMesh CreateSphere(float radius,
        Material material, int segments = 8)
    {
        // Rings are half the segments but never below 4; for example, 8 segments gives 4 rings and
        // 24 gives 12.
        var mesh = new SphereMesh
        {
            Radius = radius,
            Height = radius * 2,
            RadialSegments = segments,
            Rings = Math.Max(4, segments / 2),
        };
        mesh.Material = material;
        return mesh;
    }
    private static CapsuleMesh CreateCapsule(float radius,
        float height, Material material)
    {
        var mesh = new CapsuleMesh
        {
            Radius = radius,
            Height = Math.Max(height, radius * 2),
            RadialSegments = 12,
            Rings = 4,
        };
        mesh.Material = material;
        return mesh;
    }
    public void ApplyBloodEffect(Humanoid target,
        string part, Node3D bone, Vector3 hitPoint,
        Vector3 direction, float amount)
    {
        // When the blood setting is off, no wound damage is accumulated either, not just the
        // visuals.
        if (!GameSettings.Instance.Blood) return;
        string key;
        // Pairs of part names share one accumulation key, so hits on either alias add to the same
        // total.
        if (part == AppHost.StringTable.aR() || part == AppHost.StringTable.aq())
        {
            key = AppHost.StringTable.aR();
        }
        else if (part == AppHost.StringTable.aQ() || part == AppHost.StringTable.ap())
        {
            key = AppHost.StringTable.aQ();
        }
        else if (part == AppHost.StringTable.aP())
        {
            return;
        }
        else
        {
            // Upper arms and thighs get the CV suffix and every other bone gets Cu, so each bone
            // group has its own total.
            bool torso = bone == target.UpperArmRight || bone == target.UpperArmLeft ||
                bone == target.ThighRight || bone == target.ThighLeft;
            key = part + (torso
                ? AppHost.StringTable.CV()
                : AppHost.StringTable.Cu());
        }
        // Stops when a tag shares the key's first four characters and either ends with the CV
        // suffix or matches the key exactly.
        foreach (var tag in target.Tags)
        {
            if (key.StartsWith(tag.Length >= 4 ? tag[..4] : tag) &&
                (tag.EndsWith(AppHost.StringTable.CV()) || tag == key))
                return;
        }
        // Damage accumulates per key; for example, hits of 2 and then 1.5 make 3.5, crossing the
        // threshold of 3 on the second hit.
        float total = (target.Stats.TryGetValue(key, out var previous) ? previous : 0) +
            amount;
        target.Stats[key] = total;
        if (key == AppHost.StringTable.aR())
        {
            // The wound is built once, because the threshold effect runs only when Flags.Add
            // reports a newly added flag.
            if (total >= 3f && target.Flags.Add(AppHost.StringTable.Cv()))
            {
                SpawnDebris(target, hitPoint, direction);
            }
            // The heavier stage needs 6 total, a dead target and no matching tag; it runs through
            // the two-argument SpawnDebris overload.
            if (total >= 6f && !target.IsAlive &&
                !target.Tags.Contains(AppHost.StringTable.aR()))
            {
                SpawnDebris(target, direction);
            }
        }
        else if (key == AppHost.StringTable.aQ())
        {
            if (total >= 3f && target.Flags.Add(AppHost.StringTable.CW()))
                AttachRig(target, hitPoint, direction);
        }
        else
        {
            // For the other keys, the first effect is limited to once per key by the flag, and the
            // fragment runs once 6 is reached on a dead target.
            if (total >= 3f && target.Flags.Add(key))
                SpawnImpactEffect(target, bone, hitPoint, direction);
            if (total >= 6f && !target.IsAlive)
                SpawnFragment(target, key, bone, direction);
        }
    }
    private static Vector3 ToLocal(Node3D node,
        Vector3 point) => node.GlobalTransform.AffineInverse() * point;
    private Node3D CreateExplosion(Node3D parent, Vector3 position,
        Vector3 normal, float size)
    {
        // The group is rotated so its up axis points along the surface normal, and every child
        // below is laid out in that frame.
        var group = new Node3D
        {
            Position = position,
            Quaternion = MathHelper.RotationBetween(Vector3.Up, normal.Normalized()),
        };
        // A very thin disc, slightly sunk, forms the base of the splat.
        group.AddChild(CreateMeshInstance(CreateCylinder(size * 0.95f,
            size * 0.95f, 0.003f, PresetMaterials.Ember), Vec3(0, -0.002f, 0)));
        for (int i = 0; i < 15; i++)
        {
            // Fifteen blobs are spaced evenly at 24° apart, each jittered by ±0.2 rad, and placed
            // at 0.8 to 1.05 of the size from the center.
            float angle = i / 15f * MathF.Tau + MathHelper.RandomRange(-0.2f, 0.2f);
            float dist = size * MathHelper.RandomRange(0.8f, 1.05f);
            var mesh = CreateMeshInstance(CreateSphere(size * MathHelper.RandomRange(0.14f, 0.26f),
                MathHelper.Chance(0.55f) ? PresetMaterials.Brick : PresetMaterials.Ember, 8),
                Vec3(MathF.Cos(angle) * dist, MathHelper.RandomRange(-0.004f, 0),
                    MathF.Sin(angle) * dist));
            mesh.Rotation = Vec3(0, MathHelper.RandomRange(0, 6.28f), 0);
            // Flattened on Y and stretched on X, so the blobs read as a surface splatter rather
            // than balls.
            mesh.Scale = Vec3(MathHelper.RandomRange(1f, 2f), MathHelper.RandomRange(0.20f, 0.38f),
                MathHelper.RandomRange(0.7f, 1.2f));
            group.AddChild(mesh);
        }
        parent.AddChild(group);
        Humanoid.SetLayersRecursive(group, 4);
        return group;
    }
    private void SpawnImpactEffect(Humanoid target,
        Node3D bone, Vector3 hitPoint, Vector3 direction)
    {
        var local = ToLocal(bone, hitPoint);
        // Thighs and shins count as 0.42 long and other bones as 0.28; the longer size also picks
        // the larger radius and depth below.
        float length = bone == target.ThighRight || bone == target.ThighLeft ||
            bone == target.ShinRight || bone == target.ShinLeft ? 0.42f : 0.28f;
        // The hit height is clamped along the bone's local -Y axis; for example, a thigh hit at
        // local y -0.5 becomes -0.38.
        float height = MathHelper.Clamp(local.Y,
            -length + 0.04f, -0.04f);
        var outward = Vec3(local.X, 0, local.Z);
        // The hit's horizontal direction from the bone axis; if the hit lies on the axis, +Z is
        // used so normalizing has a length to work with.
        if (outward.Length() < 0.001f) outward = Vec3(0, 0, 1);
        outward = outward.Normalized();
        float radius = length > 0.3f ? 0.016f : 0.011f;
        float depth = length > 0.3f ? 0.070f : 0.048f;
        CreateExplosion(bone, Vec3(0, height, 0) + outward * (depth * 0.95f), outward, radius * 2.2f);
        // Two discs are placed 0.012 above and below the hit and tilted up or down by the side
        // factor, so they sit on both sides of it.
        foreach (float side in new[] { -1f, 1f })
        {
            var disc = new Node3D();
            disc.AddChild(CreateMeshInstance(CreateCylinder(radius, radius, 0.05f, PresetMaterials.Sand),
                Vec3(0, 0.025f, 0)));
            disc.AddChild(CreateMeshInstance(CreateCylinder(radius * 0.25f,
                radius, 0.018f, PresetMaterials.Sand),
                Vec3(0, 0.059f, 0)));
            disc.Position = Vec3(0, height + side * 0.012f, 0) +
                outward * (depth * 0.35f);
            disc.Quaternion = MathHelper.RotationBetween(Vector3.Up,
                (outward + Vec3(0, side * 0.9f, 0)).Normalized());
            bone.AddChild(disc);
            Humanoid.SetLayersRecursive(disc, 4);
        }
        VisualEffects.SpawnBloodSpray(hitPoint, 1.2f);
        // DeathWeight is only raised, never lowered, so a stronger earlier wound keeps its value.
        target.DeathWeight = MathF.Max(target.DeathWeight, 0.9f);
        // The bone and its local wound point are recorded in BloodSpawns.
        target.BloodSpawns.Add((bone, Vec3(0, height, 0) + outward * depth));
    }
    private void SpawnDebris(Humanoid target,
        Vector3 hitPoint, Vector3 direction)
    {
        var head = target.Head!;
        // The wound frame is centered 0.11 above the head node's origin, and the hit direction is
        // measured from that center.
        var center = Vec3(0, 0.11f, 0);
        var dir = ToLocal(head, hitPoint) - center;
        if (dir.Length() < 0.001f) dir = Vec3(0, 0.5f, 0.5f);
        dir = dir.Normalized();
        var rotation = MathHelper.RotationBetween(Vector3.Up, dir);
        var wound = CreateMeshInstance(CreateSphere(0.05f, PresetMaterials.Sand, 24),
            center + dir * 0.072f);
        wound.Quaternion = rotation;
        wound.Scale = Vec3(1, 0.45f, 1);
        head.AddChild(wound);
        CreateExplosion(head, center + dir * 0.099f, dir, 0.048f);
        var slit = new BoxMesh
        {
            Size = Vec3(0.004f, 0.003f, 0.05f),
        };
        slit.Material = PresetMaterials.Ember;
        var slitMesh = CreateMeshInstance(slit, center + dir * 0.093f);
        // The slit follows the wound's orientation, plus a random twist of up to 3 rad about its
        // own up axis.
        slitMesh.Quaternion = rotation *
            new Quaternion(Vector3.Up, MathHelper.RandomRange(0f, 3f));
        head.AddChild(slitMesh);
        // Layers are set on the whole head, so every wound mesh just attached ends up on layer 4.
        Humanoid.SetLayersRecursive(head, 4);
        for (int i = 0; i < 4; i++)
        {
            var chunk = new BoxMesh
            {
                Size = Vec3(MathHelper.RandomRange(0.012f, 0.025f), 0.004f,
                    MathHelper.RandomRange(0.010f, 0.022f)),
            };
            chunk.Material = PresetMaterials.Sand;
            var chunkMesh = CreateMeshInstance(chunk);
            // Chunks are parented to the effects node and not to the head, so they do not follow
            // the head; the world position is set only after the node is added.
            VisualEffects.AddChild(chunkMesh);
            chunkMesh.GlobalPosition = hitPoint;
            // Each chunk is recorded in Debris2 with random Position and Velocity vectors;
            // ResetRound frees these nodes.
            Debris2.Add(new NodeRecord
            {
                Node = chunkMesh,
                Position = direction * MathHelper.RandomRange(1f, 3f) +
                Vec3(MathHelper.RandomRange(-1f, 1f), MathHelper.RandomRange(1f, 2.5f),
                    MathHelper.RandomRange(-1f, 1f)),
                Velocity = Vec3(MathHelper.RandomRange(-15f, 15f),
                    MathHelper.RandomRange(-15f, 15f), MathHelper.RandomRange(-15f, 15f)),
            });
        }
        VisualEffects.SpawnBloodSpray(hitPoint, 1.4f);
        target.DeathWeight = MathF.Max(target.DeathWeight, 1f);
        target.BloodSpawns.Add((head, center + dir * 0.105f));
        // Debris2 is trimmed after the four new chunks are added.
        TrimDebris();
    }
}
