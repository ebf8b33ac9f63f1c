/*
 * Builds one shared set of player-character meshes at a chosen detail level and hands out copies
 * bound to particular materials. BuildShapes samples signed-distance functions with SurfaceNets
 * into raw mesh data for the body, suit, head, hands and two outfit variants, and gives the body
 * and suit skin weights from the nearest capsules. InitMaterials then creates the skin, eye and
 * hand materials and the meshes that depend only on them, so Get has to run before those meshes
 * are read. AddFigure assembles a randomised figure on a Humanoid, and ApplyMeshes swaps in the
 * default-appearance meshes. Both draw from string-keyed dictionaries, so each pairing of mesh and
 * materials is built only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Engine;
using Godot;

namespace App.Avatars;

public sealed class AvatarMeshCache
{
    /// <summary>
    /// Replaced whole by Rebuild only after the new cache has finished BuildShapes, so a reader
    /// never sees one that is half built.
    /// </summary>
    public static AvatarMeshCache? Instance;

    /// <summary>
    /// Index 0 to 2 into DetailRadii, DetailScales and the local cell-size tables in BuildShapes;
    /// higher values mean smaller cells and denser meshes.
    /// </summary>
    public readonly int Detail;

    /// <summary>
    /// Two outfit variants: entry 0 is sampled with mirrored true and entry 1 with mirrored false.
    /// GetOutfitMesh reads entry 0 when hidden and entry 1 otherwise.
    /// </summary>
    private readonly MeshData[] helmetData = new MeshData[2];

    private MeshBuffers? bodyBuffers;
    private MeshBuffers? suitBuffers;

    private MeshData? headData;
    private MeshData? handData;
    private MeshData? mirroredHandData;

    private MeshData? collarData;

    private MeshData? neckData;

    /// <summary>
    /// Holds the limb, neck and collar meshes, keyed by every input that changes the geometry plus
    /// the material instance id.
    /// </summary>
    private readonly Dictionary<string, ArrayMesh> limbCache = new();

    public readonly List<StandardMaterial3D> skinMaterials = new();

    public StandardMaterial3D? shineMaterial;

    public StandardMaterial3D? pupilMaterial;

    public readonly List<StandardMaterial3D> irisMaterials = new();

    public ArrayMesh? handMesh;

    public ArrayMesh? mirroredHandMesh;

    /// <summary>
    /// One head mesh per skin material, in the same order as skinMaterials, so headMeshes[k] always
    /// wears skinMaterials[k].
    /// </summary>
    public readonly ArrayMesh[] headMeshes = new ArrayMesh[3];

    private bool materialsReady;
    private readonly Dictionary<string, ArrayMesh> meshCache = new();

    /// <summary>
    /// Passed as the origin to ToMesh for the head and outfit meshes, which are sampled in body
    /// space but attached under humanoid.Head.
    /// </summary>
    public static readonly Vector3 PelvisOffset = new Vector3(0f, 1.62f, 0f);

    /// <summary>
    /// Capsules given as segment A to B with radius R, used only to weight vertices. A shape's
    /// position in this array is the index value ComputeWeights stores for each vertex and passes
    /// to ToSkinnedMesh, so reordering entries changes which index a vertex follows.
    /// </summary>
    public static readonly (Vector3 A, Vector3 B, float R)[] BodyShapes = new (Vector3 A, Vector3 B, float R)[]
    {
        (new Vector3(0f, 0.82f, 0f), new Vector3(0f, 1.0f, 0f), 0.15f), (new Vector3(0f, 1.0f, 0f), new Vector3(0f, 1.42f, 0f), 0.16f), (new Vector3(0f, 1.47f, 0f), new Vector3(0f, 1.6f, 0f), 0.055f), (new Vector3(0f, 1.62f, 0f), new Vector3(0f, 1.8f, 0f), 0.09f), (BodySdf.RightShoulder, BodySdf.RightElbow, 0.05f),
        (BodySdf.RightElbow, BodySdf.RightWrist, 0.04f), (BodySdf.LeftShoulder, BodySdf.LeftElbow, 0.05f), (BodySdf.LeftElbow, BodySdf.LeftWrist, 0.04f), (BodySdf.RightHip, BodySdf.RightKnee, 0.08f), (BodySdf.RightKnee, new Vector3(0.1f, 0.02f, 0.05f), 0.06f), (BodySdf.LeftHip, BodySdf.LeftKnee, 0.08f), (BodySdf.LeftKnee, new Vector3(-0.1f, 0.02f, 0.05f), 0.06f)
    };

    /// <summary>
    /// Cell size for the body surface at each detail level.
    /// </summary>
    public static float[] DetailRadii = new float[3]
    {
        0.016f, 0.011f, 0.0075f
    };

    /// <summary>
    /// Cell size for the head at each detail level; the hands use three quarters of it.
    /// </summary>
    public static float[] DetailScales = new float[3]
    {
        0.006f, 0.0042f, 0.003f
    };

    public static void Rebuild(int detail)
    {
        // Same detail already built, so nothing is regenerated and the existing materials and
        // caches are kept.
        if (Instance != null && Instance.Detail == detail)
        {
            return;
        }

        // The new instance starts with materialsReady false, so the next Get call runs
        // InitMaterials on it again.
        AvatarMeshCache cache = new AvatarMeshCache(detail);
        cache.BuildShapes();
        Instance = cache;
    }

    public static AvatarMeshCache Get(MaterialTextures textures)
    {
        // The setting is clamped so an out-of-range value still picks one of the three detail
        // tables.
        int detail = Math.Clamp(GameSettings.Instance.BodyDetail, 0, 2);
        if (Instance == null || Instance.Detail != detail)
        {
            Rebuild(detail);
        }

        // Runs on every call but does its work once per instance, and must come after Rebuild
        // because it reads headData and the hand data.
        Instance!.InitMaterials(textures);
        return Instance;
    }

    private AvatarMeshCache(int detail)
    {
        Detail = detail;
    }

    private void BuildShapes()
    {
        int i = Math.Clamp(Detail, 0, 2);
        float cellSize = DetailRadii[i];
        float fineCellSize = DetailScales[i];
        // The count argument of each Generate call matches the number of material slots later
        // given for that mesh: 6 here for GetTorsoMesh, 1 for the head, 2 for limbs, 3 for the
        // suit and 4 for the outfit.
        MeshData body = SurfaceNets.Generate(new Vector3(-0.42f, -0.01f, -0.22f), new Vector3(0.42f, 1.64f, 0.26f), cellSize, 6, 4f, 1f, (Vector3 p) => BodySdf.LimbsDistance(p), (Vector3 p) => BodySdf.RegionOf(p), (Vector3 p, Vector3 n) => Vector3.One);
        // Weights come from vertex positions alone, so the body and suit share one weighting
        // scheme.
        var tuple = ComputeWeights(body.Positions);
        bodyBuffers = new MeshBuffers
        {
            Result = body,
            Indices = tuple.Item2,
            Weights = tuple.Item1
        };
        headData = SurfaceNets.Generate(new Vector3(-0.115f, 1.53f, -0.13f), new Vector3(0.115f, 1.865f, 0.15f), fineCellSize, 1, 8f, 1f, (Vector3 p) => BodySdf.HeadDistance(p), (Vector3 p) => 0, (Vector3 p, Vector3 n) => BodySdf.ColorAt(p, n));
        // Right and mirrored hands are built from the same parameters; the mirrored copy is
        // flipped in X by BuildLimb, not sampled separately.
        handData = BuildLimb(new Vector4(0.25f, 0.25f, 0.25f, 0.25f), 0.25f, false, fineCellSize * 0.75f, null, null);
        mirroredHandData = BuildLimb(new Vector4(0.25f, 0.25f, 0.25f, 0.25f), 0.25f, true, fineCellSize * 0.75f, null, null);
        float suitCellSize = new float[3]
        {
            0.016f, 0.0115f, 0.008f
        }[i];
        MeshData suit = SurfaceNets.Generate(new Vector3(-0.27f, 0.36f, -0.24f), new Vector3(0.27f, 1.58f, 0.22f), suitCellSize, 3, 6f, 0.6f, (Vector3 p) => CharacterSdf.BodyDistance(p), (Vector3 p) => CharacterSdf.PartIndex(p), (Vector3 p, Vector3 n) => Vector3.One);
        var tuple2 = ComputeWeights(suit.Positions);
        suitBuffers = new MeshBuffers
        {
            Result = suit,
            Indices = tuple2.Item2,
            Weights = tuple2.Item1
        };
        float helmetCellSize = new float[3]
        {
            0.0095f, 0.0066f, 0.0048f
        }[i];
        for (int side = 0; side < 2; side++)
        {
            // The lambdas capture a fresh mirrored variable on each pass, so each outfit variant
            // samples its own side.
            bool mirrored = side == 0;
            helmetData[side] = SurfaceNets.Generate(new Vector3(-0.15f, 1.52f, -0.19f), new Vector3(0.15f, 1.9f, 0.16f), helmetCellSize, 4, 10f, 0.5f, (Vector3 p) => CharacterSdf.CombinedDistance(p, mirrored), (Vector3 p) => CharacterSdf.ClassifySurface(p, mirrored), (Vector3 p, Vector3 n) => Vector3.One);
        }
    }

    private void InitMaterials(MaterialTextures textures)
    {
        if (materialsReady)
        {
            return;
        }

        // Set before any work, so later calls, including ones from Get after a rebuilt instance
        // exists, return at once.
        materialsReady = true;
        // The shared character materials are created once and reused across rebuilt caches.
        if (CharacterMaterials.Instance == null)
        {
            CharacterMaterials.Instance = new CharacterMaterials(textures);
        }

        ArmorBuilder.BuildArmor(textures);
        CharacterMaterials materials = CharacterMaterials.Instance;
        // Three skin tones, light to dark; their order fixes which headMeshes entry each index
        // selects.
        Color[] skinColors = new Color[3]
        {
            MaterialFactory.CreateRgbColor(0.93f, 0.9f, 0.88f, 1f), MaterialFactory.CreateRgbColor(0.78f, 0.68f, 0.6f, 1f), MaterialFactory.CreateRgbColor(0.5f, 0.4f, 0.33f, 1f)
        };
        foreach (Color skinColor in skinColors)
        {
            StandardMaterial3D item = MaterialFactory.CreateTexturedMaterial(textures.Mosaic, skinColor, 0.8f, 0f, 1f, 1f, true);
            item.Roughness = 0.62f;
            // The roughness texture is cleared so the fixed 0.62 value applies over the whole
            // surface.
            item.RoughnessTexture = null;
            skinMaterials.Add(item);
        }

        for (int i = 0; i < 3; i++)
        {
            headMeshes[i] = SurfaceNets.ToMesh(headData, PelvisOffset, new Material[1]
            {
                skinMaterials[i]
            });
        }

        handMesh = SurfaceNets.ToMesh(handData, Vector3.Zero, new Material[1]
        {
            materials.FrameRim
        });
        // The left hand is the mirrored hand data, with the same FrameRim material as handMesh.
        mirroredHandMesh = SurfaceNets.ToMesh(mirroredHandData, Vector3.Zero, new Material[1]
        {
            materials.FrameRim
        });
        shineMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.92f, 0.9f, 0.87f, 1f), 0.08f, 0f, null);
        Color[] irisColors = new Color[3]
        {
            MaterialFactory.CreateRgbColor(0.32f, 0.2f, 0.1f, 1f), MaterialFactory.CreateRgbColor(0.25f, 0.4f, 0.55f, 1f), MaterialFactory.CreateRgbColor(0.3f, 0.36f, 0.22f, 1f)
        };
        foreach (Color irisColor in irisColors)
        {
            irisMaterials.Add(MaterialFactory.CreateColorMaterial(irisColor, 0.1f, 0f, null));
        }

        pupilMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.01f), 0.05f, 0f, null);
    }

    /// <summary>
    /// Each vertex gets up to three capsule indices with inverse-cube weights that sum to 1; the
    /// fourth slot is always zero weight and index 0. Every iteration writes only its own four
    /// slots, so Parallel.For needs no locking.
    /// </summary>
    public static (float[] Weights, int[] Indices) ComputeWeights(Vector3[] points)
    {
        float[] weights = new float[points.Length * 4];
        int[] indices = new int[points.Length * 4];
        Parallel.For(0, points.Length, delegate (int index)
        {
            Vector3 point = points[index];
            Span<float> distances = stackalloc float[BodyShapes.Length];
            for (int i = 0; i < BodyShapes.Length; i++)
            {
                var shape = BodyShapes[i];
                // Distance to the capsule surface, floored at 0 and then raised by 0.006, so a
                // vertex inside or on a capsule still has a finite weight instead of dividing by
                // zero.
                distances[i] = Math.Max(0f, SdfShapes.PointSegmentDistance(point, shape.A, shape.B) - shape.R) + 0.006f;
            }

            int first = -1;
            int second = -1;
            int third = -1;
            // Single pass that keeps the three smallest distances in order; a new best pushes the
            // old first and second down one place, so no earlier candidate is lost.
            for (int j = 0; j < distances.Length; j++)
            {
                if (first < 0 || distances[j] < distances[first])
                {
                    third = second;
                    second = first;
                    first = j;
                }
                else if (second < 0 || distances[j] < distances[second])
                {
                    third = second;
                    second = j;
                }
                else if (third < 0 || distances[j] < distances[third])
                {
                    third = j;
                }
            }

            // Example: distances 0.006, 0.012 and 0.024 give raw weights in the ratio 64:8:1,
            // which normalise to about 0.877, 0.110 and 0.014, so the nearest capsule dominates
            // strongly.
            float firstWeight = 1f / (distances[first] * distances[first] * distances[first]);
            float secondWeight = 1f / (distances[second] * distances[second] * distances[second]);
            float thirdWeight = 1f / (distances[third] * distances[third] * distances[third]);
            float total = firstWeight + secondWeight + thirdWeight;
            weights[index * 4] = firstWeight / total;
            weights[index * 4 + 1] = secondWeight / total;
            weights[index * 4 + 2] = thirdWeight / total;
            weights[index * 4 + 3] = 0f;
            indices[index * 4] = first;
            indices[index * 4 + 1] = second;
            indices[index * 4 + 2] = third;
            indices[index * 4 + 3] = 0;
        });
        return (Weights: weights, Indices: indices);
    }

    /// <summary>
    /// Samples one limb from a SegmentChain built from shape, radius, path and tip. When mirrored,
    /// it samples the unmirrored side and flips the result in X.
    /// </summary>
    public static MeshData BuildLimb(Vector4 shape, float radius, bool mirrored, float cellSize, Vector3[]? path, Vector3? tip)
    {
        // The tip is pre-flipped in X when mirrored, so that after the final X flip it ends up
        // where the caller asked.
        Vector3? sideTip = (!tip.HasValue) ? null : (new Vector3?(mirrored ? new Vector3(0f - tip.Value.X, tip.Value.Y, tip.Value.Z) : tip.Value));
        SegmentChain chain = new SegmentChain(shape, radius, path, sideTip);
        Vector3 min = new Vector3(-0.11f, -0.23f, -0.09f);
        Vector3 max = new Vector3(0.06f, 0.11f, 0.12f);
        Vector3? tipDirection = chain.TipDirection;
        // The sampling box is widened to hold a point 0.2 along the tip direction, plus a 0.045
        // margin on each axis.
        if (tipDirection.HasValue)
        {
            Vector3 direction = tipDirection.GetValueOrDefault();
            Vector3 tipPoint = direction * 0.2f;
            Vector3 margin = new Vector3(0.045f, 0.045f, 0.045f);
            min = min.Min(tipPoint - margin);
            max = max.Max(tipPoint + margin);
        }

        Vector3? clipPlane = chain.TipDirection;
        // Points lying more than 0.022 along the tip direction fall in region 1, the second
        // material slot, and the rest in region 0.
        MeshData limb = SurfaceNets.Generate(min, max, cellSize, 2, 14f, 0.12f, (Vector3 p) => chain.Distance(p), (Vector3 p) => (clipPlane.HasValue && p.Dot(clipPlane.Value) > 0.022f) ? 1 : 0, (Vector3 p, Vector3 n) => chain.ShadeAt(p));
        if (mirrored)
        {
            for (int i = 0; i < limb.Positions.Length; i++)
            {
                // Positions and normals are both negated in X so that lighting still matches the
                // flipped geometry.
                limb.Positions[i] = new Vector3(0f - limb.Positions[i].X, limb.Positions[i].Y, limb.Positions[i].Z);
                limb.SurfaceNormals[i] = new Vector3(0f - limb.SurfaceNormals[i].X, limb.SurfaceNormals[i].Y, limb.SurfaceNormals[i].Z);
            }

            foreach (List<int> group in limb.IndexGroups)
            {
                // A reflection reverses triangle orientation, so two indices per triangle are
                // swapped to restore the winding. Any leftover indices short of a full triangle
                // are left as they are.
                for (int j = 0; j + 2 < group.Count; j += 3)
                {
                    (group[j + 1], group[j + 2]) = (group[j + 2], group[j + 1]);
                }
            }
        }

        return limb;
    }

    public ArrayMesh GetLimbMesh(bool mirrored, Vector4 shape, float radius, Vector3[]? path, Vector3? tip, Material material)
    {
        Vector3? roundedTip;
        if (!tip.HasValue)
        {
            roundedTip = null;
        }
        else
        {
            Vector3 value = tip.Value;
            // The tip is cut down to a direction snapped to steps of 1/50. For example, (1,1,0)
            // normalises to about (0.7071,0.7071,0), becomes 35.36 after scaling, rounds to 35 and
            // ends as (0.7,0.7,0). Nearby tips therefore share one key and one mesh, and the
            // snapped tip need not have length 1.
            value = value.Normalized() * 50f;
            roundedTip = new Vector3?(value.Round() / 50f);
        }

        // The key joins every argument that changes the geometry with the material instance id,
        // using a fixed marker when path is null, so identical requests reuse one mesh.
        string text = AppHost.StringTable.dy() + mirrored + shape + radius + ((path == null) ? AppHost.StringTable.aI() : string.Join<Vector3>(AppHost.StringTable.dZ(), path)) + roundedTip + material.GetInstanceId();
        ArrayMesh mesh;
        if (limbCache.TryGetValue(text, out mesh))
        {
            return mesh;
        }

        // Both material slots get the same material, so regions 0 and 1 look alike here; the cell
        // size is fixed and does not follow Detail.
        mesh = SurfaceNets.ToMesh(BuildLimb(shape, radius, mirrored, 0.0017f, path, roundedTip), Vector3.Zero, new Material[2]
        {
            material, material
        });
        limbCache[text] = mesh;
        return mesh;
    }

    public ArrayMesh GetNeckMesh(Material material)
    {
        string key = AppHost.StringTable.dz() + material.GetInstanceId().ToString();
        ArrayMesh value;
        if (limbCache.TryGetValue(key, out value))
        {
            return value;
        }

        // The neck geometry is sampled once and shared; only the material-bound mesh is cached per
        // material.
        if (neckData == null)
        {
            neckData = SurfaceNets.Generate(new Vector3(-0.08f, 0.042999998f, -0.08f), new Vector3(0.08f, 0.39000002f, 0.08f), 0.0026f, 1, 10f, 0.3f, (Vector3 p) => BaseSdf.ShellDistance(p), (Vector3 p) => 0, (Vector3 p, Vector3 n) => Vector3.One);
        }

        value = SurfaceNets.ToMesh(neckData, Vector3.Zero, new Material[1]
        {
            material
        });
        limbCache[key] = value;
        return value;
    }

    public ArrayMesh GetCollarMesh(Material material, Material trim)
    {
        string key = AppHost.StringTable.EA() + material.GetInstanceId().ToString() + AppHost.StringTable.Ea() + trim.GetInstanceId().ToString();
        ArrayMesh value;
        if (limbCache.TryGetValue(key, out value))
        {
            return value;
        }

        if (collarData == null)
        {
            // The collar has two regions from BaseZone, filled by material and trim in that order.
            collarData = SurfaceNets.Generate(new Vector3(-0.08f, -0.08f, -0.08f), new Vector3(0.08f, 0.39000002f, 0.08f), 0.0026f, 2, 10f, 0.3f, (Vector3 p) => BaseSdf.CombinedDistance(p), (Vector3 p) => BaseSdf.BaseZone(p), (Vector3 p, Vector3 n) => Vector3.One);
        }

        value = SurfaceNets.ToMesh(collarData, Vector3.Zero, new Material[2]
        {
            material, trim
        });
        limbCache[key] = value;
        return value;
    }

    public ArrayMesh GetTorsoMesh(Material[] materials)
    {
        // Builds a new skinned mesh on every call; AddFigure and ApplyMeshes reach it through
        // GetCached, so each material set is built once.
        return SurfaceNets.ToSkinnedMesh(bodyBuffers!.Result, materials, bodyBuffers.Indices, bodyBuffers.Weights);
    }

    public ArrayMesh GetHeadMesh(Material[] materials)
    {
        // Skins the suit surface, not the head data, with the suit's own weights; callers cache
        // the result under the EF key.
        return SurfaceNets.ToSkinnedMesh(suitBuffers!.Result, materials, suitBuffers.Indices, suitBuffers.Weights);
    }

    /// <summary>
    /// build runs only when the key is missing, and its result is stored before returning.
    /// </summary>
    private ArrayMesh GetCached(string key, Func<ArrayMesh> build)
    {
        if (meshCache.TryGetValue(key, out var value))
        {
            return value;
        }

        ArrayMesh arrayMesh = build();
        meshCache[key] = arrayMesh;
        return arrayMesh;
    }

    public ArrayMesh GetOutfitMesh(bool hidden, MaterialGroup part)
    {
        // hidden selects helmetData[0] and visible selects helmetData[1]; the key takes this index
        // and the part's hash code.
        int index = (!hidden) ? 1 : 0;
        return GetCached(AppHost.StringTable.EB() + index + part.GetHashCode().ToString(), () => SurfaceNets.ToMesh(helmetData[index], PelvisOffset, new Material[4] { part.Glow, part.Trim, ArmorBuilder.DarkMetal, part.GlowDetail }));
    }

    /// <summary>
    /// Puts the default-appearance meshes on an existing figure. It finds AddFigure's hand and
    /// head-skin children by the names AddFigure gave them and drops the outfit mesh AddFigure
    /// stored in TertiaryMesh.
    /// </summary>
    public void ApplyMeshes(Humanoid humanoid)
    {
        if (humanoid.BodyMesh == null)
        {
            // Without a body mesh instance the figure is left untouched.
            return;
        }

        humanoid.BodyMesh.Mesh = GetCached(AppHost.StringTable.Eb(), BuildDefaultTorso);
        var forearms = new (Node3D, bool)[2]
        {
            (humanoid.ForearmRight, true),
            (humanoid.ForearmLeft, false)
        };
        foreach (var (parent, right) in forearms)
        {
            foreach (Node child in parent.GetChildren())
            {
                // Only children carrying the hand name are replaced; any other forearm child is
                // left alone.
                if (child is MeshInstance3D meshInstance3D && child.Name == (StringName)AppHost.StringTable.EC())
                {
                    meshInstance3D.Mesh = right ? GetCached(AppHost.StringTable.ED(), BuildRightHand) : GetCached(AppHost.StringTable.Ec(), BuildLeftHand);
                }
            }
        }

        if (humanoid.SecondaryMesh != null)
        {
            humanoid.SecondaryMesh.Mesh = GetCached(AppHost.StringTable.Ed(), BuildDefaultHead);
            AvatarAppearance.RegisterVestInstance(humanoid.SecondaryMesh);
        }

        if (humanoid.TertiaryMesh != null)
        {
            // The node is detached before QueueFree so it leaves the tree now rather than at the
            // end of the frame, and the reference is cleared so later calls skip this step.
            humanoid.TertiaryMesh.GetParent()?.RemoveChild(humanoid.TertiaryMesh);
            humanoid.TertiaryMesh.QueueFree();
            humanoid.TertiaryMesh = null;
        }

        foreach (Node child2 in humanoid.Head.GetChildren())
        {
            if (child2 is MeshInstance3D meshInstance3D2 && child2.Name == (StringName)AppHost.StringTable.EE())
            {
                // Re-shows the head skin mesh, which AddFigure hides for hidden figures.
                meshInstance3D2.Visible = true;
            }
        }

        AvatarAppearance.ApplyHeadwear(humanoid.Head);
        AvatarAppearance.RefreshVestVisibility();
    }

    public Node3D AddFigure(Humanoid humanoid, int skinIndex, int partIndex = -1, int hiddenMode = -1, bool castShadows = true)
    {
        // A negative partIndex picks one of the first three parts at random; the lookup below
        // wraps any index by Parts.Count.
        if (partIndex < 0)
        {
            partIndex = MathHelper.RandomInt(3);
        }

        // A negative hiddenMode makes the figure hidden 65% of the time; otherwise only the value
        // 1 means hidden.
        bool hidden = hiddenMode < 0 ? MathHelper.Chance(0.65f) : hiddenMode == 1;
        MaterialGroup part = ArmorBuilder.Parts[partIndex % ArmorBuilder.Parts.Count];
        CharacterMaterials materials = CharacterMaterials.Instance;
        StandardMaterial3D skin = skinMaterials[skinIndex % skinMaterials.Count];
        // The torso key holds part, skin and hidden, because slot 3 takes GlowDetail when hidden
        // and the skin material otherwise. The head key below needs only the part.
        ArrayMesh torsoMesh = GetCached(AppHost.StringTable.Ee() + partIndex + AppHost.StringTable.Ea() + skinIndex + AppHost.StringTable.Ea() + hidden, () => GetTorsoMesh(new Material[6]
        {
            part.Primary, part.TrimDetail, materials.Padding, hidden ? part.GlowDetail : skin, part.Primary, part.Trim
        }));
        ArrayMesh headMesh = GetCached(AppHost.StringTable.EF() + partIndex, () => GetHeadMesh(new Material[3]
        {
            part.PrimaryDetail, part.Trim, part.TrimDetail
        }));
        MeshInstance3D torsoInstance = humanoid.AddSkinnedMesh(torsoMesh, AppHost.StringTable.Ee());
        MeshInstance3D headInstance = humanoid.AddSkinnedMesh(headMesh, AppHost.StringTable.EF());
        // SecondaryMesh and TertiaryMesh are what ApplyMeshes later reuses and removes.
        humanoid.SecondaryMesh = headInstance;
        MeshInstance3D item = new MeshInstance3D
        {
            Mesh = headMeshes[skinIndex % 3],
            Name = AppHost.StringTable.EE(),
            Visible = !hidden
        };
        humanoid.Head.AddChild(item, false, Node.InternalMode.Disabled);
        MeshInstance3D item2 = new MeshInstance3D
        {
            Mesh = GetOutfitMesh(hidden, part),
            Name = AppHost.StringTable.Ef()
        };
        humanoid.Head.AddChild(item2, false, Node.InternalMode.Disabled);
        humanoid.TertiaryMesh = item2;
        Mesh mesh = handMesh;
        Mesh mesh2 = mirroredHandMesh;
        // The shared FrameRim hand meshes are used unless the part has its own Visor material, in
        // which case per-part copies are built from the same hand data.
        if (part.Visor != materials.FrameRim)
        {
            mesh = GetCached(AppHost.StringTable.EG() + partIndex, () => SurfaceNets.ToMesh(handData, Vector3.Zero, new Material[1] { part.Visor }));
            mesh2 = GetCached(AppHost.StringTable.Eg() + partIndex, () => SurfaceNets.ToMesh(mirroredHandData, Vector3.Zero, new Material[1] { part.Visor }));
        }

        // Both hands get the hand name that ApplyMeshes searches for, and sit 0.26 below the
        // forearm origin.
        MeshInstance3D item3 = new MeshInstance3D
        {
            Mesh = mesh,
            Name = AppHost.StringTable.EC(),
            Position = new Vector3(0f, -0.26f, 0f)
        };
        MeshInstance3D item4 = new MeshInstance3D
        {
            Mesh = mesh2,
            Name = AppHost.StringTable.EC(),
            Position = new Vector3(0f, -0.26f, 0f)
        };
        humanoid.ForearmRight.AddChild(item3, false, Node.InternalMode.Disabled);
        humanoid.ForearmLeft.AddChild(item4, false, Node.InternalMode.Disabled);
        // The iris material is chosen once per figure, so both eyes match.
        StandardMaterial3D irisMaterial = irisMaterials[MathHelper.RandomInt(irisMaterials.Count)];
        // Hidden figures get no eyes, just as their head skin mesh is hidden.
        if (!hidden)
        {
            for (int i = 0; i < 2; i++)
            {
                float side = ((i == 0) ? (-1) : 1);
                MeshInstance3D eye = new MeshInstance3D();

                SphereMesh sphereMesh = new SphereMesh();
                sphereMesh.Radius = 0.0122f;
                sphereMesh.Height = 0.0244f;
                sphereMesh.RadialSegments = 16;
                sphereMesh.Rings = 8;
                sphereMesh.Material = shineMaterial;

                eye.Mesh = sphereMesh;
                eye.Name = AppHost.StringTable.EH();
                // Eyes sit 0.032 either side of centre, using the -1 or 1 side factor.
                eye.Position = new Vector3(side * 0.032f, 0.102f, 0.0785f);
                MeshInstance3D iris = new MeshInstance3D();

                CylinderMesh cylinderMesh = new CylinderMesh();
                cylinderMesh.TopRadius = 0.0058f;
                cylinderMesh.BottomRadius = 0.0058f;
                cylinderMesh.Height = 0.0008f;
                cylinderMesh.RadialSegments = 12;
                cylinderMesh.Rings = 1;
                cylinderMesh.Material = irisMaterial;

                iris.Mesh = cylinderMesh;
                // A quarter turn about X points each disc's axis along Z. The pupil sits 0.0004
                // further out than the iris, so it draws over it.
                iris.Rotation = new Vector3(MathF.PI / 2f, 0f, 0f);
                iris.Position = new Vector3(0f, 0f, 0.0114f);
                MeshInstance3D pupil = new MeshInstance3D();

                CylinderMesh cylinderMesh2 = new CylinderMesh();
                cylinderMesh2.TopRadius = 0.0026f;
                cylinderMesh2.BottomRadius = 0.0026f;
                cylinderMesh2.Height = 0.0008f;
                cylinderMesh2.RadialSegments = 8;
                cylinderMesh2.Rings = 1;
                cylinderMesh2.Material = pupilMaterial;

                pupil.Mesh = cylinderMesh2;
                pupil.Rotation = new Vector3(MathF.PI / 2f, 0f, 0f);
                pupil.Position = new Vector3(0f, 0f, 0.0118f);
                eye.AddChild(iris, false, Node.InternalMode.Disabled);
                eye.AddChild(pupil, false, Node.InternalMode.Disabled);
                humanoid.Head.AddChild(eye, false, Node.InternalMode.Disabled);
            }
        }

        GeometryInstance3D.ShadowCastingSetting shadowCastingSetting = ((!castShadows) ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On);
        // The eyes are not in this list, so the shadow setting does not reach them.
        GeometryInstance3D[] instances = new GeometryInstance3D[6] { torsoInstance, headInstance, item, item2, item3, item4 };
        foreach (GeometryInstance3D geometryInstance3D in instances)
        {
            geometryInstance3D.CastShadow = shadowCastingSetting;
        }

        return torsoInstance;
    }

    /// <summary>
    /// Slot order follows AddFigure's torso materials, with the default outfit materials and the
    /// lightest skin in slot 3.
    /// </summary>
    private ArrayMesh BuildDefaultTorso()
    {
        return GetTorsoMesh(new Material[6]
        {
            AvatarAppearance.OutfitMaterial, AvatarAppearance.VestMaterial, AvatarAppearance.TorsoMaterial, skinMaterials[0], AvatarAppearance.PantsMaterial, ArmorBuilder.Parts[0].Trim
        });
    }

    private ArrayMesh BuildRightHand()
    {
        return SurfaceNets.ToMesh(handData, Vector3.Zero, new Material[1]
        {
            AvatarAppearance.GlovesMaterial
        });
    }

    private ArrayMesh BuildLeftHand()
    {
        return SurfaceNets.ToMesh(mirroredHandData, Vector3.Zero, new Material[1]
        {
            AvatarAppearance.GlovesMaterial
        });
    }

    private ArrayMesh BuildDefaultHead()
    {
        // Uses the same three-slot order as AddFigure's suit materials, with the vest material in
        // both the first and last slots.
        return GetHeadMesh(new Material[3] { AvatarAppearance.VestMaterial, ArmorBuilder.Parts[0].Trim, AvatarAppearance.VestMaterial });
    }
}
