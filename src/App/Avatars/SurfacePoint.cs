/*
 * Plain mutable value holding a surface position, the normal it faces and its Surface material
 * kind.
 */
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

/// <summary>
///     A point on a surface: where it is, which way it faces and what it is made of.
/// </summary>
public struct SurfacePoint(Vector3 position, Vector3 normal, Surface kind)
{
    public Vector3 Position = position;
    public Vector3 Normal = normal;
    public Surface Kind = kind;
}
