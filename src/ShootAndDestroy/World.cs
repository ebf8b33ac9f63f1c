/*
 * Lays out one of three arenas by driving a seeded WorldBuilder through floors, walls, cover,
 * props and scatter passes, then replaces the navigation paths and prunes blocked markers. Each
 * layout method first sets Offset and Bounds, adds a Ramps rectangle for each raised floor strip,
 * flushes the builder's batches between groups and ends with FlushShadowBatches. Every random
 * choice comes from the single XorShiftRandom made from the seed, so one seed always rebuilds the
 * same layout, while adding or reordering a random call shifts every later choice. Apart from
 * building, the class answers ground height queries, builds the stage title, looks up enemies and
 * toggles decoration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>
/// 스테이지별 아레나를 짓는 월드 노드. 바닥, 벽, 엄폐물, 차량과 내비게이션 경로를 배치한다.
/// </summary>
public sealed partial class World : Node3D
{
    public bool IsActive;

    /// <summary>
    /// Texture set read by CreateTexturedMaterial when layouts build textured surfaces.
    /// </summary>
    public readonly MaterialTextures Palette;

    private StandardMaterial3D[]? flickerMaterials;
    /// <summary>
    /// Built on first read and kept in flickerMaterials, so every caller shares the same four instances,
    /// all starting with identical settings.
    /// </summary>
    public StandardMaterial3D[] FlickerMats => flickerMaterials ??= Enumerable.Range(0, 4).Select(_ => new StandardMaterial3D
    {
        AlbedoColor = new Color(0.62f, 0.12f, 0.1f), EmissionEnabled = true,
        Emission = new Color(0.55f, 0.06f, 0.05f),
        EmissionEnergyMultiplier = 0.55f, Roughness = 0.55f,
    }).ToArray();

    public DirectionalLight3D Sun;
    public WorldEnvironment Environment;

    private StandardMaterial3D floorMaterial;
    private StandardMaterial3D wallMaterial;
    private StandardMaterial3D BackdropMaterial;
    private StandardMaterial3D HillMaterial;
    private StandardMaterial3D SteelMaterial;
    private StandardMaterial3D FoliageMaterial;
    private StandardMaterial3D WoodMaterial;
    private StandardMaterial3D RoofMaterial;
    private StandardMaterial3D LampMaterial;
    private StandardMaterial3D rubberMaterial;
    private StandardMaterial3D GlassMaterial;
    private StandardMaterial3D AccentMaterial;
    private StandardMaterial3D CapMaterial;

    private uint randomSeed;
    private List<Vector3> coverPointCache;

    /// <summary>
    /// Cycles the three DefaultNames by stage number, so Stage must be at least 1 to give a valid
    /// index. Stages 1 to 3 add the round label; later stages add the chapter label and a number:
    /// Stage 5 gives index (5-1)%3 = 1 and chapter (5-1)/3+1 = 2.
    /// </summary>
    public string StageName => DefaultNames[(Stage - 1) % 3]
        + (Stage > 3 ? AppHost.StringTable.ChapterLabel() + ((Stage - 1) / 3 + 1) : AppHost.StringTable.RoundLabel());

    /// <summary>평면 한정 높이 함수 — (MinX, MaxX, MinZ, MaxZ, Height) 영역 중 가장 높은 값을 쓴다.</summary>
    public float GetHeight(float x, float z)
    {
        // Starts at ground level, so a point outside every rectangle, or an empty Ramps list,
        // reads 0. Edges are inclusive and overlaps keep the highest: in the default arena (0, 0)
        // lies in the centre strip (0.012) and the middle pool strip (0.024), giving 0.024.
        var h = 0f;
        foreach (var (x1, x2, z1, z2, height) in Ramps)
            if (x >= x1 && x <= x2 && z >= z1 && z <= z2) h = MathF.Max(h, height);
        return h;
    }

    /// <summary>번호로 적을 찾는다.</summary>
    public VehicleInfo FindEnemy(int id)
    {
        // Negative ids return null without searching; otherwise the first Blockers entry with that
        // Id, or null when none matches.
        return id >= 0 ? Blockers.Find(enemy => enemy.Tier == id) : null;
    }

    /// <summary>그래픽 프리셋이 최저일 때 장식 노드를 숨긴다.</summary>
    public void ToggleDecor()
    {
        // Only preset 0 hides; any other preset makes every node in Anchors visible again, so
        // calling this after each preset change keeps them in step.
        var hidden = GameSettings.Instance.Preset == 0;
        foreach (var node in Anchors)
            node.Visible = !hidden;
    }

    /// <summary>
    /// Shorthand for AddMesh with no third argument.
    /// </summary>
    private MeshInstance3D PlaceMesh(Mesh mesh, Vector3 position)
    {
        return AddMesh(mesh, position, null);
    }

    public Material GlassMat => GlassMaterial;
    public Material RubberMat => rubberMaterial;

    // ========================= ARENA BUILDER (called from code) ============

    /// <summary>기본 아레나: 바닥과 웅덩이 띠, 외벽, 엄폐 블록, 차량과 소품을 배치하고 필요하면 허브를 짓는다.</summary>
    public void Build(ulong seed = 20261128, bool withHub = true)
    {
        // The builder owns the generator and rng is only an alias, so draws through either advance
        // one sequence.
        var builder = new WorldBuilder(this) { Random = new XorShiftRandom(seed) };
        var rng = builder.Random;
        // Each layout method overwrites Offset and Bounds, so they describe the last arena built.
        Offset = MakeVector(0, 0.02f, 52);
        Bounds = (-56.4f, 56.4f, -56.4f, 56.4f);
        // One textured material shared by every curb box in this layout.
        var uD = MaterialFactory.CreateTexturedMaterial(Palette.Plaster, null, 0.8f, 0f, 1f, 1f, true);

        PlaceMesh(PrimitiveMeshes.CreateQuad(118, 118, 4.5f, HillMaterial), MakeVector(0, 0, 0));
        float[] pools = new[] { -40f, 0f, 40f };
        PlaceMesh(PrimitiveMeshes.CreateQuad(10, 114, 7, BackdropMaterial), MakeVector(0, 0.012f, 0));
        // Each Ramps entry matches a floor quad's height and footprint, so GetHeight reports the
        // surface the quad shows.
        Ramps.Add((-5, 5, -57, 57, 0.012f));
        foreach (var wz in pools)
        {
            PlaceMesh(PrimitiveMeshes.CreateQuad(114, 8, 7, BackdropMaterial), MakeVector(0, 0.024f, wz));
            Ramps.Add((-57, 57, wz - 4, wz + 4, 0.024f));
            for (var px = -55f; px < 55f; px += 6f)
            {
                // Marks every 6 units across the strip, skipping |px| <= 6 so none sits on the
                // centre strip: from -55 the skipped values are -1 and 5.
                if (MathF.Abs(px) <= 6) continue;
                builder.AddQuad(2.8f, 0.14f, MakeVector(px, 0.03f, wz), null);
            }
        }
        for (var pz = -55f; pz < 55f; pz += 6f)
        {
            // Centre-line marks are left out within 5 of a pool: stepping 6 from -55, z = -43,
            // -37, -1, 5 and 41 are skipped.
            if (!pools.Any(wz => MathF.Abs(pz - wz) < 5f)) builder.AddQuad(0.14f, 2.8f, MakeVector(0, 0.02f, pz), null);
        }

        // Used in pairs as z ranges: (-57,-46), (-34,-6), (6,34), (46,57); the gaps between pairs
        // hold the pool strips at -40, 0 and 40, so the curbs at x = ±6 stop short of them.
        var stepsMaxX = new float[] { -57, -46, -34, -6, 6, 34, 46, 57 };
        for (var i = 0; i < stepsMaxX.Length - 1; i += 2)
        {
            var x0 = stepsMaxX[i]; var x1 = stepsMaxX[i + 1];
            foreach (var wz in new[] { -6f, 6f })
                builder.AddBox(MakeVector(2, 0.15f, x1 - x0), MakeVector(wz, 0.075f, (x0 + x1) / 2), uD, Surface.Concrete, 2f, true, 0f);
        }
        // Curbs run along both edges of each pool strip (wz ± 5), in two runs so x -7 to 7 across
        // the centre strip stays open.
        foreach (var wz in pools)
        foreach (var side in new[] { -1f, 1f })
        foreach (var (x0, x1) in new[] { (-57f, -7f), (7f, 57f) })
            builder.AddBox(MakeVector(x1 - x0, 0.15f, 2), MakeVector((x0 + x1) / 2, 0.075f, wz + side * 5), uD, Surface.Concrete, 2f, true, 0f);
        builder.FlushBatches();
        // Front and back walls are 114 long at z = ±57; side walls are 113.58, 0.42 shorter, so
        // they fit between them.
        foreach (var (sp, ss) in new[] { (MakeVector(0, 1.6f, -57), MakeVector(114, 3.2f, 0.4f)), (MakeVector(0, 1.6f, 57), MakeVector(114, 3.2f, 0.4f)), (MakeVector(-57, 1.6f, 0), MakeVector(0.4f, 3.2f, 113.58f)), (MakeVector(57, 1.6f, 0), MakeVector(0.4f, 3.2f, 113.58f)) })
            builder.AddBox(ss, sp, wallMaterial, Surface.Concrete, 2.2f, true, 0f);
        builder.FlushBatches();

        // Each tuple is a z band between strips plus a lane value placed in the set given to
        // BuildBlock; both sides of the centre strip are filled, mirrored by side.
        foreach (var (x0, x1, lane) in new[] { (-56f, -47f, 1), (-33f, -23.5f, 0), (-16f, -6.5f, 1), (6.5f, 16f, 0), (23.5f, 33f, 1), (47f, 56f, 0) })
        foreach (var side in new[] { -1f, 1f })
        {
            // Walks outward from x 8.5; the band ends when a slot's random width would pass 55.5
            // or once x reaches 51.
            var x = 8.5f;
            while (x < 51)
            {
                var w = rng.NextRange(8, 13.5f);
                if (x + w > 55.5f) break;
                // One slot in five becomes rubble and debris instead of a block.
                if (rng.NextFloat() < 0.2f)
                {
                    builder.AddRubblePile(MakeVector(side * (x + w / 2), 0, (x0 + x1) / 2));
                    builder.AddDebris(MakeVector(side * (x + w * .3f), 0, (x0 + x1) / 2 + 2));
                    builder.FlushBatches();
                }
                else
                {
                    var n = rng.NextInt(1, 3);
                    // x00 is the block's low-x edge: with x = 8.5 and w = 10 the right block spans
                    // 8.5 to 18.5 and the mirrored left one starts at -18.5.
                    var x00 = side > 0 ? x : -(x + w);
                    var pick = new HashSet<int> { lane };
                    if (rng.NextFloat() < 0.5f) pick.Add(1 - lane);
                    // Only the first slot of a band (x still 8.5) gets the extra value, 2 on the
                    // positive side or 3 on the negative.
                    if (x < 10) pick.Add(side > 0 ? 2 : 3);
                    builder.BuildBlock(x00, x0, w, x1 - x0, n, pick, null, null, false);
                }
                var gap = rng.NextRange(2.2f, 4.5f);
                // Half the gaps get a desk at the gap centre, jittered up to 2 in z and turned a
                // quarter turn.
                if (rng.NextFloat() < 0.5f) builder.AddDesk(MakeVector(side * (x + w + gap / 2), 0, (x0 + x1) / 2 + rng.NextRange(-2f, 2f)), 1.5707964f);
                x += w + gap;
            }
        }
        builder.FlushBatches();

        // Fixed vehicle spots; each pair's second value goes straight to SpawnVehicle.
        foreach (var (p, size) in new[] { (MakeVector(-2.5f, 0, 30), 0.1f), (MakeVector(2.6f, 0, 14), 3f), (MakeVector(-2, 0, -18), 0.4f), (MakeVector(1.5f, 0, -28), 1.4f), (MakeVector(20, 0, 1.5f), 1.6f), (MakeVector(-26, 0, -2), 1.45f), (MakeVector(-41, 0, 2.5f), 1.7f), (MakeVector(33, 0, -41.5f), 1.5f), (MakeVector(-14, 0, -38), 2f), (MakeVector(38, 0, 41.5f), 1.6f), (MakeVector(-33, 0, 39), 1.4f), (MakeVector(12, 0, -42), 1.2f) })
            VehicleMeshBuilder.SpawnVehicle(builder, this, p, size);
        builder.FlushBatches();
        BuildConcreteBarrier(MakeVector(-1.5f, 0, -8), true);
        BuildConcreteBarrier(MakeVector(1.8f, 0, 8.5f), true);
        BuildSandbagWall(MakeVector(0, 0, 22), 4.2f, 3, false);
        BuildSandbagWall(MakeVector(-12, 0, -40), 3.6f, 3, true);
        BuildSandbagWall(MakeVector(24, 0, 40), 3.6f, 3, true);

        BuildTireStack(MakeVector(3, 0, -36), 4);
        BuildTireStack(MakeVector(-20, 0, 38), 3);

        foreach (var (op, oc) in new[] { (MakeVector(4, 0, 26), 0), (MakeVector(-4, 0, -32), 1), (MakeVector(15, 0, -3.8f), 2), (MakeVector(-30, 0, 3.6f), 3) })
        {
            BuildBarrel(op, oc);
        }
        foreach (var z in new[] { MakeVector(-3.5f, 0, 4), MakeVector(9, 0, -45), MakeVector(-46, 0, 44), MakeVector(30, 0, -1) }) builder.AddRubblePile(z);
        foreach (var z in new[] { MakeVector(6.4f, 0.15f, 20), MakeVector(-6.4f, 0.15f, -14), MakeVector(14, 0.15f, 5.6f), MakeVector(-22, 0.15f, -34.5f) }) builder.AddDebris(z);

        Vector3? chainPos = null;
        for (float z = -50; z <= 50; z += 14)
        {
            // Poles go every 14 units from z -50; a z within 6 of a pool is skipped and clears
            // chainPos so no wire spans a pool. Only -36 is skipped, so the pole at -50 stands
            // alone and the chain starts at -22.
            if (pools.Any(wz => MathF.Abs(z - wz) < 6f)) { chainPos = null; continue; }
            var p = builder.AddFlagpole(MakeVector(6.6f, 0.15f, z));
            if (chainPos != null)
            {
                var @from = chainPos.Value;
                // Two wires join each pole to the previous one, 0.6 either side in x.
                builder.AddWire(from + MakeVector(-0.6f, 0, 0), p + MakeVector(-0.6f, 0, 0));
                builder.AddWire(from + MakeVector(0.6f, 0, 0), p + MakeVector(0.6f, 0, 0));
            }
            chainPos = p;
        }
        builder.FlushBatches();

        // 420 tries, not 420 tarps: spots that hit a blocking box are dropped, so the count
        // depends on the seed and on everything built above.
        for (var i = 0; i < 420; i++)
        {
            float px = rng.NextRange(-56, 56), pz = rng.NextRange(-56, 56);
            var p = MakeVector(px, 0, pz);
            if (FirstBlockingBox(p, 0.3f, 1f, 0.05f, 0f) != null) continue;
            var h = rng.NextRange(0.5f, 1.2f);
            // The tarp's y comes from GroundHeight sampled just above the floor, so it rests on
            // raised ground where there is some.
            builder.AddTarp(MakeVector(p.X, GroundHeight(MakeVector(p.X, 0.3f, p.Z), 0.1f, 0.45f), p.Z), h);
        }

        // Paths are replaced, not appended, so only this layout's routes remain; four-point
        // entries are closed loops, two-point ones are segments.
        PathPoints.Clear();
        PathPoints.AddRange(new List<List<Vector3>>
        {
            new() { MakeVector(-3, 0, 44), MakeVector(-3, 0, -44), MakeVector(3, 0, -44), MakeVector(3, 0, 44) },
            new() { MakeVector(-50, 0, -2), MakeVector(50, 0, -2), MakeVector(50, 0, 2), MakeVector(-50, 0, 2) },
            new() { MakeVector(-50, 0, -42), MakeVector(50, 0, -42), MakeVector(50, 0, -38), MakeVector(-50, 0, -38) },
            new() { MakeVector(-50, 0, 38), MakeVector(50, 0, 38), MakeVector(50, 0, 42), MakeVector(-50, 0, 42) },
            new() { MakeVector(10, 0, 20), MakeVector(50, 0, 20), MakeVector(50, 0, 19), MakeVector(10, 0, 19) },
            new() { MakeVector(-10, 0, -20), MakeVector(-50, 0, -20), MakeVector(-50, 0, -19), MakeVector(-10, 0, -19) },
            new() { MakeVector(10, 0, -20), MakeVector(50, 0, -20) },
            new() { MakeVector(-10, 0, 20), MakeVector(-50, 0, 20) },
        });
        // Pruning comes after all arena geometry so the check sees every piece; the hub is built
        // afterwards, so nothing it adds is tested here.
        Markers.RemoveAll(IsBlockedAt);
        if (withHub) BuildHub(builder);
        builder.FlushShadowBatches();
    }

    /// <summary>아레나 끝에 벽으로 둘러싼 허브를 짓고 표지판을 세운다.</summary>
    private void BuildHub(WorldBuilder builder)
    {
        // Every hub piece is placed relative to EndPosition.
        var origin = EndPosition;
        PlaceMesh(PrimitiveMeshes.CreateQuad(36, 36, 4, floorMaterial), origin + MakeVector(0, 0.01f, 0));
        // Same wall scheme on a 36 by 36 floor: walls at ±17.5, side walls 34.58 long.
        foreach (var (offset, size) in new[] { (MakeVector(0, 1.3f, -17.5f), MakeVector(36, 2.6f, 0.4f)), (MakeVector(0, 1.3f, 17.5f), MakeVector(36, 2.6f, 0.4f)), (MakeVector(-17.5f, 1.3f, 0), MakeVector(0.4f, 2.6f, 34.58f)), (MakeVector(17.5f, 1.3f, 0), MakeVector(0.4f, 2.6f, 34.58f)) })
            builder.AddBox(size, origin + offset, wallMaterial, Surface.Concrete, 2.2f, true, 0f);
        builder.FlushBatches();
        BuildSandbagWall(origin + MakeVector(0, 0, -10.8f), 4.2f, 4, false);
        BuildSandbagWall(origin + MakeVector(-8, 0, -6), 3f, 3, false);
        BuildCrate(origin + MakeVector(9, 0.01f, -4), 1.1f);
        BuildCrate(origin + MakeVector(10.1f, 0.01f, -4.2f), 1f);
        BuildBarrel(origin + MakeVector(-12, 0, 6), 1);
        BuildBarrel(origin + MakeVector(-11.4f, 0, 6.5f), 2);
        BuildConcreteBarrier(origin + MakeVector(5, 0, 4), true);
        // The sign stands just inside the +Z wall (17.2 against 17.5) and is passed a value of pi.
        AddSign(AppHost.StringTable.HubTitle(), AppHost.StringTable.HubSubtitle(), origin + MakeVector(0, 2, 17.2f), 4f, 1.2f,
            MaterialFactory.CreateRgbColor(0.12f, 0.2f, 0.12f, 1f), Colors.White, 3.1415927f, null, 0.5f);
    }

    /// <summary>원점 둘레에 외벽을 세운다. 앞(+Z)과 뒤(-Z) 벽은 선택적으로 뺄 수 있다.</summary>
    private void BuildGate(WorldBuilder builder, float halfSize, bool withFrontWall = true, bool withBackWall = true)
    {
        // Side walls are always built, 0.42 shorter than the span so they fit between the end
        // walls; halfSize 57 gives 114 and 113.58, as in the default arena. Only the end walls can
        // be omitted.
        foreach (var (offset, size, enabled) in new[]
        {
            (MakeVector(0, 1.6f, -halfSize), MakeVector(2 * halfSize, 3.2f, 0.4f), withBackWall),
            (MakeVector(0, 1.6f, halfSize), MakeVector(2 * halfSize, 3.2f, 0.4f), withFrontWall),
            (MakeVector(-halfSize, 1.6f, 0), MakeVector(0.4f, 3.2f, 2 * halfSize - 0.42f), true),
            (MakeVector(halfSize, 1.6f, 0), MakeVector(0.4f, 3.2f, 2 * halfSize - 0.42f), true),
        })
        {
            if (enabled) builder.AddBox(size, offset, wallMaterial, Surface.Concrete, 2.2f, true, 0f);
        }
        builder.FlushBatches();
    }

    /// <summary>뒤쪽이 반사 수면으로 열린 야적장: 선반 줄, 철골 탑, 블록과 흩어진 소품을 배치한다.</summary>
    private void BuildYard(ulong seed)
    {
        var builder = new WorldBuilder(this) { Random = new XorShiftRandom(seed) };
        var rng = builder.Random;
        Offset = MakeVector(0, 0.02f, 50);
        // The third value is -47.5 rather than -56.4, keeping the area just inside the sea wall at
        // z -48.4.
        Bounds = (-56.4f, 56.4f, -47.5f, 56.4f);
        PlaceMesh(PrimitiveMeshes.CreateQuad(118, 118, 5, floorMaterial), Vector3.Zero);
        PlaceMesh(PrimitiveMeshes.CreateQuad(114, 10, 7, BackdropMaterial), MakeVector(0, 0.02f, 6));
        Ramps.Add((-57, 57, 1, 11, 0.02f));

        var mirror = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.05f, 0.12f, 0.14f, 1f), 0.04f, 0.3f, null);
        // Dark quad 1.6 below ground, beyond the open back edge.
        PlaceMesh(PrimitiveMeshes.CreateQuad(314, 80, 10, mirror), MakeVector(0, -1.6f, -88));
        builder.AddBox(MakeVector(114, 1.6f, 0.8f), MakeVector(0, -0.8f, -48.4f), wallMaterial, Surface.Concrete, 2f, false, 0f);
        builder.AddBox(MakeVector(114, 0.08f, 0.4f), MakeVector(0, 0.04f, -47.9f), AccentMaterial, Surface.Metal, 1f, false, 0f);
        // A 3-high collider along the low sea wall gives the open back edge a solid barrier.
        AddCollider(MakeVector(0, 1.5f, -48.3f), MakeVector(114, 3, 0.6f), Surface.Concrete);
        for (float lx = -54; lx < 54; lx += 8)
            builder.AddMesh(WorldBuilder.MakeBoxMesh(0.18f, 0.5f, 16), new Transform3D(Basis.Identity, MakeVector(lx, 0.25f, -47.6f)), CapMaterial);
        builder.FlushBatches();
        // The back wall is omitted so the yard opens onto the water; the sea wall and collider
        // close that side.
        BuildGate(builder, 57, true, false);

        {
            float[] laneZs = new[] { -41f, -32f, -23f, -14f };
            for (int li = 0; li < laneZs.Length; li++)
            {
                var lz = laneZs[li];
                for (var lx = -51f; lx < 51;)
                {
                    // 22% of the 7.5-unit slots stay empty; the skip still advances lx so spacing
                    // holds.
                    if (rng.NextFloat() < 0.22f) { lx += 7.5f; continue; }
                    var n = rng.NextInt(1, 3);
                    // t is each shelf's index in the stack, so n shelves share one spot.
                    for (var t = 0; t < n; t++) BuildRackShelf(MakeVector(lx, 0, lz), false, rng.NextInt(0, 4), t);
                    // Stacks of two or more may get a marker on top at n * 2.59 + 0.02, so 5.2 for
                    // two shelves, with x jittered up to 2.
                    if (n >= 2 && rng.NextFloat() < 0.5f) Markers.Add((MakeVector(lx + rng.NextRange(-2f, 2f), n * 2.59f + 0.02f, lz), 0));
                    // Only the last row (z -14) can get floor markers, 1.9 in front of the
                    // shelves.
                    if (li == laneZs.Length - 1 && rng.NextFloat() < 0.4f) Markers.Add((MakeVector(lx, 0.02f, lz + 1.9f), 0));
                    lx += 7.5f;
                }
            }
        }

        var ruinY = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.85f, 0.62f, 0.08f, 1f), 0.55f, 0.5f, null);
        // Four 22-high posts centred at y 11 stand on the ground; the deck sits on top at 22.8
        // with a smaller box beside it.
        foreach (var (cx, cz) in new[] { (-9f, -46.5f), (9f, -46.5f), (-9f, -38.5f), (9f, -38.5f) })
            builder.AddBox(MakeVector(1, 22, 1), MakeVector(cx, 11, cz), ruinY, Surface.Metal, 2f, true, 0f);
        builder.AddBox(MakeVector(22, 1.6f, 9.5f), MakeVector(0, 22.8f, -42.5f), ruinY, Surface.Metal, 2f, false, 0f);
        builder.AddBox(MakeVector(4, 3, 3), MakeVector(3, 20.5f, -42.5f), ruinY, Surface.Metal, 2f, false, 0f);
        builder.FlushBatches();
        builder.BuildBlock(-46, 16, 22, 14, 2, new HashSet<int> { 0, 1 }, null, null, false);
        builder.BuildBlock(-12, 20, 20, 13, 1, new HashSet<int> { 0, 1, 3 }, null, null, false);
        builder.BuildBlock(26, 14, 22, 12, 2, new HashSet<int> { 0, 2 }, null, null, false);

        {
            for (var i = 0; i < 10; i++)
            {
                float px = rng.NextRange(-48, 48), pz = rng.NextRange(-8, 44);
                var p = MakeVector(px, 0, pz);
                // A wider check than the tarp pass keeps props clear of existing boxes; with ten
                // tries, fewer than ten props may appear.
                if (FirstBlockingBox(p, 1.5f, 1.5f, 0.45f, 0f) != null) continue;
                switch (rng.NextInt(0, 3))
                {
                    case 0: BuildCrate(p, 1.2f); break;
                    case 1: BuildBarrel(p, rng.NextInt(0, 3)); BuildBarrel(p + MakeVector(0.6f, 0, 0.2f), rng.NextInt(0, 3)); break;
                    case 2: BuildConcreteBarrier(p, rng.NextFloat() < 0.5f); break;
                    default: BuildTireStack(p, rng.NextInt(2, 4)); break;
                }
            }
            foreach (var (cp, cr) in new[] { (MakeVector(-20, 0, 8), 0.3f), (MakeVector(18, 0, 4), 2.9f), (MakeVector(40, 0, 40), 1.6f) })
                VehicleMeshBuilder.SpawnVehicle(builder, this, cp, cr);
            builder.FlushBatches();

            PathPoints.Clear();
            PathPoints.AddRange(new List<List<Vector3>>
            {
                new() { MakeVector(-50, 0, -36.5f), MakeVector(50, 0, -36.5f) },
                new() { MakeVector(-50, 0, -27.5f), MakeVector(50, 0, -27.5f) },
                new() { MakeVector(-50, 0, -18.5f), MakeVector(50, 0, -18.5f) },
                new() { MakeVector(-50, 0, -9), MakeVector(50, 0, -9) },
                new() { MakeVector(-50, 0, 6), MakeVector(50, 0, 6), MakeVector(50, 0, 10), MakeVector(-50, 0, 10) },
                new() { MakeVector(-20, 0, 38), MakeVector(20, 0, 38), MakeVector(20, 0, 12), MakeVector(-20, 0, 12) },
            });
            // Runs after every prop and vehicle is placed, using IsBlockedNear instead of the
            // default arena's IsBlockedAt.
            Markers.RemoveAll(IsBlockedNear);
            builder.FlushShadowBatches();
        }
    }

    /// <summary>반투명 격자 띠와 큰 사무동 블록이 있는 아레나.</summary>
    private void BuildOffice(ulong seed)
    {
        var builder = new WorldBuilder(this) { Random = new XorShiftRandom(seed) };
        var rng = builder.Random;
        Offset = MakeVector(0, 0.02f, 48);
        Bounds = (-56.4f, 56.4f, -56.4f, 56.4f);
        PlaceMesh(PrimitiveMeshes.CreateQuad(118, 118, 7, BackdropMaterial), Vector3.Zero);
        var uGrid = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.85f, 0.85f, 0.85f, 0.7f), 0.6f, 0f, null);
        uGrid.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        // Two translucent grid strips; a line every 2.8 units, and 35% of slots get a vehicle.
        foreach (var wz in new[] { 16f, 30f })
        {
            for (var wx = -44f; wx < 44; wx += 2.8f)
            {
                builder.AddQuad(0.12f, 5f, MakeVector(wx, 0.02f, wz), uGrid);
                if (rng.NextFloat() < 0.35f)
                {
                    // Vehicles face one of two opposite directions, a quarter or three quarters of
                    // a turn, jittered up to 0.1, at the slot centre (wx + 1.4).
                    var angle = 1.5707964f + (rng.NextFloat() < 0.5f ? 0 : 3.1415927f);
                    angle += rng.NextRange(-0.1f, 0.1f);
                    VehicleMeshBuilder.SpawnVehicle(builder, this, MakeVector(wx + 1.4f, 0, wz), angle);
                }
            }
        }
        builder.FlushBatches();
        // Unlike the yard, all four walls are built.
        BuildGate(builder, 57, true, true);

        var uSlab = MaterialFactory.CreateTexturedMaterial(Palette.Bedrock, MaterialFactory.CreateRgbColor(0.78f, 0.8f, 0.84f, 1f), 0.8f, 0f, 1f, 1f, true);
        // The office block covers 60 by 30 from (-30, -40); it is the only BuildBlock call here
        // with its own materials and a true final flag.
        builder.BuildBlock(-30, -40, 60, 30, 3, new HashSet<int> { 1, 2, 3 }, uSlab, builder.Office.WoodLight, true);

        builder.BuildBlock(-52, 2, 14, 10, 2, new HashSet<int> { 0, 3 }, null, null, false);
        builder.BuildBlock(37, 4, 16, 11, 1, new HashSet<int> { 0, 2 }, null, null, false);
        foreach (var w in new[] { MakeVector(-12, 0, 6), MakeVector(12, 0, 6), MakeVector(-30, 0, 40), MakeVector(30, 0, 40) })
        {
            // Pillars go in pairs 1.2 apart.
            builder.BuildPillar(w); builder.BuildPillar(w + MakeVector(1.2f, 0, 0));
        }
        BuildConcreteBarrier(MakeVector(-4, 0, 2), true);
        BuildConcreteBarrier(MakeVector(4, 0, 2), true);
        BuildSandbagWall(MakeVector(0, 0, -4), 4.2f, 3, false);
        builder.FlushBatches();
        PathPoints.Clear();
        PathPoints.AddRange(new List<List<Vector3>>
        {
            new() { MakeVector(-40, 0, -6), MakeVector(40, 0, -6), MakeVector(40, 0, 10), MakeVector(-40, 0, 10) },
            new() { MakeVector(-40, 0, 23), MakeVector(40, 0, 23) },
            new() { MakeVector(-38, 0, -44), MakeVector(-38, 0, -6) },
            new() { MakeVector(38, 0, -44), MakeVector(38, 0, -6) },
            new() { MakeVector(-20, 0.15f, -16), MakeVector(16, 0.15f, -16) },
        });
        // Pruned with IsBlockedAbove once all geometry is in place.
        Markers.RemoveAll(IsBlockedAbove);
        builder.FlushShadowBatches();
    }
}
