/*
 * Generates pickup-truck geometry from a signed distance function and places it as level props.
 * GetVehicleMesh samples BodyDistance and MaterialAt through SurfaceNets once per variant and
 * caches the result under a lock. GetPaintedMesh then turns that data into a mesh for each variant
 * and paint pair. SpawnVehicle draws every choice from the builder's shared generator, then adds
 * the body node, wheels, trim boxes and finally world-space colliders from AddBoxColliders. The
 * same seed and call order always give the same vehicles.
 */
using System;
using System.Collections.Generic;
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

public static class VehicleMeshBuilder
{
    /// <summary>
    /// Created on first use by TireMesh and shared by every wheel of every vehicle.
    /// </summary>
    private static ArrayMesh tireMesh;

    private static Vector3 Vec(float x, float y, float z) => new(x, y, z);

    /// <summary>
    /// Returns the distance to the body surface, negative inside. Taking Max with a plane's signed
    /// distance keeps only the side behind that plane, which slants the front and rear of the lower
    /// hull. Variant 2 is longer and gets a short cab plus a bed.
    /// </summary>
    private static float BodyDistance(Vector3 p, int variant)
    {
        float fenderHalf = variant == 2 ? 2.35f : 2.2f;
        float distance = SdfShapes.RoundedBoxDistance(p, Vec(0f, 0.6f, 0f), Vec(fenderHalf, 0.3f, 0.88f), 0.17f);
        Vector3 offset = p - Vec(fenderHalf - 0.05f, 0.86f, 0f);
        distance = MathF.Max(distance, offset.Dot(Vec(0.55f, 1f, 0f).Normalized()));
        offset = p - Vec(-fenderHalf + 0.05f, 0.88f, 0f);
        distance = MathF.Max(distance, offset.Dot(Vec(-0.45f, 1f, 0f).Normalized()));
        if (variant == 2)
        {
            float cab = SdfShapes.RoundedBoxDistance(p, Vec(0.55f, 1.2f, 0f), Vec(0.75f, 0.33f, 0.82f), 0.14f);
            offset = p - Vec(1.12f, 1f, 0f);
            cab = MathF.Max(cab, offset.Dot(Vec(0.7f, 1f, 0f).Normalized()));
            distance = SdfShapes.SmoothUnion(distance, cab, 0.06f);
            float bed = SdfShapes.RoundedBoxDistance(p, Vec(-1.15f, 0.98f, 0f), Vec(1.1f, 0.12f, 0.84f), 0.04f);
            // Intersecting the bed slab with the negated inner box hollows out a tub, leaving
            // walls and a floor about 0.08 thick.
            distance = SdfShapes.SmoothUnion(distance, MathF.Max(bed, -SdfShapes.RoundedBoxDistance(p, Vec(-1.15f, 1.06f, 0f), Vec(1.02f, 0.12f, 0.76f), 0.02f)), 0.02f);
        }
        else
        {
            // Variant 1 extends the cab rear to -1.55 and cuts it with a plane whose normal is
            // closer to vertical, so its rear slopes more gently than variant 0.
            float rearX = variant == 1 ? -1.55f : -1.3f;
            float cab = SdfShapes.RoundedBoxDistance(p, Vec(-0.2f, 1.2f, 0f), Vec(1.2f, 0.32f, 0.8f), 0.2f);
            offset = p - Vec(0.95f, 0.95f, 0f);
            cab = MathF.Max(cab, offset.Dot(Vec(0.85f, 1f, 0f).Normalized()));
            offset = p - Vec(rearX, 0.95f, 0f);
            cab = MathF.Max(cab, offset.Dot((variant == 1 ? Vec(-0.25f, 1f, 0f) : Vec(-0.95f, 1f, 0f)).Normalized()));
            distance = SdfShapes.SmoothUnion(distance, cab, 0.08f);
        }
        foreach (float wheelX in new[] { 1.35f, -1.35f })
        {
            // Each wheel cutout is a disc of radius 0.43 around (wheelX, 0.33), limited to |Z| >
            // 0.55, so subtracting it carves arches into the outer flanks without hollowing the
            // middle.
            float wheel = MathF.Max(MathHelper.Hypot(p.X - wheelX, p.Y - 0.33f) - 0.43f, 0.55f - MathF.Abs(p.Z));
            distance = MathF.Max(distance, -wheel);
        }
        return distance;
    }

    /// <summary>
    /// Returns 0, 1 or 2, which index the paint, glass and accent array in GetPaintedMesh. Since
    /// &amp;&amp; binds tighter than ||, accent covers everything below Y 0.36 plus the ends past
    /// |X| 2.12 below 0.72. Glass covers the band above 0.98 and below beltTop, but for variant 2
    /// only where X &gt; -0.15, so a point at X -0.5, Y 1.2 over the bed stays paint.
    /// </summary>
    private static int MaterialAt(Vector3 p, int variant)
    {
        if (p.Y < 0.36f || MathF.Abs(p.X) > 2.12f && p.Y < 0.72f) { return 2; }
        float beltTop = variant == 2 ? 1.48f : 1.44f;
        if (p.Y > 0.98f && p.Y < beltTop)
        {
            if (variant == 2)
            {
                if (p.X > -0.15f) { return 1; }
            }
            else
            {
                return 1;
            }
        }
        return 0;
    }

