/*
 * Plain record of one projectile's visual node, position, velocity and lifetime.
 */
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

public sealed class Bullet
{
    public Node3D Visual;

    public Vector3 Position;

    public Vector3 Velocity;

    public float Lifetime;
}
