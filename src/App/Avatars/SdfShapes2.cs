/*
 * Evaluates each part of the model as a signed distance field, negative inside, and passes it to
 * GetOrBuildMesh together with a bounding box, a voxel size and a material classifier;
 * GetOrBuildMesh meshes it through SurfaceNets.Generate. The fields are built from the private
 * helpers here (capped cylinders, an X-axis rotation, an X mirror, modulo repetition and a notched
 * bar) joined by SdfShapes blends, where a negated distance passed to SmoothIntersection carves a
 * shape away. MakeTintFn reuses each classifier's material index to choose the brightness range
 * for its curvature shading. All parts share the static cache and noise field, and
 * RegisterModelMeshes fills the cache with all seven parts.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace App.Avatars
{
    /// <summary>
    /// Signed-distance geometry + per-material meshing. Each part is meshed once and cached by key.
    /// </summary>
    public static class SdfShapes2
    {
        /// <summary>
        /// Maps a part key to its finished mesh. GetOrBuildMesh reads and writes it only while
        /// holding a lock on it, and nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, MeshData> MeshCache = new Dictionary<string, MeshData>();
        /// <summary>
        /// A single noise instance with a fixed seed, sampled by every tint function to vary how
        /// strongly shading is applied.
        /// </summary>
        private static readonly NoiseField Noise = new NoiseField(9090u);

        /// <summary>
        /// The base step given to every part in RegisterModelMeshes; SmallPartDistance and
        /// LimbDistance use 0.8 of it, which is 0.00152 at the default. Cache keys do not include
        /// it, so changing it after a part is built leaves that part's mesh as it was.
        /// </summary>
        public static float VoxelSize = 0.0019f;

        // ===== primitives =====
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
        /// <summary>
        /// Mirrors only X; Y and Z pass through unchanged. A feature placed at positive x and
        /// evaluated through ABS(p) therefore appears on both sides of the x = 0 plane.
        /// </summary>
        private static Vector3 ABS(Vector3 v) { return new Vector3(Mathf.Abs(v.X), v.Y, v.Z); }

        /// <summary>
        /// Rotates p by angle a about the axis parallel to X through c, leaving X unchanged. A
        /// point at distance t from c along world direction (0, -cos a, -sin a) lands at local (0,
        /// -t, 0), and SegmentChainDistance relies on this when it advances its pivot.
        /// </summary>
        private static Vector3 Rx(Vector3 p, Vector3 c, float a)
        {
            Vector3 d = p - c;
            return c + new Vector3(d.X, d.Y * Mathf.Cos(a) + d.Z * Mathf.Sin(a), -d.Y * Mathf.Sin(a) + d.Z * Mathf.Cos(a));
        }

        private static float Room(Vector3 p, float cx, float cy, float r, float z1, float z2)
        {
            // d is the radial distance from the Z-parallel axis through (cx, cy) minus r, and dz
            // is the signed distance outside the slab from z1 to z2.
            float d = MathHelper.Hypot(p.X - cx, p.Y - cy) - r;
            float dz = Mathf.Max(z1 - p.Z, p.Z - z2);
            // Exact capped-cylinder combination: inside both limits the result is the larger of
            // the two negative terms; outside, it is the length of their positive parts. For
            // example, 0.003 beyond the radius and 0.004 past z2 gives 0.005.
            return Mathf.Min(Mathf.Max(d, dz), 0f) + MathHelper.Hypot(Mathf.Max(d, 0f), Mathf.Max(dz, 0f));
        }
        /// <summary>
        /// Same capped cylinder, with its axis along X through (cy, cz) and spanning x1 to x2.
        /// </summary>
        private static float RoomX(Vector3 p, float cy, float cz, float r, float x1, float x2)
        {
            float d = MathHelper.Hypot(p.Y - cy, p.Z - cz) - r;
            float dx = Mathf.Max(x1 - p.X, p.X - x2);
            return Mathf.Min(Mathf.Max(d, dx), 0f) + MathHelper.Hypot(Mathf.Max(d, 0f), Mathf.Max(dx, 0f));
        }
        /// <summary>
        /// Same capped cylinder, with its axis along Y through (cx, cz) and spanning y1 to y2.
        /// </summary>
        private static float RoomY(Vector3 p, float cx, float cz, float r, float y1, float y2)
        {
            float d = MathHelper.Hypot(p.X - cx, p.Z - cz) - r;
            float dy = Mathf.Max(y1 - p.Y, p.Y - y2);
            return Mathf.Min(Mathf.Max(d, dy), 0f) + MathHelper.Hypot(Mathf.Max(d, 0f), Mathf.Max(dy, 0f));
        }
        /// <summary>
        /// Folds a into the cell of width n centred on zero, so a feature placed at zero repeats
        /// every n. Mod(0.013, 0.01) is 0.013 - 0.01 * 1 = 0.003, and Mod(0.017, 0.01) is -0.003.
        /// Exact halves round away from zero, so Mod(0.005, 0.01) gives -0.005.
        /// </summary>
        private static float Mod(float a, float n) { return a - n * MathF.Round(a / n, MidpointRounding.AwayFromZero); }

        private static float Knob(Vector3 p, float y, float z, float len)
        {
            // A rounded box centred at (0, y, z) with length len either way along Z. Mirrored
            // grooves are cut on both side faces through ABS, and cross notches 0.006 above its
            // centre line repeat every 0.01 along Z through Mod.
            return SdfShapes.SmoothIntersection(SdfShapes.SmoothIntersection(SdfShapes.RoundedBoxDistance(p, V(0f, y, z), V(0.0105f, 0.005f, len), 0.0012f),
                -SdfShapes.RoundedBoxDistance(ABS(p), V(0.0118f, y - 0.0035f, z), V(0.0022f, 0.0016f, len + 0.01f), 0.0005f), 0.0005f),
                -SdfShapes.RoundedBoxDistance(V(p.X, p.Y - y - 0.006f, Mod(p.Z - z, 0.01f)), Vector3.Zero, V(0.013f, 0.0029f, 0.0026f), 0.0004f), 0.0005f);
        }

        // ===== actual geometry =====
        public static float BodyDistance(Vector3 p)
        {
            // Core block: three rounded boxes smoothly joined, then a lower box and a mirrored
            // pair of side pockets carved out.
            float f = SdfShapes.SmoothIntersection(SdfShapes.SmoothIntersection(SdfShapes.SmoothUnion(SdfShapes.SmoothUnion(
                SdfShapes.RoundedBoxDistance(p, V(0f, -0.004f, -0.03f), V(0.017f, 0.031f, 0.1f), 0.004f),
                SdfShapes.RoundedBoxDistance(p, V(0f, -0.05f, -0.085f), V(0.0185f, 0.03f, 0.038f), 0.004f), 0.006f),
                SdfShapes.RoundedBoxDistance(p, V(0f, -0.077f, -0.086f), V(0.0205f, 0.0045f, 0.0405f), 0.0025f), 0.004f),
                -SdfShapes.RoundedBoxDistance(p, V(0f, -0.086f, -0.088f), V(0.0138f, 0.016f, 0.0335f), 0.002f), 0.0015f),
                -SdfShapes.RoundedBoxDistance(ABS(p), V(0.0195f, -0.045f, -0.085f), V(0.002f, 0.018f, 0.028f), 0.002f), 0.001f);
            // Each term (p - point)·n is the signed distance to a plane with unit normal n, so
            // intersecting keeps only the side where it is negative. These three lines trim both Z
            // ends of the block at slants.
            f = SdfShapes.SmoothIntersection(f, (p - V(0f, -0.02f, -0.124f)).Dot(V(0f, -0.28f, -1f).Normalized()), 0.006f);
            f = SdfShapes.SmoothIntersection(f, (p - V(0f, -0.012f, 0.052f)).Dot(V(0f, -1f, 0.85f).Normalized()), 0.008f);
            f = SdfShapes.SmoothIntersection(f, (p - V(0f, 0.02f, -0.128f)).Dot(V(0f, 0.6f, -1f).Normalized()), 0.006f);
            // Two cylinders along X, at z = -0.118 and z = 0.046, each spanning x from -0.0192 to
            // 0.0192. They are joined with a hard minimum, so there is no blend fillet.
            foreach (float z in new float[] { -0.118f, 0.046f })
                f = MathF.Min(f, RoomX(p, 0.004f, z, 0.0034f, -0.0192f, 0.0192f));
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(-0.0186f, -0.006f, 0.026f), V(0.0016f, 0.0032f, 0.0095f), 0.0014f));
            f = MathF.Min(f, RoomX(p, -0.006f, 0.026f, 0.0045f, -0.0195f, -0.0165f));
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(-0.0188f, 0.006f, -0.058f), V(0.0018f, 0.0095f, 0.0042f), 0.0014f));
            f = MathF.Min(f, RoomX(p, -0.024f, -0.052f, 0.0042f, 0.016f, 0.0205f));
            float ft = SdfShapes.RoundedBoxDistance(p, V(0f, -0.049f, -0.008f), V(0.0045f, 0.016f, 0.041f), 0.004f);
            // The inner box is wider in X than the outer one (0.01 against 0.0045), so subtracting
            // it leaves a frame that is open through both sides.
            ft = SdfShapes.SmoothIntersection(ft, -SdfShapes.RoundedBoxDistance(p, V(0f, -0.046f, -0.008f), V(0.01f, 0.0135f, 0.0365f), 0.003f), 0.001f);
            f = MathF.Min(f, ft);
            // Small post tilted 0.3 rad about X. The rotation centre equals the box centre, so the
            // tilt does not move the post.
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(Rx(p, V(0f, -0.045f, -0.012f), 0.3f), V(0f, -0.045f, -0.012f), V(0.0028f, 0.011f, 0.0025f), 0.0018f));
            // grip (rotated)
            var gp = Rx(p, V(0f, -0.07f, 0.038f), -0.35f);
            // All grip features are defined in the frame gp, which is tilted -0.35 rad about (0,
            // -0.07, 0.038). ClassifyRegion repeats the same rotation so that its material test
            // lines up with the grip.
            float fg = SdfShapes.RoundedBoxDistance(gp, V(0f, -0.075f, 0.04f), V(0.0145f, 0.05f, 0.021f), 0.009f);
            for (int i = 0; i < 3; i++)
                fg = SdfShapes.SmoothIntersection(fg, -SdfShapes.SphereDistance(gp, V(0f, -0.058f - i * 0.023f, 0.012f), 0.0105f), 0.004f);
            fg = SdfShapes.SmoothIntersection(fg, -SdfShapes.RoundedBoxDistance(gp, V(0f, -0.075f, 0.062f), V(0.02f, 0.04f, 0.006f), 0.003f), 0.003f);
            // Mirrored horizontal grooves on both side faces, repeating every 0.006 in Y through
            // Mod.
            fg = SdfShapes.SmoothIntersection(fg, -SdfShapes.RoundedBoxDistance(V(MathF.Abs(gp.X), Mod(gp.Y + 0.075f, 0.006f), gp.Z), V(0.0148f, 0f, 0.04f), V(0.0012f, 0.0012f, 0.016f), 0.0005f), 0.0004f);
            f = SdfShapes.SmoothUnion(f, fg, 0.004f);
            float fst = SdfShapes.RoundedBoxDistance(p, V(0f, 0.05f, -0.05f), V(0.016f, 0.025f, 0.12f), 0.005f);
            fst = SdfShapes.SmoothIntersection(fst, -SdfShapes.RoundedBoxDistance(p, V(0.018f, 0.046f, -0.045f), V(0.004f, 0.009f, 0.03f), 0.002f), 0.002f);
            fst = SdfShapes.SmoothIntersection(fst, -SdfShapes.RoundedBoxDistance(ABS(p), V(0.0172f, 0.064f, -0.125f), V(0.0018f, 0.0035f, 0.04f), 0.001f), 0.001f);
            fst = MathF.Min(fst, Room(p, 0.0168f, 0.0345f, 0.0021f, -0.079f, -0.011f));
            fst = SdfShapes.SmoothUnion(fst, SdfShapes.SphereDistance(p, V(0.015f, 0.062f, 0f), 0.0095f), 0.006f);
            fst = SdfShapes.SmoothUnion(fst, Room(p, 0.02f, 0.058f, 0.0065f, 0.012f, 0.045f), 0.003f);
            fst = MathF.Min(fst, Room(p, 0.02f, 0.058f, 0.0072f, 0.04f, 0.047f));
            fst = SdfShapes.SmoothUnion(fst, SdfShapes.RoundedBoxDistance(p, V(0.0185f, 0.059f, -0.009f), V(0.0038f, 0.008f, 0.0065f), 0.0028f), 0.003f);
            f = SdfShapes.SmoothUnion(f, fst, 0.003f);
            // Mirrored long groove. It is cut only while z lies between -0.17 and 0.07; outside
            // that range the field is left as it was.
            if (p.Z > -0.17f && p.Z < 0.07f) f = SdfShapes.SmoothIntersection(f, -SdfShapes.RoundedBoxDistance(ABS(p), V(0.0178f, 0.0255f, -0.05f), V(0.0016f, 0.0009f, 0.125f), 0.0004f), 0.0004f);
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.068f, 0.08f), V(0.016f, 0.006f, 0.012f), 0.003f));
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(-0.0165f, 0.0675f, 0.085f), V(0.0045f, 0.0045f, 0.008f), 0.002f));
            // Knob on top, centred at y 0.08 and z -0.06, reaching 0.13 either way along Z.
            f = MathF.Min(f, Knob(p, 0.08f, -0.06f, 0.13f));
            {
                var sp = V(p.X, p.Y - 0.045f, p.Z);
                float spz = p.Z + 0.335f;
                float sPost = SdfShapes.RoundedBoxDistance(sp, V(0f, 0f, -0.335f), V(0.0215f, 0.0215f, 0.152f), 0.009f);
                // Folding both X and Y with Abs places a sphere at each of the four corners
                // (±0.0175, ±0.0175), and Mod repeats them every 0.03 along Z. The holes are cut
                // only within 0.14 of the post centre at z -0.335, that is, for z from -0.475 to
                // -0.195.
                if (MathF.Abs(spz) < 0.14f) sPost = SdfShapes.SmoothIntersection(sPost, -SdfShapes.SphereDistance(V(MathF.Abs(sp.X), MathF.Abs(sp.Y), Mod(spz, 0.03f)), V(0.0175f, 0.0175f, 0f), 0.0042f), 0.001f);
                // The four Knob calls put one bar on each face. sp as given places it at +y, and
                // negating Y moves it to -y. Swapping X and Y turns Knob's y offset into an x
                // offset, giving +x, and negating the swapped X gives -x.
                float sk = MathF.Min(MathF.Min(Knob(sp, 0.0265f, -0.335f, 0.148f), Knob(V(sp.X, -sp.Y, sp.Z), 0.0265f, -0.335f, 0.148f)),
                                     MathF.Min(Knob(V(sp.Y, sp.X, sp.Z), 0.0265f, -0.335f, 0.148f), Knob(V(sp.Y, -sp.X, sp.Z), 0.0265f, -0.335f, 0.148f)));
                sPost = MathF.Min(sPost, sk);
                sPost = MathF.Min(sPost, Room(p, 0f, 0.045f, 0.0255f, -0.492f, -0.484f));
                float sbow = Room(p, 0f, 0.045f, 0.0305f, -0.184f, -0.17f);
                // The inner cylinder of radius 0.026 runs past both ends of the outer one of
                // radius 0.0305, so this leaves a band 0.0045 thick that is open along Z.
                sbow = SdfShapes.SmoothIntersection(sbow, -Room(p, 0f, 0.045f, 0.026f, -0.2f, -0.15f), 0.001f);
                sPost = MathF.Min(sPost, sbow);
                sPost = MathF.Min(sPost, Room(p, 0f, 0.045f, 0.0215f, -0.17f, -0.16f));
                f = MathF.Min(f, sPost);
                float sdb = Room(p, 0f, 0.045f, 0.0085f, -0.625f, -0.48f);
                // Removes an annulus: the disc of radius 0.02 at z -0.566 to -0.56 minus a core of
                // radius 0.0072. Taken from the 0.0085 tube, this leaves a groove 0.006 wide cut
                // down to radius 0.0072.
                sdb = SdfShapes.SmoothIntersection(sdb, -SdfShapes.SmoothIntersection(Room(p, 0f, 0.045f, 0.02f, -0.566f, -0.56f), -Room(p, 0f, 0.045f, 0.0072f, -0.6f, -0.5f), 0.0005f), 0.0005f);
                f = MathF.Min(f, sdb);
                float sr = SdfShapes.RoundedBoxDistance(p, V(0f, 0.045f, -0.505f), V(0.0118f, 0.0125f, 0.0125f), 0.003f);
                // hi shrinks the upper box's Z extent with height. It is 0.0115 at or below y
                // 0.057, 0.00875 at y 0.074 (since (0.074 - 0.057) / 0.034 = 0.5) and 0.006 from y
                // 0.091 upward.
                float hi = 0.0115f - 0.0055f * Mathf.Min(1f, Mathf.Max(0f, (p.Y - 0.057f) / 0.034f));
                sr = SdfShapes.SmoothUnion(sr, SdfShapes.RoundedBoxDistance(p, V(0f, 0.073f, -0.505f), V(0.0088f, 0.0175f, hi), 0.002f), 0.003f);
                float sb = SdfShapes.RoundedBoxDistance(ABS(p), V(0.0078f, 0.098f, -0.505f), V(0.0022f, 0.0095f, 0.0048f), 0.0016f);
                sb = SdfShapes.SmoothIntersection(sb, -SdfShapes.RoundedBoxDistance(p, V(0f, 0.103f, -0.505f), V(0.0056f, 0.009f, 0.01f), 0.001f), 0.001f);
                sr = Mathf.Min(sr, sb);
                sr = MathF.Min(sr, SdfShapes.RoundedBoxDistance(p, V(0f, 0.097f, -0.505f), V(0.0016f, 0.0095f, 0.0016f), 0.0008f));
                sr = MathF.Min(sr, SdfShapes.RoundedBoxDistance(p, V(0f, 0.025f, -0.507f), V(0.0034f, 0.0085f, 0.0085f), 0.0015f));
                // Thin ring along X, radius 0.0062 minus 0.0038 and 0.0032 thick, centred at y
                // 0.026 and z -0.493.
                float srb = RoomX(p, 0.026f, -0.493f, 0.0062f, -0.0016f, 0.0016f);
                srb = SdfShapes.SmoothIntersection(srb, -RoomX(p, 0.026f, -0.493f, 0.0038f, -0.01f, 0.01f), 0.0005f);
                sr = Mathf.Min(sr, srb);
                f = Mathf.Min(f, sr);
                float syr = Room(p, 0f, 0.045f, 0.0112f, -0.678f, -0.622f);
                syr = SdfShapes.SmoothIntersection(syr, -Room(p, 0f, 0.045f, 0.0055f, -0.7f, -0.6f), 0.001f);
                float syy = MathF.Atan2(p.Y - 0.045f, p.X);
                // The term (|sin 3θ| - 0.28) * 0.012 is negative only where |sin 3θ| < 0.28, which
                // is within about 0.095 rad of θ = kπ/3. Between z -0.67 and -0.63 the tube
                // therefore keeps only six narrow bars.
                if (p.Z < -0.63f && p.Z > -0.67f) syr = SdfShapes.SmoothIntersection(syr, (MathF.Abs(MathF.Sin(syy * 3f)) - 0.28f) * 0.012f, 0.001f);
                f = Mathf.Min(f, syr);
                f = SdfShapes.SmoothUnion(f, Room(p, 0f, 0.04f, 0.0155f, 0.06f, 0.25f), 0.004f);
                float scy = Room(p, 0f, 0.04f, 0.0185f, 0.063f, 0.071f);
                // Same scheme with 4θ and 0.25, which keeps material within about 0.063 rad of θ =
                // kπ/4 and leaves eight bars. The Z guard covers the collar's span from 0.063 to
                // 0.071.
                if (p.Z > 0.06f && p.Z < 0.075f) scy = SdfShapes.SmoothIntersection(scy, (MathF.Abs(MathF.Sin(MathF.Atan2(p.Y - 0.04f, p.X) * 4f)) - 0.25f) * 0.01f, 0.0005f);
                f = Mathf.Min(f, scy);
                f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.03f, 0.0605f), V(0.0195f, 0.03f, 0.0022f), 0.0015f));
                float scr = SdfShapes.RoundedBoxDistance(p, V(0f, 0.008f, 0.262f), V(0.0195f, 0.053f, 0.066f), 0.009f);
                var n1 = new Vector3(0f, -0.15f, -0.062f).Normalized();
                // Slanted cut through (0, 0.024, 0.196). It keeps the points where -0.15(y -
                // 0.024) - 0.062(z - 0.196), normalised, is negative.
                scr = SdfShapes.SmoothIntersection(scr, (p - V(0f, 0.024f, 0.196f)).Dot(n1), 0.008f);
                scr = SdfShapes.SmoothIntersection(scr, -SdfShapes.RoundedBoxDistance(ABS(p), V(0.0205f, 0.038f, 0.262f), V(0.0022f, 0.011f, 0.048f), 0.003f), 0.002f);
                scr = SdfShapes.SmoothIntersection(scr, -SdfShapes.RoundedBoxDistance(p, V(0f, -0.026f, 0.307f), V(0.03f, 0.0045f, 0.009f), 0.003f), 0.002f);
                scr = SdfShapes.SmoothUnion(scr, SdfShapes.RoundedBoxDistance(p, V(0f, 0.054f, 0.27f), V(0.0175f, 0.008f, 0.055f), 0.006f), 0.006f);
                f = SdfShapes.SmoothUnion(f, scr, 0.006f);
                f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.017f, 0.193f), V(0.0055f, 0.0045f, 0.022f), 0.002f));
                float scap = SdfShapes.RoundedBoxDistance(p, V(0f, 0.014f, 0.326f), V(0.0215f, 0.055f, 0.009f), 0.006f);
                // Horizontal slots repeating every 0.01 in Y, centred at z 0.336, so they cut into
                // the plate from its far-Z face.
                scap = SdfShapes.SmoothIntersection(scap, -SdfShapes.RoundedBoxDistance(V(p.X, Mod(p.Y - 0.014f, 0.01f), p.Z), V(0f, 0f, 0.336f), V(0.03f, 0.0018f, 0.003f), 0.001f), 0.001f);
                f = Mathf.Min(f, scap);
                float fd = Room(p, 0f, 0.125f, 0.0205f, -0.072f, 0.012f);
                fd = MathF.Min(fd, Room(p, 0f, 0.125f, 0.0228f, -0.086f, -0.072f));
                fd = MathF.Min(fd, Room(p, 0f, 0.125f, 0.0222f, 0.012f, 0.026f));
                fd = SdfShapes.SmoothIntersection(fd, -Room(p, 0f, 0.125f, 0.0168f, -0.1f, 0.04f), 0.001f);
                fd = MathF.Min(fd, SdfShapes.RoundedBoxDistance(p, V(0f, 0.097f, -0.03f), V(0.014f, 0.012f, 0.024f), 0.003f));
                fd = MathF.Min(fd, SdfShapes.RoundedBoxDistance(p, V(0f, 0.088f, -0.03f), V(0.0165f, 0.004f, 0.026f), 0.002f));
                fd = MathF.Min(fd, RoomX(p, 0.09f, -0.03f, 0.006f, 0.012f, 0.024f));
                fd = MathF.Min(fd, RoomX(p, 0.125f, -0.03f, 0.0072f, 0.019f, 0.029f));
                fd = MathF.Min(fd, RoomX(p, 0.125f, -0.03f, 0.0078f, -0.031f, -0.019f));
                fd = MathF.Min(fd, RoomY(p, 0f, -0.03f, 0.0072f, 0.142f, 0.152f));
                f = Mathf.Min(f, fd);
            }
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.0905f, 0.052f), V(0.0095f, 0.0042f, 0.012f), 0.002f));
            return f;
        }

        /// <summary>
        /// Tests run in order and the first match wins. The first test reuses BodyDistance's grip
        /// rotation with a slightly larger box ((0.017, 0.053, 0.024) against (0.0145, 0.05,
        /// 0.021)) and a 0.002 margin, and it applies only below y -0.03.
        /// </summary>
        public static int ClassifyRegion(Vector3 p)
        {
            if (SdfShapes.RoundedBoxDistance(Rx(p, V(0f, -0.07f, 0.038f), -0.35f), V(0f, -0.075f, 0.04f), V(0.017f, 0.053f, 0.024f), 0.009f) < 0.002f && p.Y < -0.03f)
                return 1;
            // Index 1 applies past z 0.18 unless the point is within 0.0175 of the axis at (0,
            // 0.04). Index 2 applies below z -0.475 and below y 0.11. Everything else gets 0.
            if (p.Z > 0.18f && MathHelper.Hypot(p.X, p.Y - 0.04f) > 0.0175f) return 1;
            if (p.Z < -0.475f && p.Y < 0.11f) return 2;
            return 0;
        }

        public static float SecondaryPartDistance(Vector3 p)
        {
            // After a 0.16 rad tilt about (0, -0.14, -0.092), a tall box gets mirrored side
            // grooves repeating every 0.022 in Y and is smoothly joined to a base plate at y
            // -0.231.
            var q = Rx(p, V(0f, -0.14f, -0.092f), 0.16f);
            return SdfShapes.SmoothUnion(SdfShapes.SmoothIntersection(SdfShapes.RoundedBoxDistance(q, V(0f, -0.14f, -0.092f), V(0.012f, 0.088f, 0.032f), 0.003f),
                                 -SdfShapes.RoundedBoxDistance(V(MathF.Abs(q.X), Mod(q.Y + 0.14f, 0.022f), q.Z), V(0.0125f, 0f, -0.092f), V(0.0015f, 0.004f, 0.026f), 0.0015f), 0.001f),
                         SdfShapes.RoundedBoxDistance(q, V(0f, -0.231f, -0.092f), V(0.0135f, 0.006f, 0.035f), 0.003f), 0.003f);
        }

        public static float ThirdPartDistance(Vector3 p)
        {
            float to = SdfShapes.RoundedBoxDistance(p, V(0f, 0.02f, -0.06f), V(0.019f, 0.03f, 0.135f), 0.004f);
            float top = SdfShapes.RoundedBoxDistance(p, V(0f, 0.05f, -0.035f), V(0.018f, 0.012f, 0.125f), 0.011f);
            // Notches on both sides of the top box, repeating every 0.018 along Z.
            top = SdfShapes.SmoothIntersection(top, -SdfShapes.RoundedBoxDistance(V(MathF.Abs(p.X), p.Y, Mod(p.Z + 0.035f, 0.018f)), V(0.018f, 0.052f, 0f), V(0.0015f, 0.004f, 0.003f), 0.001f), 0.001f);
            to = SdfShapes.SmoothUnion(to, top, 0.003f);
            // Eight bumps: a sphere at x ±0.0192 for each of the four z values.
            foreach (float cz in new float[] { -0.17f, -0.13f, 0.02f, 0.055f })
                foreach (float s in new float[] { -1f, 1f })
                    to = SdfShapes.SmoothUnion(to, SdfShapes.SphereDistance(p, V(s * 0.0192f, 0f, cz), 0.0028f), 0.001f);
            to = SdfShapes.SmoothIntersection(to, -SdfShapes.RoundedBoxDistance(p, V(0.019f, 0.04f, -0.05f), V(0.004f, 0.01f, 0.035f), 0.002f), 0.002f);
            to = SdfShapes.SmoothUnion(to, SdfShapes.RoundedBoxDistance(p, V(0f, 0.025f, -0.19f), V(0.02f, 0.028f, 0.012f), 0.004f), 0.003f);
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0f, 0.064f, -0.2f), V(0.015f, 0.01f, 0.025f), 0.003f));
            float tn = SdfShapes.RoundedBoxDistance(p, V(0f, 0.077f, -0.185f), V(0.012f, 0.0028f, 0.035f), 0.001f);
            tn = MathF.Min(tn, SdfShapes.RoundedBoxDistance(ABS(p), V(0.0075f, 0.083f, -0.16f), V(0.0035f, 0.004f, 0.002f), 0.001f));
            to = Mathf.Min(to, tn);
            float tr = SdfShapes.RoundedBoxDistance(p, V(0f, 0.015f, -0.33f), V(0.025f, 0.0225f, 0.105f), 0.012f);
            // ABS(p) with cx 0.027 puts a radius 0.0045 cylinder on each side, cutting a mirrored
            // groove from z -0.42 to -0.24.
            tr = SdfShapes.SmoothIntersection(tr, -Room(ABS(p), 0.027f, 0.018f, 0.0045f, -0.42f, -0.24f), 0.002f);
            to = Mathf.Min(to, tr);
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0f, 0.058f, -0.32f), V(0.016f, 0.013f, 0.095f), 0.012f));
            to = MathF.Min(to, Room(p, 0f, 0.058f, 0.009f, -0.505f, -0.415f));
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0f, 0.04f, -0.505f), V(0.012f, 0.025f, 0.015f), 0.004f));
            to = MathF.Min(to, Room(p, 0f, 0.022f, 0.0095f, -0.735f, -0.4f));
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0f, 0.046f, -0.62f), V(0.011f, 0.016f, 0.015f), 0.003f));
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(ABS(p), V(0.009f, 0.071f, -0.62f), V(0.0016f, 0.013f, 0.006f), 0.001f));
            to = MathF.Min(to, RoomY(p, 0f, -0.62f, 0.0016f, 0.06f, 0.09f));
            float tt = Room(p, 0f, 0.022f, 0.0125f, -0.765f, -0.71f);
            tt = SdfShapes.SmoothIntersection(tt, -Room(p, 0f, 0.022f, 0.0055f, -0.8f, -0.7f), 0.001f);
            // A plane rising 0.6 in y per unit of z. At z -0.765 it removes material above y
            // 0.026, and at z -0.71 above y 0.059. The tube top is at y 0.0345, so only about the
            // last 0.014 of the tube's z span is trimmed.
            tt = SdfShapes.SmoothIntersection(tt, p.Y - 0.022f - (p.Z + 0.765f) * 0.6f - 0.004f, 0.002f);
            to = Mathf.Min(to, tt);
            to = MathF.Min(to, Room(p, 0f, -0.003f, 0.003f, -0.73f, -0.4f));
            // Grip frame tilted -0.3 rad about (0, -0.06, 0.05); ClassifySecondaryRegion repeats
            // this frame.
            var tg = Rx(p, V(0f, -0.06f, 0.05f), -0.3f);
            to = SdfShapes.SmoothUnion(to, SdfShapes.RoundedBoxDistance(tg, V(0f, -0.06f, 0.05f), V(0.0145f, 0.05f, 0.02f), 0.01f), 0.004f);
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0f, -0.034f, -0.01f), V(0.004f, 0.0035f, 0.042f), 0.002f));
            var tp = Rx(p, V(0f, -0.006f, 0.2f), 0.12f);
            float tpy = SdfShapes.RoundedBoxDistance(tp, V(0f, -0.004f, 0.2f), V(0.021f, 0.034f, 0.125f), 0.014f);
            tpy = SdfShapes.SmoothUnion(tpy, SdfShapes.RoundedBoxDistance(tp, V(0f, -0.018f, 0.29f), V(0.021f, 0.05f, 0.035f), 0.014f), 0.05f);
            to = SdfShapes.SmoothUnion(to, tpy, 0.005f);
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(tp, V(0f, -0.018f, 0.327f), V(0.022f, 0.054f, 0.006f), 0.003f));
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0.0205f, 0.035f, -0.06f), V(0.0015f, 0.007f, 0.055f), 0.001f));
            to = MathF.Min(to, SdfShapes.RoundedBoxDistance(p, V(0.027f, 0.045f, 0f), V(0.008f, 0.005f, 0.005f), 0.003f));
            return to;
        }
        public static int ClassifySecondaryRegion(Vector3 p)
        {
            // Index 3 covers this box-shaped region, except the corner with |x| < 0.0095, y >
            // 0.045 and z < -0.415. That corner falls to the later tests.
            if (p.Z < -0.22f && p.Z > -0.43f && p.Y > -0.01f && p.Y < 0.073f && !(MathF.Abs(p.X) < 0.0095f && p.Y > 0.045f && p.Z < -0.415f)) return 3;
            var pm = Rx(p, V(0f, -0.006f, 0.2f), 0.12f);
            if (p.Z > 0.075f && p.Z < 0.32f && pm.Y < 0.032f) return 3;
            var pp = Rx(p, V(0f, -0.06f, 0.05f), -0.3f);
            // Index 4 applies inside an enlarged copy of the grip box, with a 0.002 margin, below
            // y -0.02. All remaining points get 2.
            return (SdfShapes.RoundedBoxDistance(pp, V(0f, -0.06f, 0.05f), V(0.017f, 0.052f, 0.022f), 0.01f) < 0.002f && p.Y < -0.02f) ? 4 : 2;
        }

        public static float SegmentChainDistance(Vector3 p)
        {
            Vector3 r = V(0f, -0.02f, 0f);
            // f starts at 1, far outside anything within the part's bounds, and acts as empty
            // space for the first union.
            float f = 1f;
            for (int i = 0; i < 5; i++)
            {
                // Tilts grow by 0.11 rad per link: 0.12, 0.23, 0.34, 0.45 and 0.56. Each box is
                // centred on pivot r, and the next pivot lies 0.044 further along the current
                // box's own -Y axis. After link 0 the pivot moves from y -0.02 to about y -0.0637,
                // z -0.0053.
                float ang = 0.12f + i * 0.11f;
                var lp = Rx(p, r, ang);
                f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(lp, r, V(0.0135f, 0.026f, 0.036f), 0.004f), 0.008f);
                r = r + V(0f, -0.044f * MathF.Cos(ang), -0.044f * MathF.Sin(ang));
            }
            // Mirrored slots cut into both sides of the finished chain.
            f = SdfShapes.SmoothIntersection(f, -SdfShapes.RoundedBoxDistance(ABS(p), V(0.0145f, -0.1f, -0.025f), V(0.002f, 0.06f, 0.006f), 0.002f), 0.002f);
            return f;
        }
        public static float SmallPartDistance(Vector3 p)
        {
            float f = SdfShapes.RoundedBoxDistance(p, V(0f, 0.036f, -0.075f), V(0.0125f, 0.014f, 0.093f), 0.0028f);
            // The term |x| + (y - 0.036) - 0.0205 is positive above two 45° planes. At |x| =
            // 0.0125 it removes material above y 0.044, while at x = 0 the limit rises to 0.0565,
            // so only the upper edges are chamfered.
            f = SdfShapes.SmoothIntersection(f, MathF.Abs(p.X) + (p.Y - 0.036f) - 0.0205f, 0.002f);
            // Fine serrations every 0.0032 along Z on both sides, cut only for z between -0.004
            // and 0.02.
            if (p.Z > -0.004f && p.Z < 0.02f) f = SdfShapes.SmoothIntersection(f, -SdfShapes.RoundedBoxDistance(V(MathF.Abs(p.X), p.Y, Mod(p.Z - 0.008f, 0.0032f)), V(0.0125f, 0.036f, 0f), V(0.0011f, 0.011f, 0.0006f), 0.0003f), 0.0004f);
            f = SdfShapes.SmoothIntersection(f, -SdfShapes.RoundedBoxDistance(p, V(0.006f, 0.047f, -0.03f), V(0.0075f, 0.006f, 0.016f), 0.001f), 0.001f);
            float tl = SdfShapes.RoundedBoxDistance(p, V(0f, 0.0525f, 0.012f), V(0.0065f, 0.004f, 0.004f), 0.001f);
            tl = SdfShapes.SmoothIntersection(tl, -SdfShapes.RoundedBoxDistance(p, V(0f, 0.056f, 0.012f), V(0.0018f, 0.004f, 0.006f), 0.0005f), 0.0005f);
            f = Mathf.Min(f, tl);
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.0525f, -0.157f), V(0.0018f, 0.004f, 0.0028f), 0.0008f));
            // Bore of radius 0.0048 along Z at (0, 0.036). It is applied last, so it removes
            // everything it overlaps between z -0.2 and -0.15.
            f = SdfShapes.SmoothIntersection(f, -Room(p, 0f, 0.036f, 0.0048f, -0.2f, -0.15f), 0.0005f);
            return f;
        }
        public static float LimbDistance(Vector3 p)
        {
            float f = SdfShapes.RoundedBoxDistance(p, V(0f, 0.014f, -0.068f), V(0.0115f, 0.008f, 0.08f), 0.003f);
            f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.006f, -0.12f), V(0.0095f, 0.005f, 0.03f), 0.002f), 0.003f);
            // Frame tilted -0.3 rad about (0, -0.04, 0.008). In this frame, three spherical scoops
            // 0.02 apart in Y are cut at z -0.025.
            var nu = Rx(p, V(0f, -0.04f, 0.008f), -0.3f);
            var nf = SdfShapes.RoundedBoxDistance(nu, V(0f, -0.04f, 0.008f), V(0.0145f, 0.055f, 0.025f), 0.008f);
            for (int i = 0; i < 3; i++)
                nf = SdfShapes.SmoothIntersection(nf, -SdfShapes.SphereDistance(nu, V(0f, -0.02f - i * 0.02f, -0.025f), 0.0075f), 0.003f);
            f = SdfShapes.SmoothUnion(f, nf, 0.006f);
            f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(p, V(0f, -0.012f, -0.045f), V(0.0035f, 0.0035f, 0.026f), 0.0025f), 0.002f);
            f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(p, V(0f, -0.002f, -0.07f), V(0.0035f, 0.011f, 0.0035f), 0.0025f), 0.006f);
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(Rx(p, V(0f, -0.004f, -0.03f), 0.25f), V(0f, -0.004f, -0.03f), V(0.0025f, 0.008f, 0.0022f), 0.0015f));
            return f;
        }
        public static float LowerBodyDistance(Vector3 p)
        {
            float f = SdfShapes.RoundedBoxDistance(p, V(0f, 0.005f, -0.2f), V(0.025f, 0.0375f, 0.31f), 0.014f);
            f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(p, V(0f, 0.012f, -0.5f), V(0.023f, 0.025f, 0.125f), 0.012f), 0.030f);
            f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(p, V(0f, -0.022f, 0.24f), V(0.023f, 0.065f, 0.14f), 0.016f), 0.040f);
            f = SdfShapes.SmoothIntersection(f, -SdfShapes.RoundedBoxDistance(p, V(0f, -0.04f, 0.17f), V(0.03f, 0.02f, 0.05f), 0.016f), 0.01f);
            f = SdfShapes.SmoothUnion(f, SdfShapes.RoundedBoxDistance(Rx(p, V(0f, -0.05f, 0.075f), -0.4f), V(0f, -0.05f, 0.075f), V(0.02f, 0.045f, 0.03f), 0.014f), 0.012f);
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, -0.022f, 0.392f), V(0.024f, 0.07f, 0.011f), 0.008f));
            f = Mathf.Min(f, Room(p, 0f, 0.052f, 0.017f, -0.15f, 0.07f));
            f = MathF.Min(f, SdfShapes.CapsuleDistance(p, V(0f, 0.052f, -0.15f), V(0f, 0.052f, -0.78f), 0.0125f, 0.0095f));
            f = MathF.Min(f, SdfShapes.RoundedBoxDistance(p, V(0f, -0.035f, 0.025f), V(0.004f, 0.004f, 0.035f), 0.002f));
            // Tube at (0, 0.115), with capsules easing the steps to its thicker sections.
            float fg = Room(p, 0f, 0.115f, 0.0152f, -0.19f, 0.11f);
            fg = SdfShapes.SmoothUnion(fg, SdfShapes.CapsuleDistance(p, V(0f, 0.115f, -0.19f), V(0f, 0.115f, -0.23f), 0.0155f, 0.025f), 0.004f);
            fg = Mathf.Min(fg, Room(p, 0f, 0.115f, 0.026f, -0.305f, -0.225f));
            fg = SdfShapes.SmoothUnion(fg, SdfShapes.CapsuleDistance(p, V(0f, 0.115f, 0.1f), V(0f, 0.115f, 0.13f), 0.0155f, 0.019f), 0.004f);
            fg = Mathf.Min(fg, Room(p, 0f, 0.115f, 0.0195f, 0.125f, 0.178f));
            // The cut spans z -0.33 to -0.29 at radius 0.022, while the 0.026 section ends at
            // -0.305. This hollows that end 0.015 deep and leaves a wall 0.004 thick.
            fg = SdfShapes.SmoothIntersection(fg, -Room(p, 0f, 0.115f, 0.022f, -0.33f, -0.29f), 0.001f);
            fg = MathF.Min(fg, RoomY(p, 0f, -0.04f, 0.012f, 0.115f, 0.145f));
            fg = MathF.Min(fg, RoomX(p, 0.115f, -0.04f, 0.012f, 0f, 0.032f));
            // For each of z -0.12 and z 0.04, a collar around the tube plus a mount box below it.
            foreach (float z in new float[] { -0.12f, 0.04f })
            {
                fg = Mathf.Min(fg, Room(p, 0f, 0.115f, 0.0185f, z - 0.006f, z + 0.006f));
                fg = MathF.Min(fg, SdfShapes.RoundedBoxDistance(p, V(0f, 0.085f, z), V(0.008f, 0.02f, 0.009f), 0.002f));
            }
            return Mathf.Min(f, fg);
        }
        public static int ClassifyBodyZone(Vector3 p)
        {
            // Checked first, so everything above y 0.08 gets 0, including the tube at y 0.115,
            // whose lowest point is near y 0.089.
            if (p.Y > 0.08f) return 0;
            if (p.Z > 0.38f) return 1;
            // Index 2 applies within 0.019 of the axis at (0, 0.052), either for z below -0.15 or
            // for z below 0.07 when y is above 0.04.
            if (MathHelper.Hypot(p.X, p.Y - 0.052f) < 0.019f && (p.Z < -0.15f || (p.Z < 0.07f && p.Y > 0.04f))) return 2;
            // This thin region matches the bar at (0, -0.035, 0.025) from LowerBodyDistance and
            // gives it index 2 as well. Everything else gets 5.
            if (Mathf.Abs(p.X) < 0.0055f && p.Y < -0.03f && p.Y > -0.04f && p.Z > -0.01f && p.Z < 0.06f) return 2;
            return 5;
        }

        // ---------------- per-material local AO ----------------
        static Func<Vector3, Vector3, Vector3> MakeTintFn(Func<Vector3, float> build, Func<Vector3, int> colorIdx)
        {
            // Estimates the Laplacian of build with six-point central differences, h = 0.0014: the
            // sum of the six neighbours minus 6·d0, divided by h². Each call evaluates build seven
            // times.
            return (p, n) =>
            {
                float d0 = build(p);
                float lap = -6 * d0;
                lap += build(p + V(0.0014f, 0, 0)) + build(p - V(0.0014f, 0, 0)) + build(p + V(0, 0.0014f, 0)) + build(p - V(0, 0.0014f, 0))
                     + build(p + V(0, 0, 0.0014f)) + build(p - V(0, 0, 0.0014f));
                lap /= (0.0014f * 0.0014f);
                float patina = Noise.Sample(p.Z * 420f + p.X * 130f, p.Y * 420f, 1048576, 1048576);
                // A sphere's distance field has Laplacian 2/R, so lap 380 corresponds to a convex
                // radius of about 0.0053 and 1200 to about 0.0017. Flat faces (0) and concave ones
                // (negative) get ao 0. The result is scaled by 0.35 + 1.1·patina and clamped to
                // [0, 1].
                float ao = MathHelper.Clamp(MathHelper.SmoothStep(380f, 1200f, lap) * (0.35f + patina * 1.1f), 0f, 1f);
                var ests = colorIdx(p);
                float c;
                // Indices 0 and 2 run from 0.15 at ao 0 to 1 at ao 1. Indices 3 to 5 run from 0.86
                // to 1. Index 1 and any other index move from 1 toward 0.75 with a weight of at
                // most 0.4, ending at 0.9.
                if (ests == 0 || ests == 2) c = MathHelper.Lerp(0.15f, 1f, ao);
                else if (ests == 3 || ests == 4 || ests == 5) c = MathHelper.Lerp(0.86f, 1f, ao);
                else c = MathHelper.Lerp(1f, 0.75f, ao * 0.4f);
                return new Vector3(c, c, c);
            };
        }

        public static MeshData GetOrBuildMesh(string idx, Vector3 bmin, Vector3 bmax, float ss, Func<Vector3, float> build, Func<Vector3, int> colorIdx)
        {
            lock (MeshCache)
            {
                // On a hit, the stored mesh is returned and all other arguments are ignored.
                if (MeshCache.TryGetValue(idx, out var cached)) return cached;
            }
            // Meshing runs outside the lock, so other keys can be read or stored meanwhile.
            // Concurrent misses on the same key each build a mesh, and the later store replaces
            // the earlier one.
            var pm = SurfaceNets.Generate(bmin, bmax, ss, 6, 30f, 1f, build, colorIdx, MakeTintFn(build, colorIdx));
            lock (MeshCache)
            {
                MeshCache[idx] = pm;
            }
            return pm;
        }

        /// <summary>
        /// Builds all seven parts in turn, each under its own key with its own bounds and
        /// classifier. The constant classifiers give a whole part a single index. Return values are
        /// discarded, so the calls only fill the cache, and calling this again finds every key
        /// already cached.
        /// </summary>
        public static void RegisterModelMeshes()
        {
            float s = VoxelSize;
            GetOrBuildMesh(AppHost.StringTable.d(), V(-0.035f, -0.14f, -0.69f), V(0.04f, 0.16f, 0.345f), s, BodyDistance, ClassifyRegion);
            GetOrBuildMesh(AppHost.StringTable.DU(), V(-0.02f, -0.255f, -0.15f), V(0.02f, -0.035f, -0.03f), s, SecondaryPartDistance, _ => 1);
            GetOrBuildMesh(AppHost.StringTable.E(), V(-0.03f, -0.13f, -0.775f), V(0.04f, 0.1f, 0.345f), s, ThirdPartDistance, ClassifySecondaryRegion);
            GetOrBuildMesh(AppHost.StringTable.Du(), V(-0.022f, -0.26f, -0.17f), V(0.022f, 0.015f, 0.05f), s, SegmentChainDistance, _ => 4);
            GetOrBuildMesh(AppHost.StringTable.DV(), V(-0.017f, 0.016f, -0.175f), V(0.017f, 0.062f, 0.025f), s * 0.8f, SmallPartDistance, _ => 2);
            GetOrBuildMesh(AppHost.StringTable.Dv(), V(-0.02f, -0.105f, -0.16f), V(0.02f, 0.027f, 0.048f), s * 0.8f, LimbDistance, _ => 1);
            GetOrBuildMesh(AppHost.StringTable.F(), V(-0.03f, -0.1f, -0.79f), V(0.05f, 0.15f, 0.41f), s, LowerBodyDistance, ClassifyBodyZone);
        }
    }
}
