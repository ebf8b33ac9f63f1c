/*
 * Builds the character as signed distance functions: each Distance method folds primitives from
 * SdfShapes into one value with smooth unions, and smooth intersections with negated shapes carve
 * hollows, so a negative result means inside. BodySdf covers the body, limbs and head, and its
 * limb capsules share the static joint positions at the end of the class. RegionOf, IsHairRegion
 * and ColorAt then classify or colour points on the built surface. SegmentChain computes its
 * segment and sphere lists once in the constructor from the bend values; Distance and ShadeAt only
 * read those lists afterwards.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace App.Avatars
{
    public static class BodySdf
    {
        /// <summary>
        /// Thin rounded slab centred at height 1.0; RegionOf reuses it, so points within 0.006 of
        /// it get their own region.
        /// </summary>
        public static float TorsoDistance(Vector3 p)
        {
            return SdfShapes.RoundedBoxDistance(p, new Vector3(0, 1.0f, 0), new Vector3(0.172f, 0.024f, 0.122f), 0.022f);
        }

        public static float LimbsDistance(Vector3 p)
        {
            // Starts from three stacked ellipsoids at heights 1.3, 1.12 and 0.96 and a capsule up
            // to 1.645, each blended in with a blend width between 0.05 and 0.06.
            float d = SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.3f, 0.005f), new Vector3(0.172f, 0.2f, 0.112f));
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.12f, 0.012f), new Vector3(0.148f, 0.15f, 0.104f)), 0.06f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(0, 0.96f, -0.008f), new Vector3(0.168f, 0.12f, 0.112f)), 0.06f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(0, 1.4f, -0.005f), new Vector3(0, 1.645f, -0.012f), 0.062f, 0.052f), 0.05f);
            for (int side = 0; side < 2; ++side)
            {
                // s mirrors X so each pass builds one side: -1 on the first pass, which also picks
                // the left joints, and +1 on the second, which picks the right.
                float s = side == 0 ? -1.0f : 1.0f;
                Vector3 shoulder = s > 0 ? RightShoulder : LeftShoulder;
                Vector3 elbow = s > 0 ? RightElbow : LeftElbow;
                Vector3 wrist = s > 0 ? RightWrist : LeftWrist;
                Vector3 hip = s > 0 ? RightHip : LeftHip;
                Vector3 knee = s > 0 ? RightKnee : LeftKnee;
                Vector3 ankle = s > 0 ? RightAnkle : LeftAnkle;
                d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(s * 0.075f, 0.9f, -0.05f), new Vector3(0.085f, 0.1f, 0.075f)), 0.045f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(s * 0.195f, 1.435f, 0), new Vector3(0.066f, 0.07f, 0.066f)), 0.05f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(s * 0.05f, 1.5f, -0.012f), new Vector3(s * 0.18f, 1.46f, 0), 0.045f, 0.042f), 0.05f);
                // Arm and leg capsules run between the shared joint fields, so moving a joint
                // reshapes both capsules that meet there; radii taper toward the far joint.
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, shoulder, elbow, 0.052f, 0.041f), 0.035f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, elbow, wrist, 0.043f, 0.031f), 0.02f);
                // Bulge placed a quarter of the way from elbow to wrist, nudged 0.008 forward in
                // Z.
                d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, elbow + (wrist - elbow) * 0.25f + new Vector3(0, 0, 0.008f), new Vector3(0.040f, 0.07f, 0.040f)), 0.02f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, hip + new Vector3(0, 0.02f, 0), knee, 0.088f, 0.058f), 0.05f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, knee, ankle, 0.058f, 0.04f), 0.025f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(s * 0.10f, 0.33f, -0.02f), new Vector3(0.050f, 0.1f, 0.05f)), 0.03f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.RoundedBoxDistance(p, new Vector3(s * 0.172f, 0.66f, 0), new Vector3(0.020f, 0.06f, 0.050f), 0.012f), 0.012f);
                // Rounded box near y = 0.055 and the short upright capsule above it extend each
                // leg below the ankle joint at y = 0.09.
                d = SdfShapes.SmoothUnion(d, SdfShapes.RoundedBoxDistance(p, new Vector3(s * 0.10f, 0.055f, 0.045f), new Vector3(0.048f, 0.055f, 0.125f), 0.035f), 0.03f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(s * 0.10f, 0.06f, 0), new Vector3(s * 0.10f, 0.2f, 0), 0.054f, 0.05f), 0.02f);
            }
            // Torso slab is merged last with a small blend width of 0.008, so its edges stay sharp
            // against the rounder trunk.
            d = SdfShapes.SmoothUnion(d, TorsoDistance(p), 0.008f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(0, 1.46f, -0.01f), new Vector3(0, 1.50f, -0.01f), 0.075f, 0.068f), 0.02f);
            return d;
        }

        /// <summary>
        /// Checks run in order and the first match wins: below y 0.026 gives 5, below 0.215 gives
        /// 2, within 0.006 of the torso slab gives 1, above 1.505 within 0.085 of the centre line
        /// gives 3, then 4 below 0.97 and 0 otherwise. For example, (0.3, 0.1, 0) gives 2 whatever
        /// its X, and (0, 1.0, 0) inside the slab gives 1 rather than 0.
        /// </summary>
        public static int RegionOf(Vector3 p)
        {
            if (p.Y < 0.026f) return 5;
            if (p.Y < 0.215f) return 2;
            if (TorsoDistance(p) < 0.006f) return 1;
            if (p.Y > 1.505f && MathF.Abs(p.X) < 0.085f) return 3;
            return p.Y < 0.97f ? 4 : 0;
        }

        /// <summary>
        /// Stacks three ellipsoids down the front of the head, then adds mirrored side details, a
        /// cross bar, carved hollows and small front features.
        /// </summary>
        public static float HeadDistance(Vector3 p)
        {
            float d = SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.738f, -0.012f), new Vector3(0.078f, 0.100f, 0.097f));
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.678f, 0.034f), new Vector3(0.066f, 0.075f, 0.072f)), 0.030f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.625f, 0.056f), new Vector3(0.044f, 0.030f, 0.034f)), 0.025f);
            for (int side = 0; side < 2; ++side)
            {
                float s = side == 0 ? -1.0f : 1.0f;
                d = SdfShapes.SmoothUnion(d, SdfShapes.SphereDistance(p, new Vector3(s * 0.046f, 1.700f, 0.064f), 0.027f), 0.020f);
                d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(s * 0.050f, 1.645f, 0.030f), new Vector3(0.020f, 0.030f, 0.040f)), 0.020f);
                // wingCut is an ellipsoid with a smaller ellipsoid hollowed out of it, through
                // intersection with the negated distance, giving a rim shape that is then added to
                // the head.
                float wingCut = SdfShapes.EllipsoidDistance(p, new Vector3(s * 0.078f, 1.712f, -0.004f), new Vector3(0.012f, 0.031f, 0.021f));
                wingCut = SdfShapes.SmoothIntersection(wingCut, -SdfShapes.EllipsoidDistance(p, new Vector3(s * 0.086f, 1.712f, 0), new Vector3(0.006f, 0.020f, 0.012f)), 0.004f);
                d = SdfShapes.SmoothUnion(d, wingCut, 0.008f);
            }
            d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(-0.046f, 1.747f, 0.081f), new Vector3(0.046f, 1.747f, 0.081f), 0.012f, 0.012f), 0.016f);
            // Two spheres at x ±0.032 and height 1.722 are subtracted, leaving mirrored hollows.
            // ColorAt darkens around nearly the same centres, so paint lines up with these hollows
            // only while both positions move together.
            for (int side = 0; side < 2; ++side)
            {
                float s = side == 0 ? -1.0f : 1.0f;
                d = SdfShapes.SmoothIntersection(d, -SdfShapes.SphereDistance(p, new Vector3(s * 0.032f, 1.722f, 0.094f), 0.0165f), 0.008f);
            }
            d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(0, 1.738f, 0.088f), new Vector3(0, 1.692f, 0.113f), 0.008f, 0.011f), 0.010f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.SphereDistance(p, new Vector3(0, 1.689f, 0.111f), 0.0135f), 0.008f);
            for (int side = 0; side < 2; ++side)
            {
                float s = side == 0 ? -1.0f : 1.0f;
                d = SdfShapes.SmoothUnion(d, SdfShapes.SphereDistance(p, new Vector3(s * 0.0135f, 1.684f, 0.101f), 0.0105f), 0.006f);
            }
            // A tiny sphere is subtracted, two thin ellipsoids are added, and a thin capsule
            // groove at y 1.651 between x ±0.023 is carved. ColorAt colours an ellipsoid around
            // (0, 1.651, 0.096), so moving these shapes needs that test moved too.
            d = SdfShapes.SmoothIntersection(d, -SdfShapes.SphereDistance(p, new Vector3(0, 1.672f, 0.106f), 0.0045f), 0.003f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.657f, 0.0955f), new Vector3(0.024f, 0.0075f, 0.0120f)), 0.007f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.645f, 0.0930f), new Vector3(0.022f, 0.0085f, 0.0120f)), 0.007f);
            d = SdfShapes.SmoothIntersection(d, -SdfShapes.CapsuleDistance(p, new Vector3(-0.023f, 1.651f, 0.104f), new Vector3(0.023f, 1.651f, 0.104f), 0.0022f, 0.0022f), 0.002f);
            // Capsule from 1.53 to 1.66 overlaps the body's capsule that reaches 1.645, so head
            // and body surfaces meet without a gap.
            d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(0, 1.53f, -0.005f), new Vector3(0, 1.66f, -0.015f), 0.056f, 0.050f), 0.030f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.SphereDistance(p, new Vector3(0, 1.60f, 0.043f), 0.011f), 0.012f);
            return d;
        }

        /// <summary>
        /// A side band (|X| &gt; 0.07, Y between 1.67 and 1.745, Z above -0.03) is never hair.
        /// After that, the threshold height drops from front to back: 1.783 for Z above 0.045,
        /// 1.755 (or 1.735 beyond |X| 0.06) down to Z -0.035, and 1.66 further back. For example,
        /// (0, 1.77, 0.05) is not hair but (0, 1.77, 0) is.
        /// </summary>
        public static bool IsHairRegion(Vector3 p)
        {
            if (MathF.Abs(p.X) > 0.070f && p.Y < 1.745f && p.Y > 1.670f && p.Z > -0.030f) return false;
            if (p.Z > 0.045f) return p.Y > 1.783f;
            if (p.Z > -0.035f)
            {
                return p.Y > 1.755f || (MathF.Abs(p.X) > 0.060f && p.Y > 1.735f);
            }
            return p.Y > 1.660f;
        }

        /// <summary>
        /// Returns an RGB multiplier for a surface point; normal is not read. Hair, then the
        /// ellipsoid around (0, 1.651, 0.096) in front of Z 0.088, then a thin band at height 1.753
        /// around |X| 0.036 each return a fixed colour straight away.
        /// </summary>
        public static Vector3 ColorAt(Vector3 p, Vector3 normal)
        {
            if (IsHairRegion(p)) return new Vector3(0.16f, 0.12f, 0.09f);
            if (SdfShapes.EllipsoidDistance(p, new Vector3(0, 1.651f, 0.096f), new Vector3(0.028f, 0.017f, 0.016f)) < 0.002f && p.Z > 0.088f) return new Vector3(0.95f, 0.68f, 0.66f);
            if (p.Z > 0.068f && MathF.Abs(p.Y - 1.753f) < 0.0065f && MathF.Abs(MathF.Abs(p.X) - 0.036f) < 0.022f)
                return new Vector3(0.28f, 0.22f, 0.18f);
            var color = Vector3.One;
            // Within 0.030 of each centre the colour is scaled by 0.82 plus 0.18 times the step,
            // so a full step leaves it unchanged and a zero step gives 0.82. The centres are 0.064
            // apart, more than twice 0.030, so a point is darkened by at most one side.
            for (int side = 0; side < 2; ++side)
            {
                float s = side == 0 ? -1.0f : 1.0f;
                float eye = (p - new Vector3(s * 0.032f, 1.722f, 0.090f)).Length();
                if (eye < 0.030f) color *= 0.82f + 0.18f * MathHelper.SmoothStep(0.012f, 0.030f, eye);
            }
            // Points between heights 1.600 and 1.672 in front of Z 0.020 have their channels
            // scaled by 0.86, 0.84 and 0.84.
            return p.Y < 1.672f && p.Y > 1.600f && p.Z > 0.020f ? color * new Vector3(0.86f, 0.84f, 0.84f) : color;
        }

        /// <summary>
        /// Arms hang 0.10 radians out from straight down. Static fields initialise in textual
        /// order, so elbows and wrists must stay below the shoulders and directions they are built
        /// from, or they would read zero vectors. RightDirection ≈ (0.0998, -0.995, 0), giving
        /// RightElbow ≈ (0.244, 1.181, 0) and RightWrist ≈ (0.270, 0.923, 0).
        /// </summary>
        public static readonly Vector3 RightDirection = new Vector3(Mathf.Sin(0.10f), -Mathf.Cos(0.10f), 0);
        public static readonly Vector3 LeftDirection = new Vector3(-Mathf.Sin(0.10f), -Mathf.Cos(0.10f), 0);
        public static readonly Vector3 RightShoulder = new Vector3(0.215f, 1.470f, 0), LeftShoulder = new Vector3(-0.215f, 1.470f, 0);
        public static readonly Vector3 RightElbow = RightShoulder + RightDirection * 0.29f, LeftElbow = LeftShoulder + LeftDirection * 0.29f;
        public static readonly Vector3 RightWrist = RightElbow + RightDirection * 0.26f, LeftWrist = LeftElbow + LeftDirection * 0.26f;
        public static readonly Vector3 RightHip = new Vector3(0.100f, 0.9f, 0), LeftHip = new Vector3(-0.100f, 0.9f, 0);
        public static readonly Vector3 RightKnee = new Vector3(0.100f, 0.46f, 0), LeftKnee = new Vector3(-0.100f, 0.46f, 0);
        public static readonly Vector3 RightAnkle = new Vector3(0.100f, 0.090f, 0), LeftAnkle = new Vector3(-0.100f, 0.090f, 0);
    }

    public sealed class SegmentChain
    {
        public struct Segment
        {
            public Vector3 Start;
            public Vector3 End;
            public float StartRadius;
            public float EndRadius;
            /// <summary>
            /// Side direction that ShadeAt tests against; for the four chains it is perpendicular
            /// to the bend direction in the XY plane.
            /// </summary>
            public Vector3 Normal;
            /// <summary>
            /// Marks the last segment of each chain; ShadeAt checks only these.
            /// </summary>
            public bool IsTip;
        }

        /// <summary>
        /// Normalized move direction, or null when none was given; Distance chooses between two
        /// capsule shapes based on it.
        /// </summary>
        public Vector3? TipDirection;
        public readonly List<Segment> Segments = new List<Segment>();
        public readonly List<(Vector3 Position, float Radius)> Spheres = new List<(Vector3, float)>();

        /// <summary>
        /// Each component of alert bends one of the four chains. intensity matters only when
        /// directions is null, and directions, when given, must hold at least three vectors.
        /// Segments receives twelve chain segments in order from chain 0 to 3, then three more, and
        /// Distance relies on that order.
        /// </summary>
        public SegmentChain(Vector4 alert, float intensity, Vector3[] directions = null, Vector3? move = null)
        {
            this.TipDirection = move?.Normalized();
            var s = new float[] { 0.0265f, 0.0088f, -0.0088f, -0.0255f }; var y = new float[] { -0.087f, -0.091f, -0.089f, -0.081f };
            var rs = new float[][] { new float[] { 0.045f, 0.027f, 0.022f }, new float[] { 0.049f, 0.030f, 0.023f }, new float[] { 0.046f, 0.029f, 0.022f }, new float[] { 0.036f, 0.022f, 0.020f } };
            var rs2 = new float[][] { new float[] { 0.0089f, 0.0081f, 0.0073f, 0.0062f }, new float[] { 0.0092f, 0.0084f, 0.0075f, 0.0064f }, new float[] { 0.0088f, 0.0080f, 0.0072f, 0.0061f }, new float[] { 0.0078f, 0.0071f, 0.0064f, 0.0055f } };
            var pitch = new float[] { 0.060f, 0.015f, -0.025f, -0.070f };
            for (int n = 0; n < 4; ++n)
            {
                // The base angle is 0.06 + 0.95a and each later segment adds more. At a = 0 the
                // three angles are 0.06, 0.28 and 0.40 radians; at a = 1 they are 1.01, 2.38 and
                // 3.25. The Z tilt from pitch shrinks by up to 60 percent as a rises.
                float a = alert[n];
                Vector3 o = new Vector3(-0.0015f, y[n], s[n]);
                float ang = 0.06f + a * 0.95f;
                float[] increments = { 0, 0.22f + a * 1.15f, 0.12f + a * 0.75f };
                for (int bi = 0; bi < 3; ++bi)
                {
                    ang += increments[bi];
                    var direction = new Vector3(-Mathf.Sin(ang), -Mathf.Cos(ang), pitch[n] * (1 - a * 0.6f)).Normalized();
                    var tip = o + direction * rs[n][bi];
                    var dir = new Vector3(Mathf.Cos(ang), -Mathf.Sin(ang), 0).Normalized();
                    // End radius comes from the next rs2 entry, which is why each row has four
                    // radii for three segments. Each joint also gets a sphere 3 percent larger
                    // than the start radius, offset along Normal by 20 percent of that radius.
                    Segments.Add(new Segment { Start = o, End = tip, StartRadius = rs2[n][bi], EndRadius = rs2[n][bi + 1], Normal = dir, IsTip = bi == 2 });
                    Spheres.Add((o + dir * rs2[n][bi] * 0.2f, rs2[n][bi] * 1.03f));
                    // The next segment starts at this tip, so each chain stays connected.
                    o = tip;
                }
            }
            var mbo = new Vector3(-0.007f, -0.020f, 0.029f);
            // With no directions, intensity turns the second and third directions further toward
            // -X and away from +Z.
            var dirArr = directions == null
                ? new Vector3[] { new Vector3(-0.32f, -0.62f, 0.60f).Normalized(), new Vector3(-0.55f - intensity * 0.30f, -0.62f, 0.42f - intensity * 0.35f).Normalized(), new Vector3(-0.62f - intensity * 0.25f, -0.55f, 0.18f - intensity * 0.45f).Normalized() }
                : Array.ConvertAll(directions, v => v.Normalized());
            var segLens = new float[] { 0.036f, 0.031f, 0.025f };
            float[] barRad = { 0.0128f, 0.0108f, 0.0094f, 0.0078f };
            for (int b = 0; b < 3; ++b)
            {
                var tip = mbo + dirArr[b] * segLens[b];
                var dir = dirArr[b].Cross(new Vector3(-1, 0, 0)).Normalized();
                Segments.Add(new Segment { Start = mbo, End = tip, StartRadius = barRad[b], EndRadius = barRad[b + 1], Normal = dir, IsTip = b == 2 });
                // Only the two inner joints of this chain get spheres, so Spheres holds 14 entries
                // in total.
                if (b > 0) Spheres.Add((mbo, barRad[b] * 1.06f));
                mbo = tip;
            }
        }

        public float Distance(Vector3 p)
        {
            // Base block, then a capsule: with a TipDirection it reaches 0.165 along that
            // direction, otherwise it is a short upright stub. Scaling p.X by 1.25 or 1.3, with
            // the endpoint X scaled to match, narrows the capsule in X.
            float d = SdfShapes.RoundedBoxDistance(p, new Vector3(0.0005f, -0.05f, 0f), new Vector3(0.0095f, 0.04f, 0.037f), 0.0115f);
            if (TipDirection != null) d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(new Vector3(p.X * 1.25f, p.Y, p.Z), new Vector3(0, -0.006f, 0), new Vector3(TipDirection.Value.X * 1.25f, TipDirection.Value.Y, TipDirection.Value.Z) * 0.165f, 0.0255f, 0.033f), 0.024f);
            else d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(new Vector3(p.X * 1.3f, p.Y, p.Z), new Vector3(0, 0.008f, 0), new Vector3(0, -0.014f, 0), 0.025f, 0.028f), 0.018f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(-0.008f, -0.036f, 0.020f), new Vector3(0.0105f, 0.024f, 0.014f)), 0.012f);
            d = SdfShapes.SmoothUnion(d, SdfShapes.EllipsoidDistance(p, new Vector3(-0.007f, -0.052f, -0.026f), new Vector3(0.0090f, 0.030f, 0.011f)), 0.010f);
            // Links each of the four chains to the base through Segments[n * 3], the first segment
            // of chain n, which depends on the constructor's insertion order.
            for (int n = 0; n < 4; ++n)
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, new Vector3(0.0095f, -0.020f, Segments[n * 3].Start.Z * 0.55f), new Vector3(0.0095f, Segments[n * 3].Start.Y + 0.004f, Segments[n * 3].Start.Z), 0.0028f, 0.0035f), 0.005f);
            foreach (var s in Segments)
                d = SdfShapes.SmoothUnion(d, SdfShapes.CapsuleDistance(p, s.Start, s.End, s.StartRadius, s.EndRadius), 0.0062f);
            // Sphere radii are cut to 96 percent here, partly undoing the enlargement applied at
            // construction.
            foreach (var e in Spheres)
                d = SdfShapes.SmoothUnion(d, SdfShapes.SphereDistance(p, e.Position, e.Radius * 0.96f), 0.0065f);
            return d;
        }

        /// <summary>
        /// Returns a tint for points on the Normal side of a tip segment and white elsewhere; the
        /// first matching tip wins. p is projected onto the segment axis with t clamped to 0..1. A
        /// point matches when t is past 0.38, its offset along Normal exceeds 0.55 end radii, and
        /// it lies within 1.25 start radii of the axis point.
        /// </summary>
        public Vector3 ShadeAt(Vector3 p)
        {
            foreach (var s in Segments)
                if (s.IsTip)
                {
                    var axis = s.End - s.Start; var q = p - s.Start;
                    float t = MathHelper.Clamp(q.Dot(axis) / axis.Dot(axis), 0, 1);
                    var center = s.Start + axis * t; var from = p - center;
                    if (t > 0.38f && from.Dot(s.Normal) > s.EndRadius * 0.55f && from.Length() < s.StartRadius * 1.25f) return new Vector3(1f, 0.93f, 0.92f);
                }
            return Vector3.One;
        }
    }
}