    public static MeshData GetVehicleMesh(int variant)
    {
        // Generating inside the lock means parallel callers never build the same variant twice or
        // write the dictionary at the same time.
        lock (cacheLock)
        {
            if (meshDataCache.TryGetValue(variant, out var cached)) { return cached; }
            var data = SurfaceNets.Generate(Vec(-2.6f, -0.02f, -1.05f), Vec(2.6f, 1.75f, 1.05f), 0.035f, 3, 2f, 0.6f,
                p =>
                {
                    return BodyDistance(p, variant);
                }, p =>
                {
                    return MaterialAt(p, variant);
                }, (p, normal) =>
                {
                    // Darkens the vertex colour by up to a quarter through SmoothStep over Y
                    // between 0.25 and 0.85.
                    return Vector3.One * (1f - 0.25f * MathHelper.SmoothStep(0.85f, 0.25f, p.Y));
                });
            meshDataCache[variant] = data;
            return data;
        }
    }

    /// <summary>
    /// Fills the cache for all three variants up front, so a later spawn only pays for mesh
    /// conversion.
    /// </summary>
    public static void PreloadVariants()
    {
        for (var variant = 0; variant < 3; variant++) { GetVehicleMesh(variant); }
    }

    /// <summary>
    /// Converts cached MeshData into an ArrayMesh once per variant and paint pair and reuses it for
    /// later vehicles with the same pair.
    /// </summary>
    private static ArrayMesh GetPaintedMesh(int variant, Material paint, Material glass, Material accent)
    {
        if (meshCache.TryGetValue((variant, paint), out var mesh)) { return mesh; }
        mesh = SurfaceNets.ToMesh(GetVehicleMesh(variant), Vector3.Zero, new[] { paint, glass, accent });
        meshCache[(variant, paint)] = mesh;
        return mesh;
    }

    public static void SpawnVehicle(World.WorldBuilder builder, World world, Vector3 origin, float angle)
    {
        // Random draws happen in a fixed order: paint, wreck flag, variant, per-wheel drops, then
        // trim. Reordering them changes every vehicle produced from a given seed.
        XorShiftRandom random = builder.Random;
        StandardMaterial3D paint = random.PickRandom<StandardMaterial3D>(builder.PropMaterials);
        Quaternion rotationQuat = new Quaternion(Vector3.Up, angle);
        Basis rotation = new Basis(rotationQuat);
        bool wrecked = random.NextFloat() < 0.5f;
        // A wreck sits 0.1 lower and each of its wheels has a 30% chance of being left off. The
        // per-wheel draw only happens for wrecks because && short-circuits.
        float sink = wrecked ? -0.1f : 0f;
        // NextInt is inclusive, so this yields 0, 1 or 2.
        int variant = random.NextInt(0, 2);
        placedInstances.Add((origin, angle, variant));
        var body = new MeshInstance3D
        {
            Mesh = GetPaintedMesh(variant, paint, world.GlassMat, builder.AccentMaterial),
            Position = origin + Vec(0f, sink, 0f),
            Quaternion = rotationQuat
        };
        world.PropRoot.AddChild(body);

        // Offsets are in vehicle space and are rotated about Up before origin is added, so parts
        // follow the body's heading.
        void AddPart(Mesh mesh, Material material, Vector3 offset, Basis basis)
        {
            builder.AddMesh(mesh, new Transform3D(rotation * basis, origin + rotation * offset), material);
        }

        // A quarter turn about X lays the tire and hub meshes on their side.
        Basis wheelBasis = new Basis(Vector3.Right, 1.5707964f);
        foreach (var (wheelX, wheelZ) in new[] { (1.35f, 0.8f), (1.35f, -0.8f), (-1.35f, 0.8f), (-1.35f, -0.8f) })
        {
            if (wrecked && random.NextFloat() < 0.3f) { continue; }
            // Wheels sink only 80% as far as the body: 0.33 - 0.08 = 0.25 for a wreck.
            float wheelY = 0.33f + sink * 0.8f;
            AddPart(TireMesh, world.RubberMat, Vec(wheelX, wheelY, wheelZ), wheelBasis);
            AddPart(World.WorldBuilder.MakeBoxMesh(0.21f, 0.16f, 18), builder.BaseMaterial, Vec(wheelX, wheelY, wheelZ), wheelBasis);
            AddPart(World.WorldBuilder.MakeBoxMesh(0.06f, 0.2f, 12), builder.AccentMaterial, Vec(wheelX, wheelY, wheelZ), wheelBasis);
        }

        StandardMaterial3D trimMaterial = random.NextFloat() < 0.2f ? builder.MetalMaterial : builder.ClothMaterial;
        float halfLength = variant == 2 ? 2.38f : 2.24f;
        foreach (float side in new[] { -1f, 1f })
        {
            builder.AddMeshAt(Vec(0.06f, 0.12f, 0.34f), new Transform3D(rotation, origin + rotation * Vec(halfLength, 0.74f + sink, side * 0.6f)), trimMaterial);
            builder.AddMeshAt(Vec(0.06f, 0.14f, 0.3f), new Transform3D(rotation, origin + rotation * Vec(-halfLength + 0.02f, 0.78f + sink, side * 0.62f)), builder.BrickMaterial);
            // Small painted boxes on both sides at Z ±0.98, placed further forward for variant 2.
            builder.AddMeshAt(Vec(0.14f, 0.09f, 0.16f), new Transform3D(rotation, origin + rotation * Vec(variant == 2 ? 1f : 0.82f, 1.02f + sink, side * 0.98f)), paint);
        }
        builder.AddMeshAt(Vec(0.02f, 0.11f, 0.46f), new Transform3D(rotation, origin + rotation * Vec(halfLength + 0.01f, 0.46f + sink, 0f)), builder.Outline);
        builder.AddMeshAt(Vec(0.02f, 0.11f, 0.46f), new Transform3D(rotation, origin + rotation * Vec(-halfLength, 0.5f + sink, 0f)), builder.Outline);

        // Collider heights include the sink so they match the visible body.
        float beltY = 0.98f + sink;
        float roofY = (variant == 2 ? 1.52f : 1.5f) + sink;
        (float cabStart, float cabEnd) = variant == 2 ? (-0.2f, 1.2f) : variant == 1 ? (-1.6f, 1f) : (-1.35f, 0.95f);
        // The lower hull runs up to the belt line and the cab up to the roof; variant 2 adds a
        // thin strip for the bed floor.
        AddBoxColliders(world, origin, rotationQuat, -halfLength, halfLength, 0.86f, 0f, beltY);
        AddBoxColliders(world, origin, rotationQuat, cabStart, cabEnd, 0.8f, beltY, roofY);
        if (variant == 2)
        {
            AddBoxColliders(world, origin, rotationQuat, -2.25f, -0.05f, 0.84f, beltY, beltY + 0.12f);
        }
    }

