/*
 * A mutable per-vehicle record: scene anchor, durability starting at 100, tier, paint, alive and
 * flipped flags, and velocity.
 */
using Godot;

namespace App.Avatars;

public sealed class VehicleInfo
{
    public Node3D Anchor;

    public float Durability = 100f;

    public int Tier;

    public Material Paint;

    public bool IsAlive;

    public bool IsFlipped;

    public Vector3 Velocity;
}
