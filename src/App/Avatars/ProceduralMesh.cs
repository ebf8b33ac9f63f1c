/*
 * Builds triangle meshes in code. MeshBuilder gathers per-vertex positions, normals, UVs and
 * optional colours plus a triangle index list, then Build feeds them through a SurfaceTool into an
 * ArrayMesh. PrimitiveMeshes writes shapes into a builder: it either makes a fresh builder per
 * mesh (box, tube, quad, extrusion, heightfield) or appends a transformed box or an existing mesh
 * into a shared builder, so several pieces end up in one mesh. Every index a shape writes is
 * offset from the builder's vertex count at that moment, so appends must run in order and Build is
 * called once they are all done.
 */
using Godot;
using System.Collections.Generic;

namespace App.Avatars;

public sealed class MeshBuilder
{
    /// <summary>
    /// The lists are public and filled in step: AddVertex appends to the first three together,
    /// while Colors is filled only by callers, and Build uses it only when it holds exactly one
    /// entry per vertex.
    /// </summary>
    public readonly List<Vector3> Vertices = [];
    public readonly List<Vector3> Normals = [];
    public readonly List<Vector2> Uvs = [];
    public readonly List<Color> Colors = [];
    public readonly List<int> Indices = [];

    public int AddVertex(Vector3 position, Vector3 normal, Vector2 uv)
    {
        Vertices.Add(position);
        Normals.Add(normal);
        Uvs.Add(uv);
        // Returns the new vertex's index, which callers then pass to AddTriangle.
        return Vertices.Count - 1;
    }

    public void AddTriangle(int a, int b, int c)
    {
        // The last two corners are stored swapped, so a triangle given as (0, 1, 2) is stored as
        // 0, 2, 1; code that writes Indices directly, as AppendMesh does, gets no such swap.
        Indices.Add(a);
        Indices.Add(c);
        Indices.Add(b);
    }

    public ArrayMesh Build(Material material = null, bool generateTangents = true)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // A partly filled Colors list is ignored entirely rather than applied to only some
        // vertices.
        bool hasColors = Colors.Count == Vertices.Count;
        for (int i = 0; i < Vertices.Count; i++)
        {
            // SurfaceTool holds attributes as pending state that the next AddVertex captures, so
            // each setter must come before AddVertex.
            st.SetNormal(Normals[i]);
            st.SetUV(Uvs[i]);
            if (hasColors)
                st.SetColor(Colors[i]);
            st.AddVertex(Vertices[i]);
        }

        foreach (int index in Indices)
            st.AddIndex(index);

        // Tangent generation works from the normals and UVs that every vertex here carries; it is
        // skipped for an empty builder.
        if (generateTangents && Vertices.Count > 0)
            st.GenerateTangents();
        if (material != null)
            st.SetMaterial(material);

        return st.Commit();
    }
}

