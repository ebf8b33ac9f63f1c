/*
 * Distance function for a small base shape: an inner core and an outer shell, each a smooth union
 * of capsules and an ellipsoid, merged by CombinedDistance and split into two zones by BaseZone.
 */
using Godot;

namespace App.Avatars
{
    public static class BaseSdf
    {
        public const float CoreHeight = 0.27f;
        public const float CoreRadius = 0.055f;

        public static float CoreDistance(Vector3 p)
        {
            return SdfShapes.SmoothUnion(
                    SdfShapes.SmoothUnion(
                        SdfShapes.CapsuleDistance(new Vector3(p.X * 1.28f, p.Y, p.Z), new Vector3(0, 0.012f, 0), new Vector3(0, 0.27f, 0), 0.0225f, 0.040f),
                        SdfShapes.EllipsoidDistance(p, new Vector3(0.006f, 0.19f, 0.009f), new Vector3(0.034f, 0.08f, 0.043f)), 0.02f),
                    SdfShapes.CapsuleDistance(p, new Vector3(0, 0.03f, -0.02f), new Vector3(0, 0.22f, -0.03f), 0.006f, 0.012f), 0.01f);
        }

        public static float ShellDistance(Vector3 p)
        {
            // The shell is narrowed in X by scaling p.X by 1.20. A ripple of amplitude 0.0028,
            // varying with height and angle around the Y axis, is subtracted and faded in between
            // heights 0.055 and 0.105.
            var q = new Vector3(p.X * 1.20f, p.Y, p.Z);
            float angle = Mathf.Atan2(p.Z, p.X);
            float d = SdfShapes.SmoothUnion(
                    SdfShapes.SmoothUnion(
                        SdfShapes.CapsuleDistance(q, new Vector3(0, 0.055f, 0), new Vector3(0, 0.32f, 0), 0.037f, 0.060f),
                        SdfShapes.EllipsoidDistance(p, new Vector3(0.006f, 0.19f, 0.009f), new Vector3(0.043f, 0.09f, 0.052f)), 0.02f)
                    - 0.0028f * Mathf.Sin(p.Y * 95 + angle * 2.0f) * MathHelper.SmoothStep(0.055f, 0.105f, p.Y),
                    SdfShapes.CapsuleDistance(q, new Vector3(0, 0.052f, 0), new Vector3(0, 0.073f, 0), 0.037f, 0.038f), 0.004f);
            // Taking the max with 0.049 - Y removes everything below y = 0.049, leaving a flat
            // bottom.
            float shell = 0.049f - p.Y;
            return Mathf.Max(d, shell);
        }

        /// <summary>
        /// Above 0.055 the core distance is raised by 0.006, shrinking the core so the shell forms
        /// the surface there; below, both join unshrunk. BaseZone splits at 0.051, just above the
        /// shell's cut at 0.049.
        /// </summary>
        public static float CombinedDistance(Vector3 p) => p.Y > 0.055f ? Mathf.Min(ShellDistance(p), CoreDistance(p) + 0.006f) : Mathf.Min(CoreDistance(p), ShellDistance(p));
        public static int BaseZone(Vector3 p) => p.Y > 0.051f ? 0 : 1;
    }
}
