/*
 * Small float and vector helpers used across the game: clamping, interpolation, easing, frame-rate
 * independent damping, per-axis access and a shortest-arc rotation. Random helpers draw from one
 * Random per thread, made on first use, so threads never share generator state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

/// <summary>
///     Math helpers shared across the game.
/// </summary>
public static class MathHelper
{
    /// <summary>
    /// ThreadStatic gives each thread its own slot, and the slot starts null on every thread, so it
    /// is read only through Rng2.
    /// </summary>
    [ThreadStatic] private static Random Rng;
    /// <summary>
    /// Seeds from the tick count XOR the thread id times 7919, so threads starting in the same tick
    /// still get different sequences.
    /// </summary>
    private static Random Rng2 => Rng ??= new Random(System.Environment.TickCount ^ (Thread.CurrentThread.ManagedThreadId * 7919));


    public static float Clamp(float value, float min, float max) => MathF.Min(MathF.Max(value, min), max);

    public static float Lerp(float a, float b, float t) => a + ((b - a) * t);


    public static float SmoothStep(float edge0, float edge1, float x)
    {
        // t is where x falls between the edges, clamped to [0,1]; e.g. edges 0 and 2 with x = 0.5
        // give t = 0.25 and a result of 0.15625.
        float t = Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    public static float Fract(float value) => value - MathF.Floor(value);


    /// <summary>
    /// An empty or reversed range (a &gt;= b) returns a instead of swapping the bounds.
    /// </summary>
    public static float RandomRange(float a, float b) => a >= b ? a : a + ((float)Rng2.NextDouble() * (b - a));


    public static float RandomUnit() => (float)Rng2.NextDouble();


    public static int RandomInt(int maxExclusive) => Rng2.Next(maxExclusive);


    public static bool Chance(float chanceOfTrue) => Rng2.NextDouble() < chanceOfTrue;


    public static int RandomIndex(int maxExclusive) => Rng2.Next(maxExclusive);


    /// <summary>
    /// Blending by 1 - exp(-decay*dt) means two half steps reach the same value as one full step;
    /// e.g. decay 10 and dt 0.1 move about 63% of the way.
    /// </summary>
    public static float Damp(float current, float target, float decay, float dt) =>
        Lerp(current, target, 1f - MathF.Exp(-decay * dt));

    public static Vector3 DampVector(Vector3 current, Vector3 target, float decay, float dt) =>
        current + ((target - current) * (1f - MathF.Exp(-decay * dt)));


    public static float Square(float t) => t * t;

    public static float EaseOutQuad(float t) => 1f - ((1f - t) * (1f - t));

    public static float EaseInOutQuad(float t) => t < 0.5f ? 2f * t * t : 1f - (MathF.Pow((-2f * t) + 2f, 2f) / 2f);

    public static Vector3 LerpVector(Vector3 a, Vector3 b, float t) => a + ((b - a) * t);


    public static Vector3 MakeVector3(float x, float y, float z) => new(x, y, z);


    public static Vector3 AbsVector(Vector3 v) => new(MathF.Abs(v.X), MathF.Abs(v.Y), MathF.Abs(v.Z));

    public static Vector3 PositiveVector(Vector3 v) => new(MathF.Max(v.X, 0f), MathF.Max(v.Y, 0f), MathF.Max(v.Z, 0f));


    public static float Hypot(float x, float y) => MathF.Sqrt((x * x) + (y * y));


    public static float GetAxis(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    public static Vector3 WithAxis(Vector3 v, int axis, float value)
    {
        if (axis == 0)
        {
            v.X = value;
        }
        else if (axis == 1)
        {
            v.Y = value;
        }
        else
        {
            v.Z = value;
        }

        return v;
    }

    public static Color ToColor(Vector3 v) => new(v.X, v.Y, v.Z, 1f);

    /// <summary>Shortest-arc quaternion taking the unit vector <paramref name="from" /> onto <paramref name="to" />.</summary>
    public static Quaternion RotationBetween(Vector3 from, Vector3 to)
    {
        from = from.Normalized();
        to = to.Normalized();
        float d = from.Dot(to);
        // Nearly opposite vectors have no single rotation axis, so a half turn is made about an
        // axis perpendicular to from, built with Right unless from is close to the X axis, where
        // Up is used.
        if (d < -0.9999f)
        {
            Vector3 axis = MathF.Abs(from.X) < 0.9f ? from.Cross(Vector3.Right).Normalized() : from.Cross(Vector3.Up).Normalized();
            return new Quaternion(axis, MathF.PI);
        }

        if (d > 0.9999f)
        {
            return Quaternion.Identity;
        }

        Vector3 c = from.Cross(to);
        return new Quaternion(c.X, c.Y, c.Z, 1f + d).Normalized();
    }
}
