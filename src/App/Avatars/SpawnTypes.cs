/*
 * Plain data with no behaviour: a spawned node's motion state and lifetime, and raw mesh arrays
 * with their index groups.
 */
using Godot;

namespace App.Avatars;

public sealed class NodeRecord
{
    public Node3D Node;
    public Vector3 Position;
    public Vector3 Velocity;
    public bool IsActive;
    public float Lifetime;
}

public sealed class MeshData
{
    public Vector3[] Positions;
    public Vector3[] SurfaceNormals;
    public Vector3[] Tangents;
    public Vector2[] TextureCoords;
    public System.Collections.Generic.List<int>[] IndexGroups;
}
