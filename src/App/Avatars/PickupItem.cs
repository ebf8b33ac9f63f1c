/*
 * Pickup record holding a node, kind, count and position, plus a Timer that starts at a random
 * value between 0 and 6.
 */
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

public sealed class PickupItem
{
    public Node3D Body;

    public PickupKind Kind;

    public int Count;

    public Vector3 Position;

    public float Timer = MathHelper.RandomRange(0f, 6f);
}