    private static ArrayMesh TireMesh => tireMesh ??= PrimitiveMeshes.CreateCylinder(0.2f, 0.33f, 0.22f, 24);

    /// <summary>
    /// AddCollider is given only a center and a size, so rotated regions are approximated with
    /// axis-aligned boxes. Near multiples of 90 degrees, where cx is close to 1 or 0, one box
    /// suffices. Otherwise the region is cut into spans of about 0.35 along X (at least 2) and 3
    /// slabs across Z. Each piece becomes the bounding box of its rotated rectangle, so a hull 4.48
    /// long gives 13 spans and 39 boxes.
    /// </summary>
    private static void AddBoxColliders(World world, Vector3 origin, Quaternion q, float x0, float x1, float z0, float y0, float y1)
    {
        float cx = MathF.Abs((q * Vec(1f, 0f, 0f)).X);
        bool axisAligned = cx > 0.9997f || cx < 0.025f;
        int spans = axisAligned ? 1 : System.Math.Max(2, (int)MathF.Ceiling((x1 - x0) / 0.35f));
        int slabs = axisAligned ? 1 : 3;
        for (int i = 0; i < spans; i++)
        {
            for (int k = 0; k < slabs; k++)
            {
                float xm = (x1 - x0) / spans;
                float zm = 2f * z0 / slabs;
                var c = Vec(x0 + xm * (i + 0.5f), (y0 + y1) / 2f, -z0 + zm * (k + 0.5f));
                var wc = origin + q * c;
                var ax = q * Vec(xm / 2f, 0f, 0f);
                var az = q * Vec(0f, 0f, zm / 2f);
                // Each world axis of the half-extent sums the projections of both rotated
                // half-axes.
                float hx = MathF.Abs(ax.X) + MathF.Abs(az.X);
                float hz = MathF.Abs(ax.Z) + MathF.Abs(az.Z);
                // The vertical center comes from y0..y1 plus origin.Y, since the rotation is about
                // Up only.
                world.AddCollider(Vec(wc.X, (y0 + y1) / 2f + origin.Y, wc.Z), Vec(hx * 2f, y1 - y0, hz * 2f), Surface.Metal);
            }
        }
    }

    /// <summary>
    /// Holds one entry per variant and is only touched under cacheLock.
    /// </summary>
    private static readonly Dictionary<int, MeshData> meshDataCache = new();

    private static readonly Dictionary<(int, Material), ArrayMesh> meshCache = new();

    /// <summary>
    /// Records the origin, angle and variant of every spawned vehicle, in spawn order.
    /// </summary>
    public static readonly List<(Vector3, float, int)> placedInstances = new();

    private static readonly object cacheLock = new();
}
