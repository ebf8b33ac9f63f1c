/*
 * Keeps remote players in step with a match session. ApplyNetMessage sorts each incoming RoomState
 * by its Kind and then does one of these: updates entries in Players, turns dead bodies into
 * corpses, plays remote shot effects, applies damage to the local player, or records kills.
 * SyncNetwork runs every frame. It sends the local state every 0.05 seconds and smooths each
 * remote body toward its last reported position. RaycastPlayers, ApplyHit, TryShootPlayer and
 * DamageNearby do not change remote health. They turn local hits into damage messages, and the
 * receiver applies them in the branch that checks message.victim against LocalId. Respawn picks a
 * spawn point far from live peers, and Scoreboard formats either the session's scores or locally
 * counted kills and deaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using AppHost;
using Engine;
using Godot;

namespace ShootAndDestroy;

public sealed partial class Game : Node3D
{
    public void ApplyNetMessage(RoomState message)
    {
        var session = Match;
        // Without a Match or a message there is nothing to apply, and a null Kind matches no
        // branch. Each branch below returns early when an id is missing or a peer is unknown, so
        // such messages are dropped without effect.
        if (session == null || message == null) return;
        var kind = message.Kind;
        if (kind == null) return;

        if (kind == StringTable.ci())
        {
            if (session.Managed && session.Phase == StringTable.cl()) ResetStats();
        }
        else if (kind == StringTable.cK())
        {
            // A join carrying the local id is skipped, so the local player never gets a remote
            // copy of itself. A missing name falls back to StringTable.aI() before it is
            // sanitized.
            if (message.Id is not { } joinedId || joinedId == session.LocalId) return;
            AddRemotePlayer(joinedId, NetworkHelpers.SanitizeName(message.Name ?? StringTable.aI()));
        }
        else if (kind == StringTable.cJ())
        {
            // Remove takes the peer out and returns it in one step. Its body is destroyed only
            // when Category is non-null.
            if (message.Id is not { } leftId || !Players.Remove(leftId, out var left)) return;
            left.Category?.Destroy();
        }
        else if (kind == StringTable.cj())
        {
            if (message.Id is not { } id || !Players.TryGetValue(id, out var peer)) return;
            if (RoomState.ToVector3(message.Position) is not { } position) return;
            var bounds = Level.Bounds;
            // The position is clamped to the level bounds widened by 5 units on X and Z, and to
            // -2..60 on Y. For example, with bounds X 0..100, a reported X of 110 is stored as
            // 105.
            peer.Position = new Vector3(
                MathHelper.Clamp(position.X, bounds.Item1 - 5f, bounds.Item2 + 5f),
                MathHelper.Clamp(position.Y, -2f, 60f),
                MathHelper.Clamp(position.Z, bounds.Item3 - 5f, bounds.Item4 + 5f));
            // Each velocity axis is clamped to ±15. A missing velocity becomes zero, so
            // SyncNetwork's look-ahead adds nothing.
            peer.Velocity = RoomState.ToVector3(message.Velocity) is { } velocity
                ? velocity.Clamp(new Vector3(-15f, -15f, -15f), new Vector3(15f, 15f, 15f))
                : Vector3.Zero;
            // The reported yaw is stored in MaxSpeed, which SyncNetwork uses as the body's
            // rotation. A missing or non-finite value keeps the previous one.
            if (message.Yaw is { } yaw && float.IsFinite(yaw)) peer.MaxSpeed = yaw;
            // Crouch is stored in Acceleration, clamped to 0..1. A missing or non-finite value
            // becomes 0.
            peer.Acceleration = MathHelper.Clamp(message.crouch is { } crouch && float.IsFinite(crouch) ? crouch : 0f, 0f, 1f);
            // The weapon slot is clamped into the Weapons range because SyncNetwork indexes
            // Weapons with Score and does no check of its own.
            peer.Score = Math.Clamp(message.WeaponSlot.GetValueOrDefault(), 0, Weapons.Count - 1);
            // The skin index is kept only when it is valid and belongs to the weapon now held.
            // Otherwise TargetId is -1.
            peer.TargetId = message.Streak is { } skin && CreatureCatalog.IsValidIndex(skin) && CreatureCatalog.All[skin].WeaponIndex == peer.Score ? skin : -1;
            var alive = message.alive ?? true;
            // A peer reported alive while its body is dead has respawned. The old body stays
            // behind as a corpse, with the corpse count trimmed, and a new body is created at the
            // reported position.
            if (alive && !peer.Category.IsAlive)
            {
                var corpse = peer.Category;
                RemoveNameLabel(corpse);
                Corpses.Add(corpse);
                TrimCorpses();
                peer.Category = CreatePlayer(id, peer.Label);
                peer.Category.GroundPosition = peer.Position;
                peer.Category.Root.Position = peer.Position;
            }
            peer.IsEnabled = alive;
            // When a peer with IsAlive false gets a state update, it is shown and placed at the
            // reported position, so smoothing starts from there.
            if (peer.IsAlive) return;
            peer.IsAlive = true;
            peer.Category.Root.Visible = true;
            peer.Category.Root.Position = peer.Position;
            peer.Category.GroundPosition = peer.Position;
        }
        else if (kind == StringTable.CE())
        {
            if (message.Id is not { } shooterId || !Players.TryGetValue(shooterId, out var shooter)) return;
            if (RoomState.ToVector3(message.Aim) is not { } origin) return;
            // Directions of length 0.1 or less are rejected before being normalized.
            if (RoomState.ToVector3(message.Direction) is not { } direction || direction.Length() <= 0.1f) return;
            var dir = direction.Normalized();
            var stats = Weapons[Math.Clamp(message.WeaponSlot.GetValueOrDefault(), 0, Weapons.Count - 1)].Data;
            var distance = (origin - CameraPos).Length();
            // Volume is 18 divided by the distance to the camera, clamped to 0.08..1. For example,
            // a shot 36 units away plays at 0.5. Max(distance, 1) keeps the divisor from reaching
            // zero.
            AudioSystem.Instance?.PlayClip(stats.ModelPath, Bus.Gun, MathHelper.Clamp(18f / MathF.Max(distance, 1f), 0.08f, 1f));
            if (CreatureCatalog.IsValidIndex(shooter.TargetId))
                AudioSystem.Instance?.PlayClip(StringTable.Ce() + CreatureCatalog.All[shooter.TargetId].ThemeKey, Bus.Gun, MathHelper.Clamp(10f / MathF.Max(distance, 1f), 0.05f, 0.6f));
            shooter.Category.HeldWeapon?.ShowMuzzleFlash();
            var hit = Level.Raycast(origin, origin + dir * 300f, false);
            if (hit is not { } impact) return;
            VisualEffects.SpawnSurfaceImpact(impact.Position, impact.Direction, impact.Kind, dir);
            // The extra clip plays only when the camera is more than 3 units from the shooter and
            // the impact lies over a unit farther away than the camera.
            if ((impact.Position - origin).Length() > distance + 1f && distance > 3f)
                AudioSystem.Instance?.PlayClip(StringTable.cM(), Bus.Hit, 0.4f);
        }
        else if (kind == StringTable.cL())
        {
            // Damage is applied only when the message targets the local player and that player is
            // alive.
            if (message.victim != session.LocalId || !IsAlive) return;
            if (message.Id is not { } attackerId) return;
            // If the attacker is unknown, the damage source is placed 5 units along -Z from the
            // local player.
            Vector3 source = Players.TryGetValue(attackerId, out var attacker) ? attacker.Position : PlayerPosition + new Vector3(0f, 0f, -5f);
            var headShot = message.Zone == 0;
            // Damage is clamped to 0..250, and a missing or non-finite amount counts as 0.
            var damage = message.Damage is { } amount && float.IsFinite(amount) ? Math.Clamp(amount, 0f, 250f) : 0f;
            var wasAlive = IsAlive;
            TakeDamage(damage, source + new Vector3(0f, 1.4f, 0f), headShot);
            if (RoomState.ToVector3(message.Direction) is { } hitDirection && hitDirection.Length() > 0.1f && GameSettings.Instance.Blood)
            {
                Vector3 normal = hitDirection.Normalized();
                VisualEffects.SpawnBodyImpact(EyePos - new Vector3(0f, 0.3f, 0f), -normal, normal, 0.8f, headShot);
            }
            // The kill report is sent only when TakeDamage left the local player dead.
            if (!wasAlive || IsAlive) return;
            session.Send(new RoomState { Kind = StringTable.ck(), killer = attackerId, HeadShot = headShot });
            if (attacker != null) attacker.Lives++;
            Hud?.ShowNotice(Translator.Translate((attacker?.Label ?? StringTable.cm()) + StringTable.cN()));
        }
        else if (kind == StringTable.ck())
        {
            if (message.Id is not { } victimId) return;
            var killerId = message.killer ?? -1;
            var headShot = message.HeadShot ?? false;
            if (Players.TryGetValue(victimId, out var victim))
            {
                // Level counts this peer's deaths, as Scoreboard shows. Setting IsEnabled false
                // removes the peer from raycasts and splash damage.
                victim.Level++;
                victim.IsEnabled = false;
                // Die runs only on a live body, so a repeated kill message does not replay the
                // death.
                if (victim.Category.IsAlive)
                {
                    victim.Category.LastHitDirection = new Vector3(0f, 0f, -1f);
                    victim.Category.Die(headShot ? Zone.Head : Zone.Torso, false, ElapsedTime);
                }
            }
            // A local kill updates Stats and the popup, while a remote killer's Lives goes up. A
            // killer id of -1, used when none was sent, matches neither case.
            if (killerId == session.LocalId)
            {
                Stats.Kills++;
                if (headShot) Stats.Headshots++;
                var distance = victim == null ? 0f : (victim.Position - PlayerPosition).Length();
                Hud?.ShowPopup(headShot, distance, 100);
                AudioSystem.Instance?.PlayClip(StringTable.N(), Bus.UI, 0.8f);
            }
            else if (Players.TryGetValue(killerId, out var killer))
            {
                killer.Lives++;
            }
            // An unknown killer or victim is shown with the StringTable.cm() fallback name.
            string killerName = killerId == session.LocalId
                ? session.LocalName
                : Players.TryGetValue(killerId, out var named) ? named.Label : StringTable.cm();
            Hud?.ShowNotice(Translator.Translate(killerName + StringTable.cn() + (victim?.Label ?? StringTable.cm()) + StringTable.cO()));
        }
    }

    void SyncNetwork(float dt)
    {
        var session = Match;
        if (session == null) return;
        NetworkSendTimer -= dt;
        // The timer is reset to 0.05 rather than added to, so any overshoot is dropped. The send
        // rate stays close to 20 per second.
        if (NetworkSendTimer <= 0f)
        {
            NetworkSendTimer = 0.05f;
            session.Send(new RoomState
            {
                Kind = StringTable.cj(),
                Position = RoomState.ToFloats(PlayerPosition),
                Velocity = RoomState.ToFloats(PlayerVelocity),
                Yaw = Yaw,
                pitch = ViewPitch,
                crouch = Crouch,
                WeaponSlot = WeaponIndex,
                alive = IsAlive,
                Streak = CurrentSkinId,
            });
        }
        foreach (var peer in Players.Values)
        {
            if (!peer.IsAlive) continue;
            var body = peer.Category;
            if (body.IsAlive && peer.IsEnabled)
            {
                // The target position looks ahead by 0.06 seconds of the reported velocity. A gap
                // over 4 units snaps the body to it; smaller gaps are damped at rate 14.
                var target = peer.Position + peer.Velocity * 0.06f;
                body.GroundPosition = (target - body.GroundPosition).Length() > 4f ? target : MathHelper.DampVector(body.GroundPosition, target, 14f, dt);
                body.Root.Position = body.GroundPosition;
                // MaxSpeed holds the reported yaw, and adding Pi turns the model around.
                body.Root.Rotation = new Vector3(0f, peer.MaxSpeed + Mathf.Pi, 0f);
                var stats = Weapons[peer.Score].Data;
                // The weapon is re-equipped whenever its id or the selected attachment index
                // differs from the reported Score and TargetId.
                if (body.HeldWeapon == null || body.HeldWeapon.Data.WeaponId != stats.WeaponId || body.HeldWeapon.SelectedIndex != peer.TargetId)
                {
                    body.EquipWeapon(stats, 1u);
                    if (body.HeldWeapon != null)
                        WeaponVisuals.RebuildWeaponAttachments(CreatureCatalog.IsValidIndex(peer.TargetId) ? CreatureCatalog.All[peer.TargetId] : null, body.HeldWeapon);
                }
                // The moving flag is 1 only when horizontal speed is above 5.5.
                float moving = new Vector2(peer.Velocity.X, peer.Velocity.Z).Length() > 5.5f ? 1 : 0;
                body.ApplyFallPose(dt, peer.Velocity, peer.MaxSpeed + Mathf.Pi, peer.Acceleration, ElapsedTime, moving);
                body.HeldWeapon?.UpdateMuzzleFlash(dt);
            }
            else if (!body.IsAlive)
            {
                body.UpdateDeath(dt, this);
            }
        }
    }

    /// <summary>
    /// Returns the closest body hit, compared by the first tuple item (distance), among peers that
    /// are enabled and alive in both flags. Returns null when nothing is hit.
    /// </summary>
    public (NetworkPeer Peer, (float Dist, Vector3 Point, Vector3 Normal, Zone Zone, string Limb, Node3D Collider) Hit)? RaycastPlayers(Vector3 o, Vector3 d, float maxDist)
    {
        NetworkPeer? best = null;
        (float, Vector3, Vector3, Zone, string, Node3D) hit = default;
        foreach (var p in Players.Values)
        {
            if (!p.IsAlive || !p.IsEnabled || !p.Category.IsAlive) continue;
            var r = p.Category.RaycastBody(o, d, maxDist);
            if (r is { } rr && (best is null || rr.Item1 < hit.Item1)) { best = p; hit = rr; }
        }
        return best is { } ? (best, hit) : null;
    }

    public void ApplyHit(int id, string limb, Vector3 hitPoint, Vector3 hitNormal, Vector3 dir, WeaponStats stats, float dist)
    {
        var session = Match;
        if (session == null || !Players.TryGetValue(id, out var p) || !p.IsEnabled) return;
        var zone = Humanoid.ZoneForBone(limb);
        // Limb hits scale by SpreadFactor and head hits by FireRate, as the fields stand; torso
        // hits take base damage.
        float mult = zone switch { Zone.Limb => stats.SpreadFactor, Zone.Head => stats.FireRate, _ => 1f };
        float dmg = stats.Damage * mult;
        // Glock shots beyond 25 units that are not headshots lose 1/60 per extra unit, with a
        // floor of 0.7. At 40 units this gives 1 - 15/60 = 0.75.
        if (stats.WeaponId == WeaponID.Glock && dist > 25f && zone != Zone.Head) dmg *= MathF.Max(0.7f, 1f - (dist - 25f) / 60f);
        // The zone is encoded as 0 for head, 1 for torso and 2 otherwise. The receiver treats 0 as
        // a headshot.
        int z = zone == Zone.Head ? 0 : zone == Zone.Torso ? 1 : 2;
        session.Send(new RoomState { Kind = StringTable.cL(), Direction = RoomState.ToFloats(dir), victim = id, Damage = dmg, Zone = z });
        if (GameSettings.Instance.Blood) VisualEffects.SpawnBodyImpact(hitPoint, hitNormal, dir, stats.AdsSpeed, zone == Zone.Head);
        Stats.Hits++;
        Hud?.SetHitMarker(false, zone == Zone.Head);
        if (GameSettings.Instance.HitSound) AudioSystem.Instance?.PlayClip(StringTable.m(), Bus.UI, 0.7f);
        // The third argument is 14 divided by the distance, clamped to 0.3..1.
        float pitch = MathHelper.Clamp(14f / MathF.Max(dist, 1f), 0.3f, 1f);
        AudioSystem.Instance?.PlayClip(zone == Zone.Head ? StringTable.M() : StringTable.l(), Bus.Hit, pitch);
    }

    bool TryShootPlayer(Vector3 o, Vector3 d, float maxDist)
    {
        var session = Match;
        if (session == null) return false;
        // The ray length is fixed at 2.3 whatever maxDist is, and hits at or beyond maxDist are
        // then rejected. Damage is fixed at 160 to the head and 80 otherwise.
        var hit = RaycastPlayers(o, d, 2.3f);
        if (hit is not { } x || x.Hit.Dist >= maxDist) return false;
        var head = x.Hit.Zone == Zone.Head;
        session.Send(new RoomState { Kind = StringTable.cL(), Direction = RoomState.ToFloats(d), victim = x.Peer.Id, Damage = head ? 160f : 80f, Zone = head ? 0 : 1 });
        if (GameSettings.Instance.Blood) VisualEffects.SpawnBodyImpact(x.Hit.Point, x.Hit.Normal, d, 0.9f, head);
        AudioSystem.Instance?.PlayClip(StringTable.l(), Bus.Hit, 1f);
        Hud?.SetHitMarker(false, head);
        return true;
    }

    void DamageNearby(Vector3 o)
    {
        var session = Match;
        if (session == null) return;
        foreach (var p in Players.Values)
        {
            if (!p.IsEnabled || !p.IsAlive) continue;
            var t = p.Position + new Vector3(0f, 1.1f, 0f);
            var dist = (t - o).Length();
            // Only peers within 8 units are hurt, and only with a clear line from 0.3 above the
            // origin to 1.1 above the peer's feet.
            if (dist >= 8f || !Level.IsClearLineOfSight(o + new Vector3(0f, 0.3f, 0f), t)) continue;
            // Damage falls off as 190 × (1 - d/8)^1.2. At d = 4 that is about 190 × 0.435 ≈ 83,
            // and at d = 0 the full 190.
            session.Send(new RoomState { Kind = StringTable.cL(), Direction = RoomState.ToFloats((t - o).Normalized()), victim = p.Id, Damage = 190f * MathF.Pow(1f - dist / 8f, 1.2f), Zone = 1 });
        }
    }

    public void Respawn()
    {
        // Candidates are markers at Y 10 or above, plus Level.Offset, so the list is never empty.
        var spawns = Level.Markers.Select(m => m.Item1).Where(p => p.Y >= 10f).ToList();
        spawns.Add(Level.Offset);
        var others = Players.Values.Where(p => p.IsAlive && p.IsEnabled).Select(p => p.Position).ToList();
        var best = Level.Offset;
        var bestScore = -1f;
        // Sixteen random candidates are tried, keeping the one whose nearest live peer is farthest
        // away. With no peers, each scores 100, so the first sample wins.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            var cand = spawns[MathHelper.RandomInt(spawns.Count)];
            var nearest = others.Count == 0 ? 100f : others.Min(o => (o - cand).Length());
            if (nearest > bestScore)
            {
                bestScore = nearest;
                best = cand;
            }
        }
        // A random offset of up to ±0.3 on X and Z is added to the chosen spot.
        PlayerPosition = best + new Vector3(MathHelper.RandomRange(-0.3f, 0.3f), 0f, MathHelper.RandomRange(-0.3f, 0.3f));
        PlayerVelocity = Vector3.Zero;
        Health = 100f;
        IsAlive = true;
        TimeSinceDeath = 0f;
        DamageFlash = 0f;
        BodyRoot.Rotation = Vector3.Zero;
        Camera.Position = Vector3.Zero;
        Camera.Rotation = Vector3.Zero;
        WeaponRoot.Visible = true;
        // Every magazine is refilled and all reserve ammo is cleared.
        foreach (var w in Weapons)
        {
            w.AmmoLoaded = w.Data.MagazineSize;
            w.ReserveAmmo = 0;
        }
        Ammo2 = 999;
        ActiveTool = Tool.Gun;
        FireCooldown = -1f;
        ReloadTimer = 0f;
        BoltCycleTimer = 0f;
        AimAmount = 0f;
        Yaw = MathHelper.RandomRange(0f, 6.28f);
        ViewPitch = 0f;
    }

    public string Scoreboard
    {
        get
        {
            var s = Match;
            if (s == null) return StringTable.aI();
            // A managed session with scores shows its own ranked list. Otherwise the local row and
            // each peer's row are sorted by kills, highest first.
            if (s.Managed && s.Scores.Count > 0)
            {
                return string.Join(StringTable.co(), s.Scores.Select((part, i) => $"{i + 1}. {part.Name}  {part.Rank}"));
            }
            var rows = new List<(string, int, int)> { (s.LocalName + Translator.Translate(StringTable.cP()), Stats.Kills, Stats.Deaths) };
            foreach (var p in Players.Values)
            {
                // For peers, Lives is shown as kills and Level as deaths.
                rows.Add((p.Label, p.Lives, p.Level));
            }
            return string.Join(StringTable.co(), rows.OrderByDescending(t => t.Item2).Select(t => $"{t.Item1}  {t.Item2}/{t.Item3}"));
        }
    }

    /// <summary>
    /// The scoreboard shows only during a match and while Tab is held.
    /// </summary>
    public bool ShowScoreboard => Match != null && Input.HeldKeys.Contains((int)Key.Tab);
}
