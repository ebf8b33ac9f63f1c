/*
 * Simulates a knocked-down humanoid as sixteen Verlet points, one per Bone, whose velocity is
 * implied by the gap between Positions and prev. The constructor samples the points from the
 * Humanoid's nodes and takes link rest lengths from that pose. Simulate adds gravity, then
 * repeatedly relaxes links, minimum-distance bends and world collisions through Solve until the
 * body stops moving and Active turns false. ApplyImpulse, ApplyPushBack and ResetSettle wake it
 * again, ConstrainToColliders snaps points out of boxes, and ApplyToSkeleton turns the points into
 * parent-relative node rotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Godot;
using ShootAndDestroy;

namespace Engine;

public sealed class Ragdoll
{
    /// <summary>
    /// The integer value of each entry indexes Positions, prev and radius.
    /// </summary>
    public enum Bone { Pelvis, Chest, Neck, Head, ShL, ElL, HaL, ShR, ElR, HaR, HiL, KnL, FtL, HiR, KnR, FtR }

    private struct BoneConstraint
    {
        public int from, to;
        /// <summary>
        /// rest is the link length taken from the starting pose; stiff scales how much of the
        /// length error each pass removes, and 1 removes all of it.
        /// </summary>
        public float rest, stiff;
    }

    private struct PoseSnapshot { public Vector3[] Points; }

    public readonly Vector3[] Positions;
    /// <summary>
    /// Positions from the previous step; velocity is Positions minus prev, so shifting prev alone
    /// changes speed without moving a point.
    /// </summary>
    private readonly Vector3[] prev;
    private readonly float[] radius;

    private readonly List<BoneConstraint> cons = new();
    /// <summary>
    /// Each entry is (a, b, minimum distance): the two points are pushed apart only when they get
    /// closer than the distance, so a limb or the spine cannot fold flat.
    /// </summary>
    private readonly List<(int, int, float)> bends = new();

    /// <summary>
    /// Seconds the body has spent continuously below the settle threshold.
    /// </summary>
    private float still;
    /// <summary>
    /// Seconds since the last wake, which picks the settle threshold.
    /// </summary>
    private float time;
    public bool Active = true;

    private readonly Humanoid who;

    private static Vector3 V(float a, float b, float c) => new(a, b, c);

    public Ragdoll(Humanoid p)
    {
        who = p;
        // Points come from the node global transforms, with offsets reaching the chest top, head
        // top, hands and feet. The ShL to HaL slots are filled from the right-arm nodes and
        // ApplyToSkeleton writes those slots back to the same nodes, so both lists must change
        // together.
        Vector3[] home =
        {
            ToGlobal(p.Pelvis),
            ToGlobal(p.Torso, V(0f, 0.3f, 0f)),
            ToGlobal(p.Neck),
            ToGlobal(p.Head, V(0f, 0.12f, 0f)),
            ToGlobal(p.UpperArmRight),
            ToGlobal(p.ForearmRight),
            ToGlobal(p.ForearmRight, V(0f, -0.29f, 0f)),
            ToGlobal(p.UpperArmLeft),
            ToGlobal(p.ForearmLeft),
            ToGlobal(p.ForearmLeft, V(0f, -0.29f, 0f)),
            ToGlobal(p.ThighRight),
            ToGlobal(p.ShinRight),
            ToGlobal(p.ShinRight, V(0f, -0.44f, 0f)),
            ToGlobal(p.ThighLeft),
            ToGlobal(p.ShinLeft),
            ToGlobal(p.ShinLeft, V(0f, -0.44f, 0f)),
        };
        Positions = (Vector3[])home.Clone();
        // prev equals Positions, so the body starts with zero velocity.
        prev = (Vector3[])home.Clone();
        radius = new[] { 0.12f, 0.13f, 0.06f, 0.10f, 0.07f, 0.05f, 0.045f,
                         0.07f, 0.05f, 0.045f, 0.09f, 0.07f, 0.06f, 0.09f, 0.07f, 0.06f };

        // Link measures rest length from Positions, so these calls must come after it is filled;
        // the crossed shoulder-to-hip links brace the torso against shearing.
        Link(Bone.Pelvis, Bone.Chest, 1f);
        Link(Bone.Chest, Bone.Neck, 1f);
        Link(Bone.Neck, Bone.Head, 0.9f);
        Link(Bone.Head, Bone.Chest, 0.35f);
        Link(Bone.Pelvis, Bone.HiL, 1f);
        Link(Bone.Pelvis, Bone.HiR, 1f);
        Link(Bone.HiL, Bone.HiR, 1f);
        Link(Bone.Chest, Bone.ShL, 1f);
        Link(Bone.Chest, Bone.ShR, 1f);
        Link(Bone.ShL, Bone.ShR, 1f);
        Link(Bone.Neck, Bone.ShL, 1f);
        Link(Bone.Neck, Bone.ShR, 1f);
        Link(Bone.ShL, Bone.HiL, 0.8f);
        Link(Bone.ShR, Bone.HiR, 0.8f);
        Link(Bone.ShL, Bone.HiR, 0.6f);
        Link(Bone.ShR, Bone.HiL, 0.6f);
        Link(Bone.Chest, Bone.HiL, 0.7f);
        Link(Bone.Chest, Bone.HiR, 0.7f);
        Link(Bone.ShL, Bone.ElL, 1f);
        Link(Bone.ElL, Bone.HaL, 1f);
        Link(Bone.ShR, Bone.ElR, 1f);
        Link(Bone.ElR, Bone.HaR, 1f);
        Link(Bone.HiL, Bone.KnL, 1f);
        Link(Bone.KnL, Bone.FtL, 1f);
        Link(Bone.HiR, Bone.KnR, 1f);
        Link(Bone.KnR, Bone.FtR, 1f);

        // Minimum spans from shoulder to hand (0.2) and hip to foot (0.4) on each side, plus head
        // to pelvis (0.5).
        bends.Add((4, 6, 0.2f));
        bends.Add((7, 9, 0.2f));
        bends.Add((10, 12, 0.4f));
        bends.Add((13, 15, 0.4f));
        bends.Add(((int)Bone.Head, (int)Bone.Pelvis, 0.5f));
    }

    /// <summary>
    /// Treats b.Position as the box's lower corner and b.Normal as its upper corner; the strict
    /// comparisons count a point lying on a face as outside.
    /// </summary>
    private static bool Inside(Vector3 v, SurfacePoint b) =>
        v.X > b.Position.X && v.X < b.Normal.X && v.Y > b.Position.Y && v.Y < b.Normal.Y && v.Z > b.Position.Z && v.Z < b.Normal.Z;

    /// <summary>
    /// Moves each point out of any non-ignored box that contains it, up to ten times per point in
    /// case the new spot lies in another box. Afterwards prev is set to the result, so the snap
    /// adds no velocity.
    /// </summary>
    public void ConstrainToColliders(World w)
    {
        for (int i = 0; i < Positions.Length; i++)
        {
            Vector3 p = Positions[i];
            for (int pass = 0; pass < 10; pass++)
            {
                int hit = -1;
                foreach (int s in w.GetBoxIndicesNear(p, 0.01f))
                {
                    if (!w.Ignored.Contains(s) && Inside(p, w.Boxes[s]))
                    {
                        hit = s;
                        break;
                    }
                }
                if (hit < 0) break;
                SurfacePoint b = w.Boxes[hit];
                // A box whose top is less than 1.2 above the point is stepped onto: a top at 1.0
                // and a point at 0.5 give a point at 1.0 plus its radius. Taller boxes push it out
                // through the nearest side.
                if (b.Normal.Y - p.Y < 1.2f)
                {
                    p.Y = b.Normal.Y + radius[i];
                    continue;
                }
                float dl = p.X - b.Position.X, dr = b.Normal.X - p.X, df = p.Z - b.Position.Z, db = b.Normal.Z - p.Z;
                float m = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(df, db));
                // On equal distances the left side wins, then right, front, back.
                if (m == dl) p.X = b.Position.X - radius[i];
                else if (m == dr) p.X = b.Normal.X + radius[i];
                else if (m == df) p.Z = b.Position.Z - radius[i];
                else p.Z = b.Normal.Z + radius[i];
            }
            Positions[i] = p;
            prev[i] = p;
        }
    }

    /// <summary>
    /// Pushes points horizontally out of a vertical cylinder and returns the total push. Only
    /// Positions change, so the next Simulate turns the push into velocity.
    /// </summary>
    public float ApplyPushBack(Vector3 center, float radiusM, float height, Vector3 velocity)
    {
        float moved = 0;
        for (int i = 0; i < Positions.Length; i++)
        {
            Vector3 q = Positions[i];
            // Only points from 0.3 below center up to center plus height are touched.
            if (!(q.Y < center.Y + height && q.Y > center.Y - 0.3f)) continue;
            Vector3 d = V(q.X - center.X, 0, q.Z - center.Z);
            float dist = d.Length();
            float want = radiusM + radius[i];
            if (dist >= want) continue;
            // A point on the axis has no direction, so it is pushed along +X.
            d = dist < 1e-4f ? V(1, 0, 0) : d / dist;
            // Example: radiusM 0.4, point radius 0.1 and distance 0.3 give an overlap of 0.2, a
            // push of 0.11 outward and a lift of 0.0132, plus a small share of the pusher's
            // horizontal velocity.
            float push = (want - dist) * 0.55f;
            Positions[i] += d * push + V(velocity.X, 0, velocity.Z) * 0.004f + V(0f, push * 0.12f, 0f);
            moved += push;
        }
        // Tiny nudges do not wake a sleeping body.
        if (moved > 0.002f) ResetSettle();
        return moved;
    }

    /// <summary>
    /// Adds velocity by moving prev against the impulse, fading linearly to zero at radiusM.
    /// Example: an impulse of (6,0,0) at distance 0 moves prev back 0.1 in X, so the next step
    /// moves the point about 0.1 forward; Simulate caps any step at 0.2.
    /// </summary>
    public void ApplyImpulse(Vector3 center, Vector3 impulse, float radiusM)
    {
        for (int i = 0; i < Positions.Length; i++)
        {
            float d = (Positions[i] - center).Length();
            if (d >= radiusM) continue;
            float fall = 1f - d / radiusM;
            prev[i] -= impulse * fall * (1f / 60f);
        }
        ResetSettle();
    }

    public void ResetSettle()
    {
        Active = true;
        still = 0;
        time = 0;
    }

    /// <summary>
    /// Drops every link and bend that touches a listed point; the points themselves keep falling
    /// and colliding freely.
    /// </summary>
    public void RemoveConstraintsFor(IEnumerable<int> ids)
    {
        var set = new HashSet<int>(ids);
        cons.RemoveAll(c => set.Contains(c.from) || set.Contains(c.to));
        bends.RemoveAll(m => set.Contains(m.Item1) || set.Contains(m.Item2));
    }

    /// <summary>
    /// Returns the closest point and its straight-line distance to p; on a tie the earlier point is
    /// kept.
    /// </summary>
    public (Vector3 point, float along) FindNearest(Vector3 p)
    {
        Vector3 best = Positions[0];
        float b = float.MaxValue;
        foreach (Vector3 q in Positions)
        {
            float d = (q - p).Length();
            if (d < b) { b = d; best = q; }
        }
        return (best, b);
    }

    /// <summary>
    /// Does nothing while asleep. Gravity uses dt capped at 1/30 s, so a long frame cannot drop
    /// points far, while settle timing counts the real dt.
    /// </summary>
    public void Simulate(float dt, World w)
    {
        if (!Active) return;
        float step = Mathf.Min(dt, 1f / 30f);
        const float grav = -9.8f;
        const float damp = 0.985f;
        float maxMove = 0f;
        for (int i = 0; i < Positions.Length; i++)
        {
            // Damped velocity, capped at 0.2 per step.
            Vector3 v = (Positions[i] - prev[i]) * damp;
            float s = v.Length();
            if (s > 0.2f) v *= 0.2f / s;
            prev[i] = Positions[i];
            Positions[i] += v + V(0, grav, 0) * step * step;
        }
        // Each pass applies links, then bends, then collisions; each stage partly undoes the last,
        // so six repeats bring them close to agreement.
        for (int pass = 0; pass < 6; pass++)
        {
            foreach (var c in cons)
            {
                Vector3 d = Positions[c.to] - Positions[c.from];
                float len = Mathf.Max(d.Length(), 1e-5f);
                // Each end moves by half the error times stiff. Example: rest 0.3, length 0.4 and
                // stiff 1 move each end 0.05, so the gap becomes 0.3.
                Vector3 k = d * ((len - c.rest) / len) * 0.5f * c.stiff;
                Positions[c.from] += k;
                Positions[c.to] -= k;
            }
            foreach (var m in bends)
            {
                var (a, b, maxLen) = m;
                Vector3 d = Positions[b] - Positions[a];
                float dist = Mathf.Max(d.Length(), 1e-5f);
                if (dist >= maxLen) continue;
                // dist minus maxLen is negative here, so the points move apart until they are
                // maxLen apart.
                Vector3 k = d * ((dist - maxLen) / dist) * 0.5f;
                Positions[a] += k;
                Positions[b] -= k;
            }
            for (int i = 0; i < Positions.Length; i++) Solve(i, w);
        }
        for (int i = 0; i < Positions.Length; i++) maxMove = Mathf.Max(maxMove, (Positions[i] - prev[i]).Length());
        time += dt;
        // The threshold is 0.0015 for four seconds after a wake and 0.006 after that, so a body
        // that keeps jittering still goes to sleep once it stays below it for more than 0.6 s.
        still = maxMove < (time > 4f ? 0.006f : 0.0015f) ? still + dt : 0f;
        if (still > 0.6f) Active = false;
    }

    /// <summary>
    /// Resolves one point against the floor plane at Y = 0 and the nearby boxes, then rewrites prev
    /// so the kept velocity fits the correction.
    /// </summary>
    private void Solve(int i, World w)
    {
        float r = radius[i];
        Vector3 start = Positions[i];
        Vector3 q = Positions[i];
        bool grounded = false, capped = false;
        if (q.Y < r)
        {
            q.Y = r;
            grounded = true;
        }
        foreach (int s in w.GetBoxIndicesNear(q, r).ToArray())
        {
            if (w.Ignored.Contains(s)) continue;
            SurfacePoint b = w.Boxes[s];
            // Nearest point of the box, found by clamping between its lower and upper corners.
            Vector3 near = q.Clamp(b.Position, b.Normal);
            Vector3 d = q - near;
            float len = d.Length();
            if (len >= r) continue;
            // Centre outside the box but within the radius: the point is pushed out along the
            // separating direction, and a mostly upward direction counts as ground.
            if (len > 1e-5f)
            {
                d /= len;
                q = near + d * r;
                if (d.Y > 0.6f) grounded = true;
                continue;
            }
            // Centre inside the box. If the previous position was outside, the point goes back to
            // it with no velocity; if it was also inside, a top under 0.35 above lifts it onto the
            // box, and otherwise it leaves through the nearest side.
            var pv0 = prev[i];
            bool cameFromAbove = Inside(pv0, b);
            float rise = b.Normal.Y - q.Y;
            if (!cameFromAbove) { q = pv0; capped = true; continue; }
            if (rise < 0.35f) { q.Y = b.Normal.Y + r; grounded = true; continue; }
            float dl = q.X - b.Position.X, dr = b.Normal.X - q.X, df = q.Z - b.Position.Z, db = b.Normal.Z - q.Z;
            float m = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(df, db));
            if (m == dl) q.X = b.Position.X - r;
            else if (m == dr) q.X = b.Normal.X + r;
            else if (m == df) q.Z = b.Position.Z - r;
            else q.Z = b.Normal.Z + r;
        }
        // The part of the velocity heading back against the correction is removed, so the point
        // does not sink in again next step; grounded points keep 80% of their horizontal speed.
        Vector3 push = q - start;
        Vector3 move = start - prev[i];
        if (capped) move = V(0, 0, 0);
        else if (push.Length() > 1e-6f)
        {
            Vector3 n = push.Normalized();
            float into = move.Dot(n);
            if (into < 0f) move -= n * into;
        }
        if (grounded) { move.X *= 0.8f; move.Z *= 0.8f; }
        Positions[i] = q;
        prev[i] = q - move;
    }

    /// <summary>
    /// Builds a rotation whose Y axis follows up and whose X axis is forward made perpendicular to
    /// up; Z is their cross product. A zero up falls back to world up, and a forward parallel to up
    /// falls back to up crossed with Z, then to X.
    /// </summary>
    private static Quaternion Facing(Vector3 up, Vector3 forward)
    {
        Vector3 y = up.Length() > 1e-5f ? up.Normalized() : V(0, 1, 0);
        Vector3 f = forward - y * forward.Dot(y);
        if (f.Length() < 1e-4f)
        {
            f = y.Cross(V(0, 0, 1));
            if (f.Length() < 1e-4f) f = V(1, 0, 0);
        }
        f = f.Normalized();
        Basis bas = new(f, y, f.Cross(y));
        bas = bas.Orthonormalized();
        return bas.GetRotationQuaternion();
    }

    /// <summary>
    /// Converts the points into the Root node's local space, then gives each node its desired
    /// rotation relative to its parent: the parent's rotation inverted, times the desired one. The
    /// pelvis gets its up from pelvis to chest and its X from the hip pair, the torso and neck
    /// follow in turn, and the head is reset.
    /// </summary>
    public void ApplyToSkeleton()
    {
        PoseSnapshot m; m.Points = new Vector3[Positions.Length];
        var body = who;
        var un = body.Root.GlobalTransform.AffineInverse();
        for (int i = 0; i < Positions.Length; i++) m.Points[i] = un * Positions[i];
        Vector3 P(Bone q) => m.Points[(int)q];

        Quaternion uprightBody = Facing(P(Bone.Chest) - P(Bone.Pelvis), P(Bone.HiL) - P(Bone.HiR));
        body.Pelvis.Position = P(Bone.Pelvis);
        body.Pelvis.Quaternion = uprightBody;

        // The torso's up runs from a point 0.08 along the pelvis up axis to the neck.
        Vector3 shoulderTop = P(Bone.Pelvis) + uprightBody * V(0, 0.08f, 0);
        Quaternion uprightHead = Facing(P(Bone.Neck) - shoulderTop, P(Bone.ShL) - P(Bone.ShR));
        body.Torso.Quaternion = uprightBody.Inverse() * uprightHead;

        Quaternion gazeHead = Facing(P(Bone.Head) - P(Bone.Neck), uprightHead * V(1, 0, 0));
        body.Neck.Quaternion = uprightHead.Inverse() * gazeHead;

        body.Head.Quaternion = Quaternion.Identity;
        Limb(body.UpperArmRight, body.ForearmRight, Bone.ShL, Bone.ElL, Bone.HaL, uprightHead, ref m);
        Limb(body.UpperArmLeft, body.ForearmLeft, Bone.ShR, Bone.ElR, Bone.HaR, uprightHead, ref m);
        Limb(body.ThighRight, body.ShinRight, Bone.HiL, Bone.KnL, Bone.FtL, uprightBody, ref m);
        Limb(body.ThighLeft, body.ShinLeft, Bone.HiR, Bone.KnR, Bone.FtR, uprightBody, ref m);
    }

    /// <summary>
    /// Maps a node-local offset into world space; with no offset it gives the node's origin.
    /// </summary>
    internal static Vector3 ToGlobal(Node3D n, Vector3 local = default) => n.GlobalTransform * local;

    private void Link(Bone a, Bone b, float stiff = 1f)
    {
        cons.Add(new BoneConstraint { from = (int)a, to = (int)b, rest = (Positions[(int)a] - Positions[(int)b]).Length(), stiff = stiff });
    }

    private static Vector3 P(Bone q, ref PoseSnapshot m) => m.Points[(int)q];

    /// <summary>
    /// Poses a two-part limb: the upper node's Y points from the middle joint to the top joint with
    /// its X taken from frame, and the lower node's Y points from the end to the middle with its X
    /// taken from the upper rotation.
    /// </summary>
    private static void Limb(Node3D about, Node3D joint, Bone top, Bone mid, Bone end, Quaternion frame, ref PoseSnapshot m)
    {
        Quaternion level = Facing(P(top, ref m) - P(mid, ref m), frame * V(1, 0, 0));
        about.Quaternion = frame.Inverse() * level;
        Quaternion flex = Facing(P(mid, ref m) - P(end, ref m), level * V(1, 0, 0));
        joint.Quaternion = level.Inverse() * flex;
    }
}
