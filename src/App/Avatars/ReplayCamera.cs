/*
 * Plays back a recorded keyframe list by interpolating between the two keyframes that bracket the
 * playback clock and posing temporary humanoids from the result: one spectated rig driven by the
 * keyframe fields, and one body per player id found in the recording. Construction hides the
 * game's visible children and makes its own camera current; Release undoes both and frees the
 * rigs. Each Update reads playback keys, advances Elapsed, poses every body, then moves the
 * camera. Bodies cannot revive, so seeking backwards or a recovered spectated rig rebuilds them
 * all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Engine;
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

/// <summary>Replay playback: interpolates the recorded keyframes onto temporary
/// bodies and drives a spectator camera. Seeking backwards rebuilds the bodies.</summary>
public sealed class ReplayCamera
{
    private readonly Game g;
    private readonly List<Keyframe> frames;
    private readonly float startTime;
    public readonly float Duration;
    public float Elapsed;
    public bool Paused;
    public int CameraMode;
    private Humanoid body;
    public readonly Camera3D Camera;
    private float yaw;
    private Vector3? panPoint;
    public float PlaybackSpeed = 1f;
    private float pitch = -0.25f;
    private readonly Dictionary<int, Humanoid> bodyById = new();
    private readonly List<Node3D> hiddenWorldNodes = new();

    /// <summary>
    /// Returns null when the recording holds four or fewer keyframes, so callers must check the
    /// result before using it.
    /// </summary>
    public static ReplayCamera Create(Game g)
    {
        if (g.Hazards.Count <= 4)
        {
            return null;
        }
        return new ReplayCamera(g);
    }

    private ReplayCamera(Game g)
    {
        this.g = g;
        // Bracket binary-searches this list by Time and Duration is last minus first, so the
        // keyframes must be in ascending Time order.
        this.frames = g.Hazards.ToList();
        Keyframe first = this.frames[0];
        this.startTime = first.Time;
        this.Duration = this.frames[this.frames.Count - 1].Time - first.Time;

        // Hide the live match world.
        foreach (Node3D n in g.EnumerateChildren())
        {
            if (n.Visible)
            {
                n.Visible = false;
                // Only nodes that were visible are recorded, so Release does not reveal nodes that
                // were already hidden.
                hiddenWorldNodes.Add(n);
            }
        }

        this.Camera = new Camera3D { Name = "ReplayCamera", Near = 0.03f, Far = 3000f, Fov = 120, KeepAspect = Camera3D.KeepAspectEnum.Width, CullMask = 1048573u };
        g.AddChild(Camera);
        this.yaw = first.Yaw;
        Camera.Position = first.Position + new Vector3(0, 3f, 4f); // never inside the first body
        Camera.MakeCurrent();
        BuildBodies();
    }
    private void BuildBodies()
    {
        // Tear down the previous playback's rigs first.
        foreach (Humanoid olds in bodyById.Values)
        {
            RemoveAnim(olds);
        }
        RemoveAnim(this.body);
        bodyById.Clear();
        Keyframe first = frames[0];
        // The first argument is -3 here and 100000 plus the player id below, so the spectated rig
        // and the player rigs never share that value.
        Humanoid body = new Humanoid(-3, first.Position, 0f, 1f, false);
        if (MaterialTextures.Instance != null)
        {
            AvatarMeshCache cache = AvatarMeshCache.Get(MaterialTextures.Instance);
            body.BodyMesh = (MeshInstance3D)cache.AddFigure(body, 0, 0, 0, true);
            cache.ApplyMeshes(body);
        }
        g.AddChild(body.Root);
        Humanoid.SetLayersRecursive(body.Root, 4u);
        // ModelIndex is clamped into the weapon list, so an out-of-range recorded index picks the
        // first or last weapon.
        body.EquipWeapon(g.Weapons[System.Math.Clamp(first.ModelIndex, 0, g.Weapons.Count - 1)].Data, 4u);
        this.body = body;

        // Collects ids from every keyframe so each player gets exactly one body for the whole
        // replay, even one who appears only late.
        HashSet<int> ids = new HashSet<int>();
        foreach (Keyframe snap in frames)
        {
            foreach (PlayerSnapshot p in snap.Players)
            {
                ids.Add(p.Id);
            }
        }
        foreach (int id in ids)
        {
            Humanoid b = new Humanoid(100000 + id, first.Position, 0f, 1f, true);
            b.Build();
            b.Root.Visible = false; // hidden until reseeded
            g.AddChild(b.Root);
            bodyById[id] = b;
        }
    }
    /// <summary>
    /// Frees the held weapon and the rig root, skipping null bodies and nodes that were already
    /// freed.
    /// </summary>
    private static void RemoveAnim(Humanoid br)
    {
        if (br == null)
        {
            return;
        }
        if (br.HeldWeapon != null && GodotObject.IsInstanceValid(br.HeldWeapon))
        {
            br.HeldWeapon.QueueFree();
        }
        if (GodotObject.IsInstanceValid(br.Root))
        {
            br.Root.QueueFree();
        }
    }
    private float Clock
    {
        get
        {
            return startTime + Elapsed;
        }
    }
    /// <summary>
    /// Binary search that ends with frames[lo].Time &lt;= clock &lt; frames[hi].Time; with times
    /// 0,1,2,3,4 and clock 2.5 it ends at lo 2, hi 3, alpha 0.5. A clock past the last keyframe
    /// gives the final pair with alpha clamped to 1, and equal times give alpha 0.
    /// </summary>
    private (Keyframe lo, Keyframe hi, float alpha) Bracket()
    {
        float t = Clock;
        int lo = 0, hi = frames.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (frames[mid].Time <= t)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        Keyframe a = frames[lo], b = frames[hi];
        return (a, b, b.Time > a.Time ? MathHelper.Clamp((t - a.Time) / (b.Time - a.Time), 0f, 1f) : 0f);
    }

    /// <summary>
    /// Interpolates angles the shorter way round: from 3.0 to -3.0 the raw difference -6.0 wraps to
    /// about 0.28, so the turn passes through pi rather than through zero.
    /// </summary>
    private static float Lerp(float a, float b, float t)
    {
        float d = b - a;
        while (d > MathF.PI)
        {
            d -= MathF.Tau;
        }
        while (d < -MathF.PI)
        {
            d += MathF.Tau;
        }
        return a + d * t;
    }
    /// <summary>
    /// Clamps to 0..Duration; moving backwards rebuilds all bodies because a body that has died
    /// stays dead until it is recreated.
    /// </summary>
    public void Seek(float t)
    {
        float nt = MathHelper.Clamp(t, 0f, Duration);
        if (nt < Elapsed)
        {
            BuildBodies();
        }
        Elapsed = nt;
    }
    public void Update(float dt, InputState inp)
    {
        HashSet<int> held = inp.PressedThisFrame;
        if (held.Contains((int)Key.Key1))
        {
            CameraMode = 0;
        }
        if (held.Contains((int)Key.Key2))
        {
            CameraMode = 1;
        }
        if (held.Contains((int)Key.Key3))
        {
            CameraMode = 2;
        }
        if (held.Contains((int)Key.P))
        {
            Paused = !Paused;
        }
        if (held.Contains((int)Key.Bracketleft))
        {
            // Each press halves or doubles the speed within 0.25 to 4, so starting from 1 the
            // reachable values are 0.25, 0.5, 1, 2 and 4.
            PlaybackSpeed = MathF.Max(0.25f, PlaybackSpeed / 2);
        }
        if (held.Contains((int)Key.Bracketright))
        {
            PlaybackSpeed = MathF.Min(4, PlaybackSpeed * 2);
        }
        if (held.Contains((int)Key.Left))
        {
            Seek(Elapsed - 5f);
        }
        if (held.Contains((int)Key.Right))
        {
            Seek(Elapsed + 5f);
        }
        if (held.Contains((int)Key.R))
        {
            Seek(0f);
            Paused = false;
        }
        if (!Paused)
        {
            Elapsed += dt * PlaybackSpeed;
            // Reaching the end clamps Elapsed to Duration and pauses; R seeks back to 0 and
            // unpauses to play again.
            if (Elapsed >= Duration)
            {
                Elapsed = Duration;
                Paused = true;
            }
        }
        (Keyframe fLo, Keyframe fHi, float a) = Bracket();
        // Zero while paused so death animations hold still; ApplyFallPose below still receives at
        // least 0.0001.
        float frameDelta = Paused ? 0f : dt * PlaybackSpeed;
        Vector3 spawnAt = fLo.Position.Lerp(fHi.Position, a);
        float selfYaw = Lerp(fLo.Yaw, fHi.Yaw, a);
        // Average velocity over the keyframe pair, e.g. 3 units in 0.5 s gives 6, which is above
        // the 5.5 threshold passed to the pose.
        Vector3 selfVel = fHi.Time > fLo.Time ? (fHi.Position - fLo.Position) / (fHi.Time - fLo.Time) : Vector3.Zero;
        if (body.IsAlive)
        {
            body.GroundPosition = spawnAt;
            body.Root.Position = spawnAt;
            // Only the spectated rig gets the pi offset on its yaw; the player rigs below use the
            // recorded yaw directly.
            body.Root.Rotation = new Vector3(0, selfYaw + MathF.PI, 0);
            body.EquipWeapon(g.Weapons[Math.Clamp(fLo.ModelIndex, 0, g.Weapons.Count - 1)].Data, 4u);
            body.ApplyFallPose(MathF.Max(frameDelta, 0.0001f), selfVel, selfYaw + MathF.PI, fLo.Cadence, Clock, selfVel.Length() > 5.5f ? 1f : 0f);
            // If either bracketing keyframe is off the ground the spectated body dies, with the
            // later AimPoint stored as its LastHitDirection.
            if (!fLo.Grounded || !fHi.Grounded)
            {
                body.LastHitDirection = fHi.AimPoint;
                body.Die(Zone.Torso, false, Clock);
            }
        }
        else if (frameDelta > 0f)
        {
            body.UpdateDeath(frameDelta, g);
            if (fLo.Grounded && fHi.Grounded)
            {
                // Once both keyframes are grounded again the whole set of bodies is rebuilt, since
                // a dead body cannot be revived in place.
                BuildBodies();
            }
        }
        HashSet<int> seen = new HashSet<int>();
        Dictionary<int, PlayerSnapshot> hiById = new Dictionary<int, PlayerSnapshot>();
        foreach (PlayerSnapshot p in fHi.Players)
        {
            hiById.TryAdd(p.Id, p);
        }
        foreach (PlayerSnapshot lo in fLo.Players)
        {
            if (bodyById.TryGetValue(lo.Id, out Humanoid b))
            {
                seen.Add(lo.Id);
                b.Root.Visible = true;
                if (b.HeldWeapon != null && GodotObject.IsInstanceValid(b.HeldWeapon))
                {
                    b.HeldWeapon.Visible = true;
                }
                if (b.IsAlive)
                {
                    // A player missing from the later keyframe keeps the earlier pose instead of
                    // interpolating.
                    PlayerSnapshot hi = hiById.TryGetValue(lo.Id, out PlayerSnapshot h) ? h : lo;
                    Vector3 at = lo.Position.Lerp(hi.Position, a);
                    float yaw = Lerp(lo.Yaw, hi.Yaw, a);
                    Vector3 vel = fHi.Time > fLo.Time ? (hi.Position - lo.Position) / (fHi.Time - fLo.Time) : Vector3.Zero;
                    b.GroundPosition = at;
                    b.Heading = yaw;
                    b.Root.Position = at;
                    b.Root.Rotation = new Vector3(0, yaw, 0);
                    b.ApplyFallPose(MathF.Max(frameDelta, 0.0001f), vel, yaw, lo.Crouch, Clock, 0f);
                    // Being dead in either keyframe kills the body; from then on it only runs its
                    // death update until a rebuild.
                    if (!lo.Alive || !hi.Alive)
                    {
                        b.Die(Zone.Torso, false, Clock);
                    }
                }
                else if (frameDelta > 0f)
                {
                    b.UpdateDeath(frameDelta, g);
                }
            }
        }
        // Alive bodies absent from the earlier keyframe are hidden; dead ones stay visible, so
        // corpses remain on screen.
        foreach ((int id, Humanoid b) in bodyById)
        {
            if (!seen.Contains(id) && b.IsAlive)
            {
                b.Root.Visible = false;
                if (b.HeldWeapon != null && GodotObject.IsInstanceValid(b.HeldWeapon))
                {
                    b.HeldWeapon.Visible = false;
                }
            }
        }
        CameraControl(dt, inp, spawnAt);
    }
    /// <summary>
    /// Mouse axes turn the shared yaw and pitch in every mode; pitch stays within -1.45..1.2
    /// radians.
    /// </summary>
    private void CameraControl(float dt, InputState inp, Vector3 bodyCenter)
    {
        yaw -= inp.AxisX * 0.003f;
        pitch = MathHelper.Clamp(pitch - inp.AxisY * 0.003f, -1.45f, 1.2f);
        Vector3 move = Vector3.Zero;
        if (inp.IsHeld(GameAction.Forward))
        {
            move.Z--;
        }
        if (inp.IsHeld(GameAction.Back))
        {
            move.Z++;
        }
        if (inp.IsHeld(GameAction.Left))
        {
            move.X--;
        }
        if (inp.IsHeld(GameAction.Right))
        {
            move.X++;
        }
        if (inp.IsHeld(GameAction.Jump))
        {
            move.Y++;
        }
        if (inp.IsHeld(GameAction.Crouch))
        {
            move.Y--;
        }
        float fast = inp.IsHeld(GameAction.Sprint) ? 3f : 1f;
        Quaternion look = new Quaternion(Vector3.Up, yaw);
        switch (CameraMode)
        {
            case 0:
                Vector3 fwd = look * new Vector3(0, 0, 1);
                Vector3 eye = bodyCenter + new Vector3(0, 1.5f, 0);
                // Chase point along the yaw direction from a spot 1.5 above the body, raised
                // further as pitch drops; at pitch 0 it sits 3.4 out and 0.9 up, approached at a
                // rate of 6 per second.
                Vector3 desired = eye + fwd * (3.4f * MathF.Cos(pitch * 0.5f)) + new Vector3(0, 0.9f - pitch * 1.5f, 0);
                Camera.Position = Camera.Position.Lerp(desired, MathF.Min(1f, dt * 6f));
                if ((eye - Camera.Position).LengthSquared() > 0.000001f)
                {
                    Camera.LookAt(eye, Vector3.Up);
                }
                break;
            case 1:
                Vector3 planarMove = look * new Vector3(move.X, 0, move.Z) * 18f * fast * dt;
                // The pan point keeps its offset across frames and mode changes, moving 18 units
                // per second, or 54 with Sprint.
                panPoint = panPoint.GetValueOrDefault(bodyCenter) + planarMove; // starts at the body, then accumulates
                Vector3 panned = panPoint.Value + new Vector3(0, 38, 9); // overhead: 38 up, 9 back
                Camera.Position = Camera.Position.Lerp(panned, MathF.Min(1f, dt * 4f));
                if ((panPoint.Value - Camera.Position).LengthSquared() > 0.000001f)
                {
                    // Up is -Z because the camera looks almost straight down, where world up would
                    // be nearly parallel to the view.
                    Camera.LookAt(panPoint.Value, new Vector3(0, 0, -1));
                }
                break;
            default:
                // Free fly: yaw then pitch, moving 7 units per second along the view horizontally
                // and 5 vertically, each tripled with Sprint.
                Quaternion q = look * new Quaternion(new Vector3(1, 0, 0), pitch);
                Camera.Quaternion = q;
                Camera.Position += q * new Vector3(move.X, 0, move.Z) * 7f * fast * dt + new Vector3(0, move.Y * 5f * fast * dt, 0);
                break;
        }
    }
    /// <summary>
    /// Frees every rig and the camera and shows the hidden world nodes that still exist; body is
    /// null afterwards, so Update must not run again.
    /// </summary>
    public void Release()
    {
        foreach (Humanoid b in bodyById.Values)
        {
            RemoveAnim(b);
        }
        bodyById.Clear();
        RemoveAnim(body);
        this.body = null;
        if (GodotObject.IsInstanceValid(Camera))
        {
            Camera.QueueFree();
        }
        // Restore the world.
        foreach (Node3D n in hiddenWorldNodes)
        {
            if (GodotObject.IsInstanceValid(n))
            {
                n.Visible = true;
            }
        }
        hiddenWorldNodes.Clear();
    }
    /// <summary>
    /// Formats seconds as mm:ss, truncating fractions: 125.7 becomes 02:05.
    /// </summary>
    private static string Clock2(float t)
    {
        return $"{((int)t / 60):00}:{((int)t % 60):00}";
    }
    public string Status
    {
        get
        {
            // The label array is indexed by CameraMode, which Update only ever sets to 0, 1 or 2.
            string cam = Translator.Translate(new[] { "OVER-SHOULDER", "FREE CAM", "INDEPENDANT" }[CameraMode]);
            // Whole speeds print without decimals (2 becomes "2") and fractional ones with one
            // place (0.5 becomes "0.5").
            string sp = this.PlaybackSpeed != MathF.Floor(this.PlaybackSpeed) ? this.PlaybackSpeed.ToString("0.#", CultureInfo.InvariantCulture) : ((int)this.PlaybackSpeed).ToString();
            return Translator.Translate($"SPECTATING  {Clock2(Elapsed)} / {Clock2(Duration)}  x{sp}  {(Paused ? Translator.Translate("[PAUSED]") : Translator.Translate("[PLAYING]"))}  {cam}");
        }
    }
}
