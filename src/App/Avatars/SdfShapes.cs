/*
 * Signed distances for spheres, boxes, capsules, ellipsoids and tubes, negative inside and
 * positive outside, plus an unsigned segment distance and smooth blends. The oriented box and the
 * cylinder rotate the point into a local frame and reuse RoundedBoxDistance.
 */
using System;
using Godot;

namespace App.Avatars;

/// <summary>Stateless signed-distance primitives and combinators.</summary>
public static class SdfShapes
{
    public static float SphereDistance(Vector3 p, Vector3 c, float r) => (p - c).Length() - r;


    public static float RoundedBoxDistance(Vector3 p, Vector3 c, Vector3 b, float r)
    {
        // b is the half-extent, and adding r shrinks the core so rounded corners stay within b;
        // e.g. point (2,0,0), b (1,1,1), r 0 gives q (1,-1,-1) and distance 1.
        Vector3 _q = MathHelper.AbsVector(p - c) - b + new Vector3(r, r, r);
        return MathHelper.PositiveVector(_q).Length() + MathF.Min(MathF.Max(_q.X, MathF.Max(_q.Y, _q.Z)), 0f) - r;
    }


    // Capsule whose radius changes from r1 at a to r2 at b.
    public static float CapsuleDistance(Vector3 p, Vector3 a, Vector3 b, float r1, float r2)
    {
        Vector3 _ba = b - a;
        float _lengthSq = _ba.Dot(_ba);
        float _dr = r1 - r2;
        // Terms stay scaled by the squared axis length and are divided once at the end; the first
        // branch returns the end cap at b, the second the cap at a, the last the tapered side.
        float _slope = _lengthSq - (_dr * _dr);
        float _invLengthSq = 1f / _lengthSq;
        Vector3 _pa = p - a;
        float _along = _pa.Dot(_ba);
        float _beyond = _along - _lengthSq;
        Vector3 _side = (_pa * _lengthSq) - (_ba * _along);
        float _sideSq = _side.Dot(_side);
        float _alongSq = _along * _along * _lengthSq;
        float _beyondSq = _beyond * _beyond * _lengthSq;
        float _k = (_dr < 0f ? -1 : 1) * _dr * _dr * _sideSq;

        if ((_beyond < 0f ? -1 : 1) * _slope * _beyondSq > _k)
        {
            return (MathF.Sqrt(_sideSq + _beyondSq) * _invLengthSq) - r2;
        }

        if ((_along < 0f ? -1 : 1) * _slope * _alongSq < _k)
        {
            return (MathF.Sqrt(_sideSq + _alongSq) * _invLengthSq) - r1;
        }

        return ((MathF.Sqrt(_sideSq * _slope * _invLengthSq) + (_along * _dr)) * _invLengthSq) - r1;
    }


    public static float SmoothUnion(float a, float b, float k)
    {
        // h is 1 where a equals b and 0 once they differ by k, so the result is min(a, b) outside
        // that band; e.g. a = b = 1 and k = 0.4 give 0.9.
        float _h = MathF.Max(k - MathF.Abs(a - b), 0f) / k;
        return MathF.Min(a, b) - (_h * _h * k * 0.25f);
    }

    /// <summary>
    /// Negating both inputs and the result turns the union blend into a smooth maximum.
    /// </summary>
    public static float SmoothIntersection(float a, float b, float k) => -SmoothUnion(-a, -b, k);


    public static float EllipsoidDistance(Vector3 p, Vector3 c, Vector3 radii)
    {
        Vector3 _d = p - c;
        float _k0 = (_d / radii).Length();
        float _k1 = (_d / (radii * radii)).Length();
        // Approximate distance from the ratio of the two scaled lengths; at the centre k1 nears
        // zero, so minus the smallest radius is returned instead.
        return _k1 > 1e-06f ? _k0 * (_k0 - 1f) / _k1 : -MathF.Min(radii.X, MathF.Min(radii.Y, radii.Z));
    }


    public static float PointSegmentDistance(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 _ab = b - a;
        float _t = MathHelper.Clamp((p - a).Dot(_ab) / _ab.Dot(_ab), 0f, 1f);
        return (p - a - (_ab * _t)).Length();
    }


    public static float EllipticalTubeDistance(Vector3 p, Vector3 c, float radiusX, float radiusZ, float halfHeight, float thickness)
    {
        Vector3 _d = p - c;
        // ring is the normalised elliptic radius minus 1, zero on the ellipse; scaling by the
        // smaller radius gives an approximate distance before thickness and the height limit
        // apply.
        float _ring = MathF.Sqrt(((_d.X / radiusX) * (_d.X / radiusX)) + ((_d.Z / radiusZ) * (_d.Z / radiusZ))) - 1f;
        return MathF.Max(MathF.Abs(_ring * MathF.Min(radiusX, radiusZ)) - thickness, MathF.Abs(_d.Y) - halfHeight);
    }


    public static float OrientedBoxDistance(Vector3 p, Vector3 c, Vector3 axisX, Vector3 axisY, Vector3 halfExtents, float r)
    {
        Vector3 _d = p - c;
        Vector3 _axisZ = axisX.Cross(axisY);
        return RoundedBoxDistance(new Vector3(_d.Dot(axisX), _d.Dot(axisY), _d.Dot(_axisZ)), Vector3.Zero, halfExtents, r);
    }


    public static float CylinderDistance(Vector3 p, Vector3 a, Vector3 b, Vector3 up, float halfWidth, float thickness)
    {
        Vector3 _ab = b - a;
        float _length = _ab.Length();
        Vector3 _axis = _ab / _length;
        // Removing the part of up along the segment leaves the direction the width (halfWidth) lies along.
        Vector3 _side = (up - (_axis * up.Dot(_axis))).Normalized();
        Vector3 _third = _axis.Cross(_side);
        Vector3 _local = p - ((a + b) * 0.5f);
        return RoundedBoxDistance(
            new Vector3(_local.Dot(_side), _local.Dot(_axis), _local.Dot(_third)),
            Vector3.Zero,
            new Vector3(halfWidth, (_length * 0.5f) + thickness, thickness),
            thickness * 0.9f);
    }
}
