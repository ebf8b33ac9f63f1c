/*
 * Samples a signed distance function on a regular grid, places one vertex inside each grid cell
 * whose corners change sign, and joins the vertices of the four cells around every sign-changing
 * grid edge into a quad. Generate runs in stages that must keep their order: sampling with coarse
 * skipping, vertex placement, quad building, per-vertex normals, shading tints and UVs, then
 * sorting triangles into groups by their centre. ToSkinnedMesh and ToMesh turn each non-empty
 * group into one surface of a Godot ArrayMesh, renumbering global vertex indices per surface. The
 * sdf and tint callbacks are called from parallel loops, so they must allow concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace App.Avatars;

public static class SurfaceNets
{
    /// <summary>
    /// Corner index bits select the offset: bit 0 is x, bit 1 is y, bit 2 is z, so corner 5 (binary
    /// 101) is (1, 0, 1).
    /// </summary>
    private static readonly (int, int, int)[] CornerOffsets = {
        ( 0, 0, 0 ), ( 1, 0, 0 ), ( 0, 1, 0 ), ( 1, 1, 0 ), ( 0, 0, 1 ), ( 1, 0, 1 ), ( 0, 1, 1 ), ( 1, 1, 1 ),
    };

    /// <summary>
    /// Each pair joins two corners whose indices differ in one bit, giving the 12 cube edges: the
    /// first four run along x, the next four along y, the last four along z.
    /// </summary>
    private static readonly (int, int)[] CubeEdges = {
        ( 0, 1 ), ( 2, 3 ), ( 4, 5 ), ( 6, 7 ), ( 0, 2 ), ( 1, 3 ), ( 4, 6 ), ( 5, 7 ), ( 0, 4 ), ( 1, 5 ),
        ( 2, 6 ), ( 3, 7 ),
    };

    /// <summary>
    /// min and max bound the sampled box and cellSize is the grid spacing; negative sdf values
    /// count as inside. The returned MeshData keeps the tints in its Tangents field, and
    /// IndexGroups holds groupCount index lists; groupCount must be at least 1 or the clamp on
    /// group numbers throws.
    /// </summary>
    public static MeshData Generate( Godot.Vector3 min, Godot.Vector3 max, float cellSize, int groupCount, float uvScale, float ambientStrength,
        Func<Vector3, float> sdf,
        Func<Vector3, int> groupFunc,
        Func<Vector3, Vector3, Vector3> tintFunc )
    {
        const int chunkSize = 6;

        // Sample counts round up and add one, so with min.X 0, max.X 10.5 and cellSize 1 there are
        // 12 samples along X and the grid can reach past max.
        var sizeX = (int)MathF.Ceiling( ( max.X - min.X ) / cellSize ) + 1;
        var sizeY = (int)MathF.Ceiling( ( max.Y - min.Y ) / cellSize ) + 1;
        var sizeZ = (int)MathF.Ceiling( ( max.Z - min.Z ) / cellSize ) + 1;

        float[] samples = new float[sizeX * sizeY * sizeZ];
        // With cellSize 1 the chunk threshold is about 9.27 and the block threshold about 5.64; a
        // region whose centre value is farther from zero than this is treated as holding no
        // surface.
        float surfaceThreshold = 6f * cellSize * 0.866f * 1.4f + cellSize * 2f;
        float fineThreshold = 3f * cellSize * 0.866f * 1.4f + cellSize * 2f;

        int chunkCountX = ( sizeX + chunkSize - 1 ) / chunkSize;
        int chunkCountY = ( sizeY + chunkSize - 1 ) / chunkSize;
        int chunkCountZ = ( sizeZ + chunkSize - 1 ) / chunkSize;
        bool[] chunkFilled =
            new bool[chunkCountX * chunkCountY * chunkCountZ];
        // Each iteration writes only the samples and flags of its own chunks, so no two iterations
        // write the same slot.
        Parallel.For( 0, chunkCountZ, cz => {
            for ( int cy = 0; cy < chunkCountY; cy++ ) {
                for ( int cx = 0; cx < chunkCountX; cx++ ) {
                    int startX = cx * chunkSize;
                    int startY = cy * chunkSize;
                    int startZ = cz * chunkSize;
                    int endX = Math.Min( sizeX, startX + chunkSize );
                    int endY = Math.Min( sizeY, startY + chunkSize );
                    int endZ = Math.Min( sizeZ, startZ + chunkSize );
                    // Adding start and end - 1 and halving gives the point midway between the
                    // chunk's first and last sample, e.g. startX 6 and endX 12 give 8.5 cells from
                    // min.
                    float chunkValue = sdf.Invoke( min + new Godot.Vector3( startX + endX - 1, startY + endY - 1, startZ + endZ - 1 ) * ( cellSize * 0.5f ) );
                    bool filled = Math.Abs( chunkValue ) > surfaceThreshold;
                    chunkFilled[( cz * chunkCountY + cy ) * chunkCountX + cx] = filled;
                    // A far chunk copies one value into all its samples, so they share one sign
                    // and yield no crossings; its cells are also skipped later through
                    // IsCellInChunk.
                    if ( filled ) {
                        for ( int sz = startZ; sz < endZ; sz++ ) {
                            for ( int sy = startY; sy < endY; sy++ ) {
                                int rowStart = ( sz * sizeY + sy ) * sizeX;
                                for ( int sx = startX; sx < endX; sx++ ) {
                                    samples[rowStart + sx] = chunkValue;
                                }
                            }
                        }
                    } else {
                        // Near chunks are split into blocks of up to 3 samples per side; a block
                        // far enough from the surface copies its centre value, and only the rest
                        // cost one sdf call per sample.
                        for ( int blockZ = startZ; blockZ < endZ; blockZ += 3 ) {
                            int blockEndZ = Math.Min( endZ, blockZ + 3 );
                            for ( int blockY = startY; blockY < endY; blockY += 3 ) {
                                int blockEndY = Math.Min( endY, blockY + 3 );
                                for ( int blockX = startX; blockX < endX; blockX += 3 ) {
                                    int blockEndX = Math.Min( endX, blockX + 3 );
                                    float blockValue = sdf.Invoke( min + new Godot.Vector3( blockX + blockEndX - 1, blockY + blockEndY - 1, blockZ + blockEndZ - 1 ) * ( cellSize * 0.5f ) );
                                    bool blockFilled = Math.Abs( blockValue ) > fineThreshold;
                                    for ( int sz = blockZ; sz < blockEndZ; sz++ ) {
                                        for ( int sy = blockY; sy < blockEndY; sy++ ) {
                                            int rowStart = ( sz * sizeY + sy ) * sizeX;
                                            for ( int sx = blockX; sx < blockEndX; sx++ ) {
                                                samples[rowStart + sx] = blockFilled
                                                    ? blockValue
                                                    : sdf.Invoke( min + new Godot.Vector3( sx, sy, sz ) * cellSize );
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } );

        // A cell spans samples x to x + 1, so only cells with local index 0 to 4 lie wholly inside
        // a 6-sample chunk; the cell at local index 5 reaches into the next chunk and is processed
        // even when its own chunk is filled.
        bool IsCellInChunk( int x, int y, int z ) => x % chunkSize < 5 && y % chunkSize < 5 && z % chunkSize < 5 &&
                                               chunkFilled[z / chunkSize * chunkCountY * chunkCountX + y / chunkSize * chunkCountX + x / chunkSize];

        float GetSample( int x, int y, int z ) => samples[z * sizeY * sizeX + y * sizeX + x];

        // Cells are one fewer than samples per axis; -1 in cellVertexIndex marks a cell without a
        // vertex, which AddQuad uses to drop quads.
        int cellCount = ( sizeY - 1 ) * ( sizeZ - 1 ) * ( sizeX - 1 );
        int[] cellVertexIndex = new int[cellCount];
        Array.Fill( cellVertexIndex, -1 );
        int GetVertexIndex( int x, int y, int z ) => cellVertexIndex[z * ( sizeY - 1 ) * ( sizeX - 1 ) + y * ( sizeX - 1 ) + x];

        List<Vector3> vertices = new();
        var indices = new List<int>();

        // axis 0, 1 or 2 is the direction of the grid edge the quad crosses, and sign is +1 when
        // the lower sample of that edge is inside.
        void AddQuad( int v0, int v1, int v2, int v3, int axis, float sign )
        {
            // A cell lacks a vertex when IsCellInChunk skipped it; the whole quad is then dropped.
            if ( v0 < 0 || v1 < 0 || v2 < 0 || v3 < 0 ) {
                return;
            }

            // The cross product's component picked by GetAxis for this axis, times sign, decides
            // whether v0, v1, v2 already wind the right way; otherwise both triangles are emitted
            // in reversed order.
            if ( MathHelper.GetAxis( ( vertices[v1] - vertices[v0] ).Cross( vertices[v2] - vertices[v0] ), axis ) * sign >= 0f ) {
                indices.Add( v0 );
                indices.Add( v1 );
                indices.Add( v2 );
                indices.Add( v0 );
                indices.Add( v2 );
                indices.Add( v3 );
            } else {
                indices.Add( v0 );
                indices.Add( v2 );
                indices.Add( v1 );
                indices.Add( v0 );
                indices.Add( v3 );
                indices.Add( v2 );
            }
        }

        for ( int z = 0; z < sizeZ - 1; z++ ) {
            for ( int y = 0; y < sizeY - 1; y++ ) {
                for ( int x = 0; x < sizeX - 1; x++ ) {
                    if ( IsCellInChunk( x, y, z ) ) {
                        continue;
                    }

                    int insideCount = 0;
                    float[] cornerValues = new float[8];
                    for ( int index = 0; index < 8; index++ ) {
                        var ( dx, dy, dz ) = CornerOffsets[index];
                        cornerValues[index] = GetSample( x + dx, y + dy, z + dz );
                        if ( cornerValues[index] < 0f ) {
                            insideCount++;
                        }
                    }

                    // All corners on one side means no surface passes through this cell.
                    if ( insideCount == 0 || insideCount == 8 ) {
                        continue;
                    }

                    Godot.Vector3 crossingSum = Vector3.Zero;
                    float crossingCount = 0f;
                    // Only edges whose two ends differ in sign hold a crossing.
                    foreach ( var ( cornerA, cornerB ) in CubeEdges ) {
                        if ( cornerValues[cornerA] < 0f == cornerValues[cornerB] < 0f ) {
                            continue;
                        }

                        // t is where linear interpolation between the corner values reaches zero:
                        // values -0.2 and 0.6 give t = -0.2 / -0.8 = 0.25, a quarter of the way
                        // from cornerA. One value is negative and the other is not, so the divisor
                        // is never zero.
                        float t = cornerValues[cornerA] / ( cornerValues[cornerA] - cornerValues[cornerB] );
                        Godot.Vector3 pointA =
                            new( CornerOffsets[cornerA].Item1, CornerOffsets[cornerA].Item2, CornerOffsets[cornerA].Item3 );
                        Godot.Vector3 pointB =
                            new( CornerOffsets[cornerB].Item1, CornerOffsets[cornerB].Item2, CornerOffsets[cornerB].Item3 );
                        crossingSum += pointA + ( pointB - pointA ) * t;
                        crossingCount++;
                    }

                    // The vertex is the mean of the crossing points in the cell's unit cube, moved
                    // to world space; crossingCount is at least 1 because a mixed cell always has
                    // a sign-changing edge.
                    Godot.Vector3 vertex = min + ( new Godot.Vector3( x, y, z ) + crossingSum / crossingCount ) * cellSize;
                    cellVertexIndex[z * ( sizeY - 1 ) * ( sizeX - 1 ) + y * ( sizeX - 1 ) + x] = vertices.Count;
                    vertices.Add( vertex );
                }
            }
        }

        // Every sample is compared with its +x, +y and +z neighbours; a sign change on that grid
        // edge yields a quad joining the four cells that share the edge.
        for ( int z = 0; z < sizeZ; z++ ) {
            for ( int y = 0; y < sizeY; y++ ) {
                for ( int x = 0; x < sizeX; x++ ) {
                    if ( IsCellInChunk( x, y, z ) ) {
                        continue;
                    }

                    float value = GetSample( x, y, z );
                    // The four cells around an x edge at (x, y, z) are (x, y-1..y, z-1..z), so y
                    // and z must be at least 1 and below the last sample for all four to exist;
                    // the y and z checks below follow the same pattern.
                    if ( x < sizeX - 1 && y >= 1 && z >= 1 && y < sizeY - 1 && z < sizeZ - 1 ) {
                        float nextX = GetSample( x + 1, y, z );
                        if ( value < 0f != nextX < 0f ) {
                            AddQuad( GetVertexIndex( x, y - 1, z - 1 ), GetVertexIndex( x, y, z - 1 ), GetVertexIndex( x, y, z ),
                                GetVertexIndex( x, y - 1, z ), 0, value < 0f ? 1 : -1 );
                        }
                    }

                    if ( y < sizeY - 1 && x >= 1 && z >= 1 && x < sizeX - 1 && z < sizeZ - 1 ) {
                        float nextY = GetSample( x, y + 1, z );
                        if ( value < 0f != nextY < 0f ) {
                            AddQuad( GetVertexIndex( x - 1, y, z - 1 ), GetVertexIndex( x, y, z - 1 ), GetVertexIndex( x, y, z ),
                                GetVertexIndex( x - 1, y, z ),
                                1, value < 0f ? 1 : -1 );
                        }
                    }

                    if ( z < sizeZ - 1 && x >= 1 && y >= 1 && x < sizeX - 1 && y < sizeY - 1 ) {
                        float nextZ = GetSample( x, y, z + 1 );
                        if ( value < 0f != nextZ < 0f ) {
                            AddQuad( GetVertexIndex( x - 1, y - 1, z ), GetVertexIndex( x, y - 1, z ), GetVertexIndex( x, y, z ),
                                GetVertexIndex( x - 1, y, z ),
                                2, value < 0f ? 1 : -1 );
                        }
                    }
                }
            }
        }

        int vertexCount = vertices.Count;
        Godot.Vector3[] positions = vertices.ToArray();
        Godot.Vector3[] normals = new Godot.Vector3[vertexCount];
        Godot.Vector3[] tints = new Godot.Vector3[vertexCount];
        Godot.Vector2[] uvs = new Godot.Vector2[vertexCount];
        // Central differences reaching half a cell each side give the gradient, whose direction is
        // the normal.
        float epsilon = cellSize * ( 1f / 2 );
        Parallel.For( 0, vertexCount, i => {
            Godot.Vector3 position = positions[i];
            Godot.Vector3 gradient = new(
                sdf.Invoke( position + new Godot.Vector3( epsilon, 0f, 0f ) ) -
                sdf.Invoke( position - new Godot.Vector3( epsilon, 0f, 0f ) ),
                sdf.Invoke( position + new Godot.Vector3( 0f, epsilon, 0f ) ) -
                sdf.Invoke( position - new Godot.Vector3( 0f, epsilon, 0f ) ),
                sdf.Invoke( position + new Godot.Vector3( 0f, 0f, epsilon ) ) -
                sdf.Invoke( position - new Godot.Vector3( 0f, 0f, epsilon ) )
            );
            // A gradient of near-zero length falls back to Up instead of being normalised.
            Godot.Vector3 normal = gradient.Length() > 1e-8f ? gradient.Normalized() : Godot.Vector3.Up;
            normals[i] = normal;
            float occlusion = 0f;
            float weight = 1f;
            // Four probes along the normal at 0.011 to 0.044 with weights 1, 0.7, 0.49 and 0.343
            // add up how far the field stays below each probe distance; for an exact distance
            // field with nothing nearby each term is zero, while nearby geometry lowers sdf and
            // raises occlusion.
            for ( int step = 1; step <= 4; step++ ) {
                float distance = 0.011f * step;
                occlusion += ( distance - sdf.Invoke( position + normal * distance ) ) * weight;
                weight *= 0.7f;
            }

            // The occlusion factor is clamped to [0.38, 1] and blended by ambientStrength:
            // occlusion 0.02 gives 1 - 0.22 = 0.78, and with ambientStrength 0.5 the shade is 1 -
            // 0.22 * 0.5 = 0.89; ambientStrength 0 always gives 1.
            float shade = 1f - (1f - MathHelper.Clamp( 1f - occlusion * 11f, 0.38f, 1f )) * ambientStrength;
            tints[i] = tintFunc.Invoke( position, normal ) * shade;
            // UVs are projected onto the plane facing the normal's largest component; ties prefer
            // X, then Y.
            Godot.Vector3 absNormal = MathHelper.AbsVector( normal );
            if ( absNormal.X >= absNormal.Y && absNormal.X >= absNormal.Z ) {
                uvs[i] = new Godot.Vector2( position.Z * uvScale, -position.Y * uvScale );
            } else if ( absNormal.Y >= absNormal.Z ) {
                uvs[i] = new Godot.Vector2( position.X * uvScale, position.Z * uvScale );
            } else {
                uvs[i] = new Godot.Vector2( position.X * uvScale, -position.Y * uvScale );
            }
        } );

        var groups = new List<int>[groupCount];
        for ( int i = 0; i < groupCount; i++ ) {
            groups[i] = new List<int>();
        }

        // Each triangle goes wholly to the group groupFunc picks at its centroid, with
        // out-of-range numbers clamped to the first or last group. Vertices are shared between
        // groups, so every group indexes the full positions array.
        for ( int index = 0; index + 2 < indices.Count; index += 3 ) {
            int i0 = indices[index];
            int i1 = indices[index + 1];
            int i2 = indices[index + 2];
            Godot.Vector3 center = ( positions[i0] + positions[i1] + positions[i2]) / 3f;
            int group = Math.Clamp( groupFunc.Invoke( center ), 0, groupCount - 1 );
            groups[group].Add( i0 );
            groups[group].Add( i1 );
            groups[group].Add( i2 );
        }

        return new MeshData {
            Positions = positions,
            SurfaceNormals = normals,
            Tangents = tints,
            TextureCoords = uvs,
            IndexGroups = groups,
        };
    }

    /// <summary>
    /// Builds one skinned surface per non-empty group. boneIndices and boneWeights hold four
    /// entries per vertex of data, indexed by global vertex number, so each needs at least 4 *
    /// Positions.Length entries. materials needs at least one entry; groups past its end reuse the
    /// last one. Empty groups add no surface, so surface numbers can fall below group numbers.
    /// </summary>
    public static Godot.ArrayMesh ToSkinnedMesh( MeshData data, Godot.Material[] materials, int[] boneIndices, float[] boneWeights )
    {
        var mesh = new Godot.ArrayMesh();
        for ( int index = 0; index < data.IndexGroups.Length; index++ ) {
            var group = data.IndexGroups[index];
            if ( group.Count == 0 ) {
                continue;
            }

            // Each global vertex gets the local number of its first use, e.g. group [5, 9, 5]
            // gives sourceIndices [5, 9] and localIndices [0, 1, 0].
            var remap = new Dictionary<int, int>();
            var sourceIndices = new List<int>();
            var localIndices = new int[group.Count];
            int vertexCount;
            Godot.Vector3[] positions, normals;
            Godot.Vector2[] uvs;
            Godot.Color[] colors;
            int[] bones;
            float[] weights;
            Godot.SurfaceTool tool;
            for ( int i = 0; i < group.Count; i++ ) {
                int source = group[i];
                if ( !remap.TryGetValue( source, out int local ) ) {
                    local = sourceIndices.Count;
                    remap[source] = local;
                    sourceIndices.Add( source );
                }

                localIndices[i] = local;
            }

            // Swapping the second and third index of each triangle reverses the winding Generate
            // produced.
            for ( int index2 = 0; index2 + 2 < localIndices.Length; index2 += 3 ) {
                ( localIndices[index2 + 1], localIndices[index2 + 2] ) = (localIndices[index2 + 2], localIndices[index2 + 1]);
            }

            vertexCount = sourceIndices.Count;
            positions = new Godot.Vector3[vertexCount];
            normals = new Godot.Vector3[vertexCount];
            uvs = new Godot.Vector2[vertexCount];
            colors = new Godot.Color[vertexCount];
            bones = new int[vertexCount * 4];
            weights = new float[vertexCount * 4];
            for ( int local = 0; local < vertexCount; local++ ) {
                int source = sourceIndices[local];
                positions[local] = data.Positions[source];
                normals[local] = data.SurfaceNormals[source];
                uvs[local] = data.TextureCoords[source];
                Godot.Vector3 tint = data.Tangents[source];
                colors[local] = new Godot.Color( tint.X, tint.Y, tint.Z, 1f );
                for ( int k = 0; k < 4; k++ ) {
                    bones[local * 4 + k] = boneIndices[source * 4 + k];
                    weights[local * 4 + k] = boneWeights[source * 4 + k];
                }
            }

            tool = new Godot.SurfaceTool();
            // The weight count is set before Begin so each vertex carries four bone slots.
            tool.SetSkinWeightCount( Godot.SurfaceTool.SkinWeightCount.Skin4Weights );
            tool.Begin( Godot.Mesh.PrimitiveType.Triangles );
            // SurfaceTool attaches the normal, UV, colour, bones and weights set so far to the
            // next AddVertex, so they must come first; vertex order matches the local numbers.
            for ( int i = 0; i < vertexCount; i++ ) {
                tool.SetNormal( normals[i] );
                tool.SetUV( uvs[i] );
                tool.SetColor( colors[i] );
                tool.SetBones( new[]
                    { bones[i * 4], bones[i * 4 + 1], bones[i * 4 + 2], bones[i * 4 + 3] } );
                tool.SetWeights( new[]
                    { weights[i * 4], weights[i * 4 + 1], weights[i * 4 + 2], weights[i * 4 + 3] } );
                tool.AddVertex( positions[i] );
            }

            foreach ( int local in localIndices ) {
                tool.AddIndex( local );
            }

            // GenerateTangents works from the normals and UVs set above; the tints from the
            // Tangents field reach the mesh only as vertex colours.
            tool.GenerateTangents();
            tool.SetMaterial( materials[Math.Min( index, materials.Length - 1 )] );
            tool.Commit( mesh );
        }

        return mesh;
    }

    /// <summary>
    /// Builds surfaces as ToSkinnedMesh does but without bones, shifting every position by
    /// subtracting offset; the same material and empty-group rules hold.
    /// </summary>
    public static Godot.ArrayMesh ToMesh( MeshData data, Godot.Vector3 offset, Godot.Material[] materials )
    {
        var mesh = new Godot.ArrayMesh();
        _ = data.Positions.Length;
        for ( int index = 0; index < data.IndexGroups.Length; index++ ) {
            var group = data.IndexGroups[index];
            if ( group.Count == 0 ) {
                continue;
            }

            var remap = new Dictionary<int, int>();
            var positions = new List<Godot.Vector3>();
            var normals = new List<Godot.Vector3>();
            var uvs = new List<Godot.Vector2>();
            var colors = new List<Godot.Color>();
            var localIndices = new int[group.Count];
            Godot.SurfaceTool tool;
            // Attributes are copied into the lists on a vertex's first use, so list position
            // equals its local number.
            for ( int i = 0; i < group.Count; i++ ) {
                int source = group[i];
                if ( !remap.TryGetValue( source, out int local ) ) {
                    local = positions.Count;
                    remap[source] = local;
                    positions.Add( data.Positions[source] - offset );
                    normals.Add( data.SurfaceNormals[source] );
                    uvs.Add( data.TextureCoords[source] );
                    Godot.Vector3 tint = data.Tangents[source];
                    colors.Add( new Godot.Color( tint.X, tint.Y, tint.Z, 1f ) );
                }

                localIndices[i] = local;
            }

            // Reverses each triangle's winding, as in ToSkinnedMesh.
            for ( int index2 = 0; index2 + 2 < localIndices.Length; index2 += 3 ) {
                ( localIndices[index2 + 1], localIndices[index2 + 2] ) = (localIndices[index2 + 2], localIndices[index2 + 1]);
            }

            tool = new Godot.SurfaceTool();
            tool.Begin( Godot.Mesh.PrimitiveType.Triangles );
            for ( int i = 0; i < positions.Count; i++ ) {
                tool.SetNormal( normals[i] );
                tool.SetUV( uvs[i] );
                tool.SetColor( colors[i] );
                tool.AddVertex( positions[i] );
            }

            foreach ( int local in localIndices ) {
                tool.AddIndex( local );
            }

            tool.GenerateTangents();
            tool.SetMaterial( materials[Math.Min( index, materials.Length - 1 )] );
            tool.Commit( mesh );
        }

        return mesh;
    }
}
