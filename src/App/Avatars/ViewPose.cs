/*
 * ViewPose holds head, body and per-hand position, offset, rotation, weight and smoothing values,
 * with a preset Default and a field-by-field linear Blend between two poses.
 */
using Godot;

namespace App.Avatars
{
    public struct ViewPose
    {
        public Vector3 HeadPosition;

        public Vector3 BodyPosition;

        public Vector3 LeftHandPosition;

        public Vector3 RightHandPosition;

        public Vector3 LeftHandOffset;

        public Vector3 RightHandOffset;

        public Vector3 LeftHandRotation;

        public Vector3 RightHandRotation;

        public float LeftWeight;

        public float RightWeight;

        public float LeftSmoothing;

        public float RightSmoothing;

        /// <summary>
        /// returns a new instance on each access; every field not set here (body, hand positions
        /// and both rotations) stays zero.
        /// </summary>
        public static ViewPose Default => new ViewPose
        {
            HeadPosition = new Vector3(0f, 0.92f, 0f),
            LeftHandOffset = new Vector3(0f, 0f, 0.1f),
            RightHandOffset = new Vector3(0f, 0f, -0.1f),
            LeftWeight = -0.25f,
            RightWeight = -0.25f,
            LeftSmoothing = 0.04f,
            RightSmoothing = 0.04f
        };

        /// <summary>
        /// t is passed through with no clamping here; for the vector fields t=0 gives from and t=1
        /// gives to, e.g. a head height blended from 0.92 to 0.5 at t=0.5 lands at 0.71. every
        /// field is listed by hand, so a field added to the struct but left out here comes back as
        /// zero. rotations are mixed as plain vector components.
        /// </summary>
        public static ViewPose Blend(ViewPose from, ViewPose to, float t)
        {
            return new ViewPose
            {
                HeadPosition = from.HeadPosition.Lerp(to.HeadPosition, t),
                BodyPosition = from.BodyPosition.Lerp(to.BodyPosition, t),
                LeftHandPosition = from.LeftHandPosition.Lerp(to.LeftHandPosition, t),
                RightHandPosition = from.RightHandPosition.Lerp(to.RightHandPosition, t),
                LeftHandOffset = from.LeftHandOffset.Lerp(to.LeftHandOffset, t),
                RightHandOffset = from.RightHandOffset.Lerp(to.RightHandOffset, t),
                LeftWeight = MathHelper.Lerp(from.LeftWeight, to.LeftWeight, t),
                RightWeight = MathHelper.Lerp(from.RightWeight, to.RightWeight, t),
                LeftHandRotation = from.LeftHandRotation.Lerp(to.LeftHandRotation, t),
                RightHandRotation = from.RightHandRotation.Lerp(to.RightHandRotation, t),
                LeftSmoothing = MathHelper.Lerp(from.LeftSmoothing, to.LeftSmoothing, t),
                RightSmoothing = MathHelper.Lerp(from.RightSmoothing, to.RightSmoothing, t)
            };
        }
    }
}