public static class PrimitiveMeshes
{
    /// <summary>
    /// Each face's outward normal paired with two axes that span the face; corners are placed along
    /// u and v from the face centre.
    /// </summary>
    private static readonly (Vector3 normal, Vector3 uAxis, Vector3 vAxis)[] BoxFaces =
    [
        (new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0)),
        (new Vector3(0, 0, -1), new Vector3(-1, 0, 0), new Vector3(0, 1, 0)),
        (new Vector3(1, 0, 0), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
        (new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0)),
        (new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, -1)),
        (new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1)),
    ];

    /// <summary>
    /// Corners in order around a face, so the two triangles (0, 1, 2) and (0, 2, 3) cover it.
    /// </summary>
    private static readonly (float u, float v)[] BoxCorners =
    [
        (-1, -1), (1, -1), (1, 1), (-1, 1),
    ];

    public static ArrayMesh CreateBox(float sizeX, float sizeY, float sizeZ, Material material, float uvSize = 1, bool uvPerFace = false)
    {
        var builder = new MeshBuilder();
        AppendBox(builder, sizeX, sizeY, sizeZ, uvSize, Transform3D.Identity, uvPerFace);
        return builder.Build(material);
    }

    public static void AppendBox(
        MeshBuilder builder,
        float sizeX,
        float sizeY,
        float sizeZ,
        float uvSize,
        Transform3D transform,
        bool uvPerFace = false)
    {
        // Example: a 2 x 4 x 6 box has half size (1, 2, 3); for the +Z face halfU is 1, halfV is 2
        // and the centre is (0, 0, 3), so corner (-1, -1) lands at (-1, -2, 3).
        var halfSize = new Vector3(sizeX, sizeY, sizeZ) / 2;
        // Normals are multiplied by the inverse transpose so they stay perpendicular to faces
        // under non-uniform scale; Normalized then restores unit length.
        var normalTransform = transform.Basis.Inverse().Transposed();

        foreach (var (normal, uAxis, vAxis) in BoxFaces)
        {
            float halfU = Mathf.Abs(uAxis.Dot(halfSize));
            float halfV = Mathf.Abs(vAxis.Dot(halfSize));
            var center = normal * Mathf.Abs(normal.Dot(halfSize));

            var worldNormal = (normalTransform * normal).Normalized();
            int firstIndex = builder.Vertices.Count;

            foreach (var (u, v) in BoxCorners)
            {
                var localPosition = center + uAxis * (u * halfU) + vAxis * (v * halfV);
                // Per-face UVs span 0 to 1 on each face; otherwise a UV is the distance along the
                // face divided by uvSize, so the texture tiles at a fixed world size. V is flipped
                // in both cases: on the +Z face above with uvSize 1, corner (-1, -1) gets UV (0,
                // 4).
                var uv = uvPerFace
                    ? new Vector2((u + 1) / 2, (1 - v) / 2)
                    : new Vector2((u * halfU + halfU) / uvSize, (halfV - v * halfV) / uvSize);
                builder.AddVertex(transform * localPosition, worldNormal, uv);
            }

            builder.AddTriangle(firstIndex, firstIndex + 1, firstIndex + 2);
            builder.AddTriangle(firstIndex, firstIndex + 2, firstIndex + 3);
        }
    }

    public static void AppendMesh(MeshBuilder builder, Mesh source, Transform3D transform)
    {
        // Every surface is merged into the one builder, so per-surface materials of the source are
        // not carried over.
        for (int s = 0; s < source.GetSurfaceCount(); s++)
        {
            var arrays = source.SurfaceGetArrays(s);
            var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var norms = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            var uvs = arrays[(int)Mesh.ArrayType.TexUV];
            var uvArray = uvs.VariantType == Variant.Type.Nil ? null : uvs.AsVector2Array();
            var indicesVariant = arrays[(int)Mesh.ArrayType.Index];
            // A surface without an index array is treated below as a plain triangle list with
            // indices 0, 1, 2 and so on.
            var indices = indicesVariant.VariantType == Variant.Type.Nil ? null : indicesVariant.AsInt32Array();

            var normalTransform = transform.Basis.Inverse().Transposed();
            // A negative determinant means the transform mirrors the geometry, which reverses
            // winding; the last two indices of each triangle are then swapped so the same side
            // still faces out.
            bool mirrored = transform.Basis.Determinant() < 0;
            int firstVertex = builder.Vertices.Count;

            for (int i = 0; i < verts.Length; i++)
            {
                // Normals or UVs whose count differs from the vertex count are replaced by Up or
                // zero for every vertex, and no colours are added for these vertices.
                builder.AddVertex(
                    transform * verts[i],
                    norms.Length == verts.Length ? (normalTransform * norms[i]).Normalized() : Vector3.Up,
                    uvArray != null && uvArray.Length == verts.Length ? uvArray[i] : Vector2.Zero);
            }

            if (indices == null || indices.Length == 0)
            {
                indices = new int[verts.Length];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = i;
            }
            // Indices are offset by the vertex count from before the append and written straight
            // into Indices without AddTriangle's swap, keeping the source's winding; one or two
            // trailing indices that don't make a full triangle are dropped.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                builder.Indices.Add(firstVertex + indices[i]);
                if (mirrored)
                {
                    builder.Indices.Add(firstVertex + indices[i + 2]);
                    builder.Indices.Add(firstVertex + indices[i + 1]);
                }
                else
                {
                    builder.Indices.Add(firstVertex + indices[i + 1]);
                    builder.Indices.Add(firstVertex + indices[i + 2]);
                }
            }
        }
    }

    /// <summary>
    /// Builds a hollow tube around the Y axis, centred on the origin, with outer and inner walls
    /// plus a ring-shaped cap at each end. segments must be positive, since each vertex's angle is
    /// i / segments of a full turn.
    /// </summary>
    public static ArrayMesh CreateCylinder(float innerRadius, float outerRadius, float height, int segments)
    {
        var builder = new MeshBuilder();
        float halfHeight = height / 2;

        for (int side = 0; side < 2; side++)
        {
            float radius = side == 0 ? outerRadius : innerRadius;
            // The inner wall's normals point toward the axis.
            float normalSign = side == 0 ? 1 : -1;
            int start = builder.Vertices.Count;
            // Runs to segments inclusive, repeating the first column at a full turn so U reaches 1
            // at the seam instead of wrapping back to 0. Each step adds a top vertex and then a
            // bottom one, so tops sit at even offsets and bottoms at odd ones.
            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)i / segments * Mathf.Tau;
                var direction = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                builder.AddVertex(direction * radius + new Vector3(0, halfHeight, 0), direction * normalSign, new Vector2((float)i / segments, 0));
                builder.AddVertex(direction * radius - new Vector3(0, halfHeight, 0), direction * normalSign, new Vector2((float)i / segments, 1));
            }
            for (int i = 0; i < segments; i++)
            {
                int index = start + i * 2;
                int next = index + 2;
                // The inner wall is wound opposite to the outer one, so each faces the side its
                // normal points to.
                if (side == 0)
                {
                    builder.AddTriangle(index + 1, next + 1, next);
                    builder.AddTriangle(index + 1, next, index);
                }
                else
                {
                    builder.AddTriangle(index + 1, next, next + 1);
                    builder.AddTriangle(index + 1, index, next);
                }
            }
        }

        for (int cap = 0; cap < 2; cap++)
        {
            float offsetY = cap == 0 ? halfHeight : -halfHeight;
            var normal = new Vector3(0, cap == 0 ? 1 : -1, 0);
            int start = builder.Vertices.Count;
            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)i / segments * Mathf.Tau;
                var direction = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                // Cap UVs map the ring onto a disc around (0.5, 0.5): the outer edge sits at
                // radius 0.5 and the inner edge is scaled by innerRadius / outerRadius, so with
                // radii 1 and 2 the inner ring sits at radius 0.25.
                builder.AddVertex(direction * outerRadius + new Vector3(0, offsetY, 0), normal, new Vector2(direction.X, direction.Z) * 0.5f + new Vector2(0.5f, 0.5f));
                builder.AddVertex(direction * innerRadius + new Vector3(0, offsetY, 0), normal, new Vector2(direction.X, direction.Z) * (0.5f * innerRadius / outerRadius) + new Vector2(0.5f, 0.5f));
            }
            for (int i = 0; i < segments; i++)
            {
                int index = start + i * 2;
                int next = index + 2;
                // Top and bottom caps are wound in opposite directions because their normals point
                // opposite ways.
                if (cap == 0)
                {
                    builder.AddTriangle(index, next, next + 1);
                    builder.AddTriangle(index, next + 1, index + 1);
                }
                else
                {
                    builder.AddTriangle(index, next + 1, next);
                    builder.AddTriangle(index, index + 1, next + 1);
                }
            }
        }

        // Built with no material, so the caller must assign one elsewhere.
        return builder.Build();
    }

    /// <summary>
    /// Flat rectangle in the XZ plane at y 0, facing up and centred on the origin. UVs run from 0
    /// at the -X, -Z corner up to size divided by uvSize, so a 4 x 2 quad with uvSize 2 gets UVs up
    /// to (2, 1).
    /// </summary>
    public static ArrayMesh CreateQuad(float width, float depth, float uvSize, Material material)
    {
        var builder = new MeshBuilder();
        float halfW = width / 2;
        float halfD = depth / 2;
        var upNormal = Vector3.Up;

        builder.AddVertex(new Vector3(-halfW, 0, halfD), upNormal, new Vector2(0, depth / uvSize));
        builder.AddVertex(new Vector3(halfW, 0, halfD), upNormal, new Vector2(width / uvSize, depth / uvSize));
        builder.AddVertex(new Vector3(halfW, 0, -halfD), upNormal, new Vector2(width / uvSize, 0));
        builder.AddVertex(new Vector3(-halfW, 0, -halfD), upNormal, new Vector2(0, 0));

        builder.AddTriangle(0, 1, 2);
        builder.AddTriangle(0, 2, 3);

        return builder.Build(material);
    }

    /// <summary>
    /// Extrudes a closed 2D outline in XY along Z to thickness size, centred on z 0. Each edge
    /// becomes one side quad, including the edge from the last point back to the first, and there
    /// is a cap at each end.
    /// </summary>
    public static ArrayMesh CreateExtrusion(Vector2[] pathPoints, float size, float uvSize, Material material)
    {
        var builder = new MeshBuilder();
        float depthStart = -size / 2;
        float depthEnd = size / 2;
        float uvAccum = 0;

        for (int i = 0; i < pathPoints.Length; i++)
        {
            var p1 = pathPoints[i];
            var p2 = pathPoints[(i + 1) % pathPoints.Length];

            var diff = p2 - p1;
            float faceLength = diff.Length();
            // The normal is the edge direction turned a quarter turn clockwise, which points
            // outward when the outline runs counter-clockwise; for example, the edge (0, 0) to (1,
            // 0) gives normal (0, -1, 0).
            var normal = new Vector3(diff.Y, -diff.X, 0).Normalized();

            int baseIdx = builder.Vertices.Count;

            var faceVertices = new[]
            {
                new Vector3(p1.X, p1.Y, depthStart),
                new Vector3(p2.X, p2.Y, depthStart),
                new Vector3(p2.X, p2.Y, depthEnd),
                new Vector3(p1.X, p1.Y, depthEnd),
            };

            // U carries on from the total length of the earlier edges, so the texture runs around
            // the outline without a jump between faces; V is the depth coordinate from -size/2 to
            // size/2, and both are divided by uvSize.
            float[] uOffsets = [uvAccum, uvAccum + faceLength, uvAccum + faceLength, uvAccum];
            float[] vOffsets = [depthStart, depthStart, depthEnd, depthEnd];

            for (int j = 0; j < 4; j++)
            {
                builder.AddVertex(
                    faceVertices[j],
                    normal,
                    new Vector2(uOffsets[j] / uvSize, vOffsets[j] / uvSize));
            }

            builder.AddTriangle(baseIdx, baseIdx + 1, baseIdx + 2);
            builder.AddTriangle(baseIdx, baseIdx + 2, baseIdx + 3);

            uvAccum += faceLength;
        }

        // The +Z cap is written first, then the -Z cap, each with its own copy of the outline
        // vertices so it can carry a flat normal.
        foreach (var (z, zNormal) in new[] { (depthEnd, 1.0f), (depthStart, -1.0f) })
        {
            int capStart = builder.Vertices.Count;
            foreach (var point in pathPoints)
            {
                builder.AddVertex(
                    new Vector3(point.X, point.Y, z),
                    new Vector3(0, 0, zNormal),
                    new Vector2(point.X / uvSize, -point.Y / uvSize));
            }

            // Caps are fanned from the first point, giving n - 2 triangles for n points; this
            // covers the outline exactly when it is convex, and an outline of fewer than three
            // points gets no cap triangles.
            for (int i = 1; i < pathPoints.Length - 1; i++)
            {
                if (zNormal > 0)
                    builder.AddTriangle(capStart, capStart + i, capStart + i + 1);
                else
                    builder.AddTriangle(capStart, capStart + i + 1, capStart + i);
            }
        }

        return builder.Build(material);
    }

    /// <summary>
    /// Builds a square terrain grid, size by size in XZ, with (subdivisions + 1) squared vertices
    /// centred on offset; heightFunc gives the height at each vertex's world X and Z.
    /// </summary>
    public static ArrayMesh CreateHeightfield(float size, int subdivisions, float uvScale, Vector2 offset, System.Func<float, float, float> heightFunc, Material material)
    {
        var builder = new MeshBuilder();
        float step = size / subdivisions;
        float halfSize = -size / 2;

        for (int z = 0; z <= subdivisions; z++)
        {
            for (int x = 0; x <= subdivisions; x++)
            {
                float posX = halfSize + x * step + offset.X;
                // Positions and UVs use world coordinates including offset, so neighbouring tiles
                // built with adjacent offsets agree on heights, normals and texture placement
                // along shared edges.
                float posZ = halfSize + z * step + offset.Y;
                float y = heightFunc(posX, posZ);
                // Normals come from central differences taken half a cell either side: (-hR,
                // 2*eps, -hD) is proportional to (-dh/dx, 1, -dh/dz). Flat ground gives straight
                // up, and a height equal to x gives hR = 2*eps, tilting the normal 45 degrees
                // toward -X. heightFunc runs five times per vertex.
                float eps = step * 0.5f;
                float hR = heightFunc(posX + eps, posZ) - heightFunc(posX - eps, posZ);
                float hD = heightFunc(posX, posZ + eps) - heightFunc(posX, posZ - eps);
                var normal = new Vector3(-hR, 2.0f * eps, -hD).Normalized();
                builder.AddVertex(new Vector3(posX, y, posZ), normal, new Vector2(posX / uvScale, posZ / uvScale));
            }
        }

        // Vertices are stored row by row with stride subdivisions + 1, and each cell becomes two
        // triangles; with subdivisions 2 the stride is 3 and the first cell uses vertices 0, 1, 3
        // and 4.
        int stride = subdivisions + 1;
        for (int z = 0; z < subdivisions; z++)
        {
            for (int x = 0; x < subdivisions; x++)
            {
                int topLeft = z * stride + x;
                int topRight = topLeft + 1;
                int bottomLeft = topLeft + stride;
                int bottomRight = bottomLeft + 1;
                builder.AddTriangle(topLeft, bottomLeft, topRight);
                builder.AddTriangle(topRight, bottomLeft, bottomRight);
            }
        }

        return builder.Build(material);
    }
}
