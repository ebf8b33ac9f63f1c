/*
 * Creates and ages short-lived combat visuals as children of one Node3D: particle bursts,
 * projected decals, a pooled set of falling blood drops, spreading floor pools, tumbling debris
 * and fading explosion lights. The owner must call Process(delta) every frame, because nothing
 * else advances drops, pools, debris, lights or timed frees. Spawn methods add nodes to lists,
 * queues or fixed arrays and record how long each may live, and Process later moves or frees them.
 * Landing drops feed AddBloodPool, and pools that reach a drop-off spill their extra volume back
 * out as new drops through SpawnBlood. Each kind of effect has its own cap, and the oldest entries
 * are freed first once a cap is passed.
 */
using System;
using System.Collections.Generic;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>Short-lived visual feedback for hits, blood, shell casings and explosions.</summary>
public sealed partial class Effects : Node3D
{
    /// <summary>
    /// Used for raycasts and ground-height probes by impacts, debris, drops and pool-edge searches.
    /// </summary>
    private readonly World _world;
    private readonly MaterialTextures _assets;

    /// <summary>
    /// The shared billboard materials are built once in the constructor; the two explosion
    /// materials are created on the first explosion.
    /// </summary>
    private StandardMaterial3D _sparkMat = null!;
    private StandardMaterial3D _flashSmokeMat = null!;
    private StandardMaterial3D _mistMat = null!;
    private StandardMaterial3D _debrisMat = null!;
    private StandardMaterial3D _dropletMat = null!;
    private readonly Queue<Decal> _impacts = new();
    private readonly Queue<Decal> _bloodStains = new();
    /// <summary>
    /// Nodes waiting to be freed, each with its remaining seconds; Process counts them down and
    /// frees them at zero or below.
    /// </summary>
    private readonly List<(Node node, float life)> _puffs = new();

    /// <summary>
    /// Per-piece state for tumbling casings and debris, moved by Process until timeLeft runs out.
    /// </summary>
    private sealed class Debris
    {
        public Node3D body;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float timeLeft;
        /// <summary>
        /// After three bounces a piece lies still until timeLeft reaches zero.
        /// </summary>
        public int bounces;
        /// <summary>
        /// AddDebris sets this to true and SpawnShellCasing leaves it false; it decides the resting
        /// rotation and whether the first landing plays a sound.
        /// </summary>
        public bool isCasing;
    }

    /// <summary>
    /// A growing floor pool; volume drives the target radius as sqrt(volume/π).
    /// </summary>
    private sealed class BloodPool
    {
        public Decal decal;
        public Vector3 center;
        public float volume;
        public float radius;
        /// <summary>
        /// Volume pushed past the edge cap, paid back out as drips of 0.0035 each.
        /// </summary>
        public float excess;
        public float dripTimer;
        /// <summary>
        /// Horizontal direction of the nearest drop-off; when set, the pool's center stays fixed
        /// and spreadRate caps its radius.
        /// </summary>
        public Vector3? edgeNormal;
        /// <summary>
        /// Read only when edgeNormal is set, where it holds the edge distance from FindPoolEdge and
        /// serves as the largest allowed radius.
        /// </summary>
        public float spreadRate = 9f;
    }

    private readonly List<Debris> _debris = new();
    /// <summary>
    /// Casing meshes are cached per weapon so every casing of one weapon shares a single mesh and
    /// material.
    /// </summary>
    private readonly Dictionary<WeaponID, Mesh> _casingMesh = new();

    private const int MaxImpactDecals = 220;
    private const int MaxBloodStains = 90;
    private const int MaxDebris = 40;

    /// <summary>
    /// Bit values for Decal.CullMask, so world marks and body marks land on different render
    /// layers.
    /// </summary>
    public const uint WorldDecalLayer = 1;
    public const uint BodyDecalLayer = 4;
    private readonly List<MeshInstance3D> _dropNodes = new();
    private readonly List<BloodPool> _pools = new();
    /// <summary>
    /// Each entry holds a light, its elapsed time, its total duration and its starting energy.
    /// </summary>
    private readonly List<(OmniLight3D light, float t, float dur, float peak)> _flickers = new();
    private readonly Queue<Decal> _scorches = new();
    // Falling drops; they land as floor pools.
    private const int DropCount = 180;
    private const int MaxBloodPools = 90;
    /// <summary>
    /// Parallel arrays indexed like _dropNodes; all are allocated together by EnsureBloodDrops.
    /// </summary>
    private Vector3[] _dropVelocity = null!;
    private float[] _dropSize = null!;
    private bool[] _dropActive = null!;
    /// <summary>
    /// Next ring slot to use; once all 180 are busy, new drops overwrite the oldest.
    /// </summary>
    private int _dropNext;
    /// <summary>
    /// Limits floor splat decals to one per 0.05 s; UpdateBloodDrops lowers it and OnDropLanded
    /// resets it.
    /// </summary>
    private float _splatCooldown;
    /// <summary>
    /// Static, so every instance shares the two textures built on first use.
    /// </summary>
    private static ImageTexture _scorchTexture = null!;
    private static ImageTexture _scorchTextureFlipped = null!;
    private StandardMaterial3D _explosionMat = null!;
    private StandardMaterial3D _explosionSmokeMat = null!;


    public Effects(World world, MaterialTextures assets)
    {
        _world = world;
        _assets = assets;
        Name = "Effects";

        // Only _flashSmokeMat is additive and unshaded; the others blend with alpha and take
        // lighting.
        _sparkMat = MakeMat((Texture2D)assets.Pale, Colors.White, false);
        _flashSmokeMat = MakeMat((Texture2D)assets.SoftGlow, MaterialFactory.CreateRgbColor(1f, 0.8f, 0.45f, 1f), true);
        _mistMat = MakeMat((Texture2D)assets.Ember, Colors.White, false);
        _debrisMat = MakeMat((Texture2D)assets.Pale, MaterialFactory.CreateRgbColor(0.4f, 0.3f, 0.2f, 1f), false);
        _dropletMat = MakeMat((Texture2D)assets.Glow, Colors.White, false);
    }

    /// <summary>
    /// Returns a particle material whose quads face the camera and whose per-particle vertex color,
    /// from the tint and fade ramp, multiplies the texture.
    /// </summary>
    private static StandardMaterial3D MakeMat(Texture2D tex, Color tint, bool additive)
    {
        var mat = new StandardMaterial3D
        {
            AlbedoTexture = tex,
            AlbedoColor = tint,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            ShadingMode = additive ? BaseMaterial3D.ShadingModeEnum.Unshaded : BaseMaterial3D.ShadingModeEnum.PerPixel,
            BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
        };
        return mat;
    }


    /// <summary>Rotation whose +Y axis is <paramref name="dir"/>, spun by a random roll about it.</summary>
    private static Basis DecalBasis(Vector3 dir)
    {
        // Up is swapped for Right when n is within about 18° of vertical, so the cross product
        // never collapses to zero length.
        Vector3 n = dir.Normalized();
        Vector3 reference = MathF.Abs(n.Y) < 0.95f ? Vector3.Up : Vector3.Right;
        Vector3 x = reference.Cross(n).Normalized();
        Vector3 z = x.Cross(n).Normalized();
        return new Basis(x, n, z).Rotated(n, MathHelper.RandomRange(0f, MathF.PI * 2f));
    }

    /// <summary>World-anchored decal that fades near its box edges, so no rim line shows.</summary>
    private Decal Decal(Texture2D tex, Vector3 pos, Vector3 normal, float w, float l, uint cullMask, Node3D parent = null)
    {
        // Size is (w, l, w): l is the projection depth along the normal, and the fades keep the
        // edges of that depth and of grazing surfaces soft.
        var d = new Decal { TextureAlbedo = tex, Size = new Vector3(w, l, w), CullMask = cullMask, UpperFade = 0.1f, LowerFade = 0.1f, NormalFade = 0.35f };
        (parent ?? this).AddChild(d);
        // The transform is set after AddChild, so it is a world placement whatever the parent is.
        d.GlobalTransform = new Transform3D(DecalBasis(normal), pos);
        return d;
    }

    /// <summary>
    /// Fires one OneShot CPU particle burst with every particle released at once, then hands the
    /// node to _puffs so it is freed once the particles are gone.
    /// </summary>
    private void Burst(Vector3 pos, Vector3 dir, StandardMaterial3D mat, int count,
        float vMin, float vMax, float spread, float scaleMin, float scaleMax, float lifetime,
        float gravity, Color tint, float damping = 0f)
    {
        // Alpha fades from 1 to 0 over each particle's life.
        var ramp = new Gradient();
        ramp.SetColor(0, Colors.White);
        ramp.SetColor(1, new Color(1f, 1f, 1f, 0f));
        var p = new CpuParticles3D
        {
            Emitting = false,
            OneShot = true,
            Explosiveness = 1f,
            Amount = count,
            Lifetime = lifetime,
            Mesh = new QuadMesh { Size = Vector2.One, Material = mat },
            Direction = dir,
            Spread = spread,
            InitialVelocityMin = vMin,
            InitialVelocityMax = vMax,
            Gravity = new Vector3(0f, -gravity, 0f),
            ScaleAmountMin = scaleMin,
            ScaleAmountMax = scaleMax,
            Color = tint,
            DampingMin = damping,
            DampingMax = damping,
            LocalCoords = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ColorRamp = ramp,
        };
        // The node must be in the tree before GlobalPosition is set and Restart begins the
        // emission.
        AddChild(p);
        p.GlobalPosition = pos;
        p.Restart();
        p.Emitting = true;
        // The 0.3 s margin lets the last particles finish fading before the node is freed.
        _puffs.Add((p, lifetime + 0.3f));
    }

    /// <summary>
    /// Dust, then sparks or debris depending on the surface, then a bullet-hole decal on every
    /// surface except glass.
    /// </summary>
    public void SpawnSurfaceImpact(Vector3 pos, Vector3 normal, Surface surface, Vector3 incoming)
    {
        // Reflects incoming about the normal; the burst leans 75% along the normal and 25% along
        // the bounce.
        Vector3 refl = (incoming - normal * 2f * incoming.Dot(normal)).Normalized();
        Vector3 burstDir = (normal * 0.75f + refl * 0.25f).Normalized();

        Color dust = surface switch
        {
            Surface.Dirt or Surface.Sandbag => MaterialFactory.CreateRgbColor(0.55f, 0.47f, 0.36f, 0.85f),
            Surface.Wood => MaterialFactory.CreateRgbColor(0.55f, 0.42f, 0.28f, 0.8f),
            Surface.Metal => MaterialFactory.CreateRgbColor(0.6f, 0.6f, 0.6f, 0.45f),
            Surface.Rubber => MaterialFactory.CreateRgbColor(0.2f, 0.2f, 0.2f, 0.6f),
            _ => MaterialFactory.CreateRgbColor(0.7f, 0.68f, 0.64f, 0.8f),
        };
        Burst(pos + normal * 0.03f, burstDir, _sparkMat,
            7, 0.4f, 2.2f, 28f, 0.12f, 0.35f, 1.1f, 0.6f, dust, damping: 2.5f);

        // && binds tighter than ||, so metal always sparks (14 particles) and concrete sparks 35%
        // of the time (5 particles).
        if (surface == Surface.Metal || surface == Surface.Concrete && MathHelper.Chance(0.35f))
            Burst(pos + normal * 0.02f, burstDir, _flashSmokeMat,
                surface == Surface.Metal ? 14 : 5, 3f, 9f, 40f, 0.015f, 0.035f, 0.35f, 9f, Colors.White);

        if (surface == Surface.Wood || surface == Surface.Dirt || surface == Surface.Sandbag)
            Burst(pos + normal * 0.02f, burstDir, _debrisMat,
                6, 1.5f, 4f, 35f, 0.02f, 0.05f, 0.8f, 9.8f, Colors.White);

        // Bullet hole mark.
        if (surface != Surface.Glass)
        {
            // Metal gets the smallest hole at 0.07, wood 0.085, and all other surfaces 0.1.
            float size = surface == Surface.Metal ? 0.07f : surface == Surface.Wood ? 0.085f : 0.1f;
            var hole = Decal((Texture2D)_assets.Vignette, pos, normal, size, 0.12f, WorldDecalLayer);
            // Holes pass through a FIFO queue capped at 220, and each enqueue frees the oldest
            // extras.
            _impacts.Enqueue(hole);
            while (_impacts.Count > MaxImpactDecals) _impacts.Dequeue().QueueFree();
        }
    }

    public void SpawnBodyImpact(Vector3 pos, Vector3 normal, Vector3 incoming, float intensity, bool headshot)
    {
        // The count truncates, so intensity 1 gives 8 mist puffs, or (int)11.2 = 11 on a headshot,
        // and the droplet burst gets 4 more.
        int count = (int)(8f * intensity * (headshot ? 1.4f : 1f));
        Burst(pos, (incoming * 0.8f + normal * 0.2f).Normalized(), _mistMat,
            count, 1.5f, 4.5f * intensity, 22f, 0.12f, 0.35f * intensity, 0.55f, 0.8f, Colors.White, damping: 3f);
        Burst(pos, (incoming + Vector3.Up * 0.2f).Normalized(), _dropletMat,
            count + 4, 2.5f, 6f, 25f, 0.02f, 0.05f, 0.9f, 9.8f, Colors.White);

        // Blood splatter on walls behind the target.
        var ray = _world.Raycast(pos, pos + incoming * 3.2f, false);
        if (ray.HasValue)
        {
            var r = ray.Value;
            // The last factor shrinks the stain as r.Height grows: Height 0 gives 1.2, Height 1
            // gives 0.7, and Height 1.4 or more clamps to 0.5.
            float size = MathHelper.RandomRange(0.6f, 1.2f) * intensity * (headshot ? 1.3f : 1f) * MathHelper.Clamp(1.2f - r.Height * 0.5f, 0.5f, 1.2f);
            Blood((Texture2D)_assets.PebbleMaps[MathHelper.RandomInt(_assets.PebbleMaps.Count)], r.Position, r.Direction, size);
        }

        // A second ray goes 2.5 down and slightly along the shot to put a smaller stain on the
        // floor.
        var ray2 = _world.Raycast(pos, pos + new Vector3(incoming.X * 1.2f, -2.5f, incoming.Z * 1.2f), false);
        if (ray2.HasValue)
            Blood((Texture2D)_assets.PebbleMaps[MathHelper.RandomInt(_assets.PebbleMaps.Count)], ray2.Value.Position, ray2.Value.Direction, MathHelper.RandomRange(0.35f, 0.7f) * intensity);
    }

    /// <summary>
    /// Uses the same decal path and cap as blood stains, projected straight down.
    /// </summary>
    public void SpawnScorchMark(Vector3 pos, float scale)
    {
        Blood((Texture2D)_assets.Swirl, pos, Vector3.Up, scale);
    }

    public void SpawnDecal(Texture2D tex, Vector3 pos, Vector3 normal, float size)
    {
        Blood(tex, pos, normal, size);
    }

    /// <summary>
    /// Blood stains, scorch marks, smears and generic decals all share one FIFO capped at 90, so a
    /// burst of any one kind pushes out the others.
    /// </summary>
    private void Blood(Texture2D tex, Vector3 pos, Vector3 normal, float size)
    {
        var decal = Decal(tex, pos, normal, size, 0.3f, WorldDecalLayer);
        _bloodStains.Enqueue(decal);
        while (_bloodStains.Count > MaxBloodStains) _bloodStains.Dequeue().QueueFree();
    }

    /// <summary>
    /// Parented to the given node so the mark moves with it, and left out of every cap and queue.
    /// </summary>
    public void AttachDecalToNode(Node3D node, Vector3 pos, Vector3 normal, bool large)
    {
        Decal((Texture2D)_assets.PebbleMaps[MathHelper.RandomInt(_assets.PebbleMaps.Count)], pos, normal,
            large ? 0.16f : 0.1f, 0.2f, BodyDecalLayer, node).NormalFade = 0.1f;
    }

    private Mesh GetCasingMesh(WeaponStats stats)
    {
        if (_casingMesh.TryGetValue(stats.WeaponId, out var mesh)) return mesh;
        var mat = new StandardMaterial3D
        {
            AlbedoColor = stats.WeaponId == WeaponID.Glock || stats.WeaponId == WeaponID.M24
                ? MaterialFactory.CreateRgbColor(0.78f, 0.6f, 0.3f, 1f)
                : MaterialFactory.CreateRgbColor(0.8f, 0.62f, 0.3f, 1f),
            Metallic = 0.9f,
            Roughness = 0.3f,
        };
        // The cylinder's radii come from stats.AimSmoothing (top 85% of bottom) and its height
        // from stats.ShellEjectDistance.
        mesh = new CylinderMesh
        {
            TopRadius = stats.AimSmoothing * 0.85f,
            BottomRadius = stats.AimSmoothing,
            Height = stats.ShellEjectDistance,
            RadialSegments = 8,
            Rings = 1,
            Material = mat,
        };
        _casingMesh[stats.WeaponId] = mesh;
        return mesh;
    }

    public void SpawnShellCasing(Vector3 pos, Vector3 velocity, WeaponStats stats, Basis basis)
    {
        var casing = new MeshInstance3D { Mesh = GetCasingMesh(stats) };
        AddChild(casing);
        // The extra quarter turn about X lays the cylinder's long axis along the basis' Z axis.
        casing.GlobalTransform = new Transform3D(basis * new Basis(Vector3.Right, MathF.PI * 0.5f), pos);
        _debris.Add(new Debris
        {
            body = casing,
            velocity = velocity,
            angularVelocity = new Vector3(MathHelper.RandomRange(-30f, 30f), MathHelper.RandomRange(-20f, 20f), MathHelper.RandomRange(-30f, 30f)),
            timeLeft = 6f,
        });
        // Casings and AddDebris pieces share the 40-entry cap, and index 0 is always the oldest.
        while (_debris.Count > MaxDebris)
        {
            _debris[0].body.QueueFree();
            _debris.RemoveAt(0);
        }
    }

    public void ScheduleFree(Node node, float life)
    {
        _puffs.Add((node, life));
    }

    /// <summary>
    /// Keeps the piece's world transform across the reparent, since AddChild alone would place it
    /// relative to this node.
    /// </summary>
    public void AddDebris(Node3D piece, Vector3 velocity)
    {
        Transform3D xform = piece.GlobalTransform;
        AddChild(piece);
        piece.GlobalTransform = xform;
        _debris.Add(new Debris
        {
            body = piece,
            velocity = velocity,
            angularVelocity = new Vector3(MathHelper.RandomRange(-6f, 6f), MathHelper.RandomRange(-6f, 6f), MathHelper.RandomRange(-6f, 6f)),
            timeLeft = 12f,
            isCasing = true,
        });
        while (_debris.Count > MaxDebris)
        {
            _debris[0].body.QueueFree();
            _debris.RemoveAt(0);
        }
    }

    /// <summary>
    /// Drops and lights update first; then timed frees and debris are walked backwards so RemoveAt
    /// does not skip the next entry.
    /// </summary>
    public void Process(float delta)
    {
        UpdateBloodDrops(delta);
        UpdateFlashLights(delta);

        for (int i = _puffs.Count - 1; i >= 0; i--)
        {
            var (node, life) = _puffs[i];
            life -= delta;
            if (life <= 0f)
            {
                // The node may already be gone, for example when ScheduleFree was given a node
                // that something else freed.
                if (GodotObject.IsInstanceValid(node)) node.QueueFree();
                _puffs.RemoveAt(i);
            }
            else
            {
                _puffs[i] = (node, life);
            }
        }

        for (int i = _debris.Count - 1; i >= 0; i--)
        {
            Debris piece = _debris[i];
            piece.timeLeft -= delta;
            if (piece.timeLeft <= 0f)
            {
                piece.body.QueueFree();
                _debris.RemoveAt(i);
            }
            else if (piece.bounces < 3)
            {
                // Plain gravity on Y, then a ground probe at the next position; landing needs
                // downward motion, so a piece still rising through the floor is not snapped.
                piece.velocity.Y -= 9.8f * delta;
                Vector3 next = piece.body.GlobalPosition + piece.velocity * delta;
                float ground = _world.GroundHeight(next, 0.02f, 0.3f);
                if (next.Y < ground + 0.004f && piece.velocity.Y < 0f)
                {
                    next.Y = ground + 0.004f;
                    if (piece.bounces == 0 && !piece.isCasing && AudioSystem.Instance != null)
                        AudioSystem.Instance.PlayClip(AppHost.StringTable.L(), Bus.Foot, 0.5f);
                    // Each bounce keeps 45% of horizontal speed and 32% of vertical speed: a
                    // landing at -4 m/s rebounds at 1.28 m/s.
                    piece.velocity = new Vector3(piece.velocity.X * 0.45f, -piece.velocity.Y * 0.32f, piece.velocity.Z * 0.45f);
                    piece.angularVelocity *= 0.4f;
                    piece.bounces++;
                    if (piece.bounces >= 3)
                    {
                        // On the third bounce the piece gets a random yaw; entries with isCasing
                        // false also get a quarter turn about X. The continue skips the free
                        // movement for that frame.
                        piece.body.GlobalTransform = new Transform3D(
                            new Basis(Vector3.Up, MathHelper.RandomRange(0f, 6.28f))
                            * (piece.isCasing ? Basis.Identity : new Basis(Vector3.Right, MathF.PI * 0.5f)), next);
                        continue;
                    }
                }
                piece.body.GlobalPosition = next;
                piece.body.RotateObjectLocal(Vector3.Right, piece.angularVelocity.X * delta);
                piece.body.RotateObjectLocal(Vector3.Up, piece.angularVelocity.Y * delta);
            }
        }
    }

    /// <summary>
    /// Maps the blood-amount setting, clamped to 0..2, to a multiplier of 0.55, 1 or 1.6.
    /// </summary>
    public static float BloodScale => new float[] { 0.55f, 1f, 1.6f }[Math.Clamp(GameSettings.Instance.BloodAmount, 0, 2)];

    /// <summary>
    /// Builds the 180 drop spheres on the first blood spawn; the early return makes later calls
    /// free.
    /// </summary>
    private void EnsureBloodDrops()
    {
        if (_dropNodes.Count > 0) return;
        var mat = new StandardMaterial3D
        {
            AlbedoColor = MaterialFactory.CreateRgbColor(0.3f, 0.005f, 0.004f, 1f),
            Roughness = 0.1f,
        };
        // Unit-radius sphere, so the node's basis scale equals the drop radius in world units.
        var sphere = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 8, Rings = 4, Material = mat };
        _dropVelocity = new Vector3[DropCount];
        _dropSize = new float[DropCount];
        _dropActive = new bool[DropCount];
        for (int i = 0; i < DropCount; i++)
        {
            var node = new MeshInstance3D
            {
                Mesh = sphere,
                Visible = false,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                TopLevel = true,
            };
            AddChild(node);
            _dropNodes.Add(node);
        }
    }

    public void SpawnBlood(Vector3 pos, Vector3 velocity = default, float size = 0.005f)
    {
        if (!GameSettings.Instance.Blood) return;
        EnsureBloodDrops();

        // Round-robin slot use: the 181st live drop reuses and restarts slot 0.
        int slot = _dropNext;
        _dropNext = (_dropNext + 1) % DropCount;
        _dropNodes[slot].GlobalPosition = pos;
        _dropNodes[slot].Visible = true;
        _dropVelocity[slot] = velocity;
        _dropSize[slot] = size;
        _dropActive[slot] = true;
    }

    public void SpawnBloodSpray(Vector3 pos, float power)
    {
        if (!GameSettings.Instance.Blood) return;
        float v = MathHelper.Clamp(power, 0.2f, 1.5f);
        // Power is clamped to 0.2..1.5, so power 1 at BloodScale 1 gives (int)(11 × 1) = 11 drops.
        int count = (int)((4f + v * 7f) * BloodScale);
        for (int i = 0; i < count; i++)
            SpawnBlood(pos + new Vector3(MathHelper.RandomRange(-0.05f, 0.05f), 0.02f, MathHelper.RandomRange(-0.05f, 0.05f)),
                new Vector3(MathHelper.RandomRange(-0.9f, 0.9f), MathHelper.RandomRange(0.4f, 1.6f), MathHelper.RandomRange(-0.9f, 0.9f)) * v,
                MathHelper.RandomRange(0.003f, 0.007f));
    }

    /// <summary>
    /// Merges into the first pool close enough in height and reach, or else starts a new pool that
    /// may be tied to a nearby drop-off.
    /// </summary>
    public void AddBloodPool(Vector3 pos, float amount)
    {
        if (!GameSettings.Instance.Blood || amount <= 0f) return;

        foreach (var p in _pools)
        {
            float dist = MathHelper.Hypot(pos.X - p.center.X, pos.Z - p.center.Z);
            // Merge test: within 0.05 in height and within max(radius, 0.04) + 0.05 horizontally.
            if (MathF.Abs(pos.Y - p.center.Y) < 0.05f && dist < MathF.Max(p.radius, 0.04f) + 0.05f)
            {
                p.volume += amount;
                // The center moves toward new blood in proportion to the added share: 0.01 added
                // to 0.01 gives pull 0.25, a quarter of the gap.
                float pull = amount / MathF.Max(p.volume, 1e-05f) * 0.5f;
                if (!p.edgeNormal.HasValue)
                    p.center += new Vector3(pos.X - p.center.X, 0f, pos.Z - p.center.Z) * pull;
                return;
            }
        }

        // A new pool starts as a 0.02-wide decal and grows in UpdateBloodDrops.
        var decal = Decal((Texture2D)_assets.Swirl, pos, Vector3.Up, 0.02f, 0.12f, WorldDecalLayer);
        var pool = new BloodPool { decal = decal, center = pos, volume = amount, radius = 0.01f };
        var edge = FindPoolEdge(pos);
        if (edge.HasValue)
        {
            pool.edgeNormal = edge.Value.dir;
            pool.spreadRate = edge.Value.dist;
        }
        _pools.Add(pool);
        // Beyond 90 pools, the oldest decal is freed and its pool forgotten.
        if (_pools.Count > MaxBloodPools)
        {
            _pools[0].decal.QueueFree();
            _pools.RemoveAt(0);
        }
    }

    /// <summary>Nearest drop-off around a point: the direction and distance where the floor falls away.</summary>
    private (Vector3 dir, float dist)? FindPoolEdge(Vector3 pos)
    {
        (Vector3 dir, float dist)? best = null;
        for (int i = 0; i < 8; i++)
        {
            // Eight headings 45° apart, each stepped out in 0.07 increments to 0.84.
            float angle = i * MathF.PI / 4f;
            var dir = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            for (float d = 0.07f; d < 0.9f; d += 0.07f)
            {
                Vector3 probe = pos + dir * d;
                // The ground is sampled from just above the pool's height; anything more than 0.05
                // below counts as a drop-off.
                if (_world.GroundHeight(new Vector3(probe.X, pos.Y + 0.02f, probe.Z), 0.005f, 0.03f) < pos.Y - 0.05f)
                {
                    // Backs off half a step so the edge sits between the last solid sample and the
                    // first missing one, with 0.03 as the minimum.
                    float dist = MathF.Max(0.03f, d - 0.035f);
                    // Only a strictly nearer edge replaces the best so far; either way this
                    // heading stops at its first drop-off.
                    if (best.HasValue && !(dist < best.Value.dist)) break;
                    best = (dir, dist);
                    break;
                }
            }
        }
        return best;
    }

    private void UpdateBloodDrops(float delta)
    {
        if (_dropNodes.Count > 0)
        {
            for (int i = 0; i < DropCount; i++)
            {
                if (!_dropActive[i]) continue;
                MeshInstance3D node = _dropNodes[i];
                Vector3 pos = node.GlobalPosition;
                _dropVelocity[i].Y -= 9.8f * delta;
                // Linear drag of 60% per second, applied after gravity.
                _dropVelocity[i] *= 1f - 0.6f * delta;
                Vector3 next = pos + _dropVelocity[i] * delta;
                // The probe starts just above the drop's current height, so a surface it passes
                // above is not taken as ground.
                float ground = _world.GroundHeight(new Vector3(next.X, pos.Y + 0.005f, next.Z), 0.004f, 0.01f);
                if (next.Y <= ground + 0.002f)
                {
                    // Landing passes the impact speed on, so fast drops can leave an extra splat.
                    OnDropLanded(new Vector3(next.X, ground, next.Z), _dropSize[i], _dropVelocity[i].Length());
                    _dropActive[i] = false;
                    node.Visible = false;
                }
                else if (next.Y < -3f)
                {
                    _dropActive[i] = false;
                    node.Visible = false;
                }
                else
                {
                    Vector3 vel = _dropVelocity[i];
                    float speed = vel.Length();
                    float size = _dropSize[i];
                    Basis basis;
                    if (speed > 0.05f)
                    {
                        Vector3 dir = vel / speed;
                        // Builds a frame whose Y axis follows the velocity; X falls back to world
                        // X when the velocity is parallel to Z.
                        Vector3 side = dir.Cross(new Vector3(0f, 0f, 1f));
                        if (side.Length() < 0.001f) side = new Vector3(1f, 0f, 0f);
                        side = side.Normalized();
                        // Stretches along the motion: at speed 2 the drop is 1 + 2 × 0.9 = 2.8
                        // times longer than wide, and the stretch stops growing past speed 6.
                        basis = new Basis(side, dir, side.Cross(dir)).Scaled(new Vector3(size, size * (1f + MathF.Min(speed, 6f) * 0.9f), size));
                    }
                    else
                    {
                        basis = Basis.FromScale(new Vector3(size, size, size));
                    }
                    node.GlobalTransform = new Transform3D(basis, next);
                }
            }
        }

        foreach (var p in _pools)
        {
            // A disc of area equal to volume: volume 0.00225 gives a target radius of about 0.027.
            float target = MathF.Sqrt(p.volume / MathF.PI);
            if (p.edgeNormal.HasValue && target > p.spreadRate)
            {
                // Volume beyond the capped disc area moves into excess, which later drips over the
                // edge.
                p.excess += p.volume - MathF.PI * p.spreadRate * p.spreadRate;
                p.volume = MathF.PI * p.spreadRate * p.spreadRate;
                target = p.spreadRate;
            }
            if (target > p.radius)
                p.radius += MathF.Min(target - p.radius, delta * (0.02f + (target - p.radius) * 1.2f));
            // The decal is 2.3 times the radius wide, so its faded rim extends past the nominal
            // radius.
            float size = p.radius * 2.3f;
            p.decal.Size = new Vector3(size, 0.12f, size);
            Vector3 at = p.decal.GlobalPosition;
            // Only X and Z follow the center; the decal keeps the height it was placed at.
            p.decal.GlobalPosition = new Vector3(p.center.X, at.Y, p.center.Z);

            if (p.edgeNormal is Vector3 edge && p.excess > 0f)
            {
                p.dripTimer -= delta;
                if (p.dripTimer <= 0f)
                {
                    // Drip frequency scales with excess and is clamped to 2..14 per second: excess
                    // 0.05 gives 6, about one drip every 0.17 s before jitter.
                    float rate = MathHelper.Clamp(p.excess * 120f, 2f, 14f);
                    p.dripTimer = 1f / rate * MathHelper.RandomRange(0.6f, 1.4f);
                    // Drips start just past the edge, spread sideways across up to the spread
                    // distance, and move outward slowly so they fall off the drop-off.
                    Vector3 from = p.center + edge * (p.spreadRate + 0.02f);
                    Vector3 lateral = new Vector3(-edge.Z, 0f, edge.X) * MathHelper.RandomRange(-p.spreadRate * 0.5f, p.spreadRate * 0.5f);
                    SpawnBlood(from + lateral + new Vector3(0f, 0.004f, 0f), edge * MathHelper.RandomRange(0.05f, 0.25f), MathHelper.RandomRange(0.0035f, 0.0065f));
                    p.excess = MathF.Max(0f, p.excess - 0.0035f);
                }
            }
        }

        _splatCooldown -= delta;
    }

    private bool IsInsidePool(Vector3 pos)
    {
        foreach (var p in _pools)
        {
            // Horizontal distance must be inside the current radius and height within 0.05.
            if (MathHelper.Hypot(pos.X - p.center.X, pos.Z - p.center.Z) < p.radius && MathF.Abs(pos.Y - p.center.Y) < 0.05f)
                return true;
        }
        return false;
    }

    private void OnDropLanded(Vector3 pos, float size, float speed)
    {
        // Pool volume is size² × 90, so a 0.005 drop adds 0.00225.
        AddBloodPool(pos, size * size * 90f);
        // An extra splat needs speed above 1.5, a spent cooldown, a 35% roll, and a landing
        // outside any pool.
        if (speed > 1.5f && _splatCooldown <= 0f && MathHelper.Chance(0.35f) && !IsInsidePool(pos))
        {
            _splatCooldown = 0.05f;
            // Size scales with speed: at 3 m/s the factor is 0.6 + 3 × 0.12 = 0.96 on a base of
            // 0.025..0.06.
            SpawnDecal((Texture2D)_assets.PebbleMaps[MathHelper.RandomInt(_assets.PebbleMaps.Count)], pos, Vector3.Up,
                MathHelper.RandomRange(0.025f, 0.06f) * (0.6f + MathF.Min(speed, 6f) * 0.12f));
        }
    }

    private static ImageTexture GetScorchTexture(bool flipped)
    {
        if (_scorchTexture == null)
        {
            // Both 96×256 textures are built once from SampleScorchPattern; the second samples u
            // mirrored.
            _scorchTexture = TextureFactory.BakeColorAlpha(96, 256, SampleScorchPattern);
            _scorchTextureFlipped = TextureFactory.BakeColorAlpha(96, 256, (u, v) => SampleScorchPattern(1f - u, v));
        }
        return flipped ? _scorchTextureFlipped : _scorchTexture;
    }

    public bool HasBloodPoolAt(Vector3 pos)
    {
        foreach (var p in _pools)
        {
            // Stricter than IsInsidePool: only pools wider than 0.05, within 0.12 in height and
            // inside 90% of the radius count.
            if (p.radius > 0.05f && MathF.Abs(pos.Y - p.center.Y) < 0.12f
                && MathHelper.Hypot(pos.X - p.center.X, pos.Z - p.center.Z) < p.radius * 0.9f) return true;
        }
        return false;
    }

    public void SpawnBloodSmear(Vector3 pos, Vector3 drift, bool flipped, float heat)
    {
        if (!GameSettings.Instance.Blood || heat <= 0.04f) return;
        var decal = new Decal
        {
            TextureAlbedo = GetScorchTexture(flipped),
            Size = new Vector3(0.125f, 0.12f, 0.31f),
            CullMask = WorldDecalLayer,
            Modulate = new Color(1f, 1f, 1f, MathF.Min(1f, 0.25f + heat * 0.85f)),
            UpperFade = 0.1f, LowerFade = 0.1f,
        };
        AddChild(decal);
        // This yaw turns the decal's local -Z toward the drift direction, with a small random
        // wobble.
        float yaw = MathF.Atan2(-drift.X, -drift.Z) + MathHelper.RandomRange(-0.08f, 0.08f);
        decal.GlobalTransform = new Transform3D(new Basis(Vector3.Up, yaw), pos);
        // Smears share the blood-stain FIFO and its 90 cap.
        _bloodStains.Enqueue(decal);
        while (_bloodStains.Count > MaxBloodStains) _bloodStains.Dequeue().QueueFree();
    }

    public int ScorchCount => _scorches.Count;

    /// <summary>
    /// Energy falls as the square of remaining time: at half of 0.45 s a peak of 16 drops to 4;
    /// lights freed elsewhere are simply dropped.
    /// </summary>
    private void UpdateFlashLights(float delta)
    {
        for (int i = _flickers.Count - 1; i >= 0; i--)
        {
            var (light, t, dur, peak) = _flickers[i];
            t += delta;
            if (t >= dur || !GodotObject.IsInstanceValid(light))
            {
                if (GodotObject.IsInstanceValid(light)) light.QueueFree();
                _flickers.RemoveAt(i);
            }
            else
            {
                float fade = 1f - t / dur;
                light.LightEnergy = peak * fade * fade;
                _flickers[i] = (light, t, dur, peak);
            }
        }
    }

    /// <summary>
    /// Like Burst, but each particle grows from startScale to scale over its life, spins randomly,
    /// and lives a randomized length.
    /// </summary>
    private void SmokeBurst(Vector3 pos, StandardMaterial3D mat, int count, float lifetime, float lifetimeJitter,
        float speed, float speedJitter, float spread, Vector3 gravity, float damping, float startScale, float scale, Color tint)
    {
        var curve = new Curve();
        // The curve multiplies ScaleAmount, so the start point is startScale/scale: 0.4/1.6 =
        // 0.25, growing to the full 1.6.
        curve.AddPoint(new Vector2(0f, startScale / scale));
        curve.AddPoint(new Vector2(1f, 1f));
        var ramp = new Gradient();
        ramp.SetColor(0, Colors.White);
        ramp.SetColor(1, new Color(1f, 1f, 1f, 0f));
        var p = new CpuParticles3D
        {
            Emitting = false,
            OneShot = true,
            Explosiveness = 0.95f,
            Amount = count,
            Lifetime = lifetime + lifetimeJitter,
            LifetimeRandomness = lifetimeJitter / (lifetime + lifetimeJitter),
            Mesh = new QuadMesh { Size = Vector2.One, Material = mat },
            Direction = Vector3.Up,
            Spread = spread,
            InitialVelocityMin = MathF.Max(0f, speed - speedJitter),
            InitialVelocityMax = speed + speedJitter,
            Gravity = gravity,
            DampingMin = damping,
            DampingMax = damping,
            ScaleAmountMin = scale,
            ScaleAmountMax = scale,
            ScaleAmountCurve = curve,
            Color = tint,
            LocalCoords = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            AngleMin = -180f,
            AngleMax = 180f,
            ColorRamp = ramp,
        };
        AddChild(p);
        p.GlobalPosition = pos;
        p.Restart();
        p.Emitting = true;
        // The free time covers the longest life plus 0.5 s.
        _puffs.Add((p, lifetime + lifetimeJitter + 0.5f));
    }

    /// <summary>
    /// A fading light, sparks and debris, an additive fireball, rising grey smoke, and a dark
    /// scorch decal capped at 12.
    /// </summary>
    public void SpawnExplosion(Vector3 pos)
    {
        var light = new OmniLight3D
        {
            LightColor = MaterialFactory.CreateRgbColor(1f, 0.65f, 0.3f, 1f),
            LightEnergy = 16f,
            OmniRange = 28f,
            OmniAttenuation = 2f,
            ShadowEnabled = false,
        };
        AddChild(light);
        light.GlobalPosition = pos + new Vector3(0f, 0.8f, 0f);
        // The peak here must match LightEnergy, because UpdateFlashLights recomputes energy from
        // this value.
        _flickers.Add((light, 0f, 0.45f, 16f));

        Burst(pos + new Vector3(0f, 0.1f, 0f), Vector3.Up, _flashSmokeMat, 8, 3f, 9f, 80f, 0.02f, 0.05f, 2f, 9f, Colors.White);
        Burst(pos + new Vector3(0f, 0.1f, 0f), Vector3.Up, _debrisMat, 5, 2f, 6f, 70f, 0.03f, 0.07f, 2f, 9.8f, Colors.White);

        _explosionMat ??= MakeMat((Texture2D)_assets.Pale, MaterialFactory.CreateRgbColor(1f, 0.6f, 0.2f, 1f), true);
        _explosionSmokeMat ??= MakeMat((Texture2D)_assets.Pale, Colors.White, false);

        // Tint channels above 1 on the additive material make the fireball brighter than the
        // texture.
        SmokeBurst(pos + new Vector3(0f, 0.3f, 0f), _explosionMat, 90, 0.45f, 0.2f, 6f, 4f, 180f, Vector3.Zero, 4f, 0.4f, 1.6f, new Color(3f, 1.8f, 0.6f, 1f));
        // Slight upward gravity and low alpha let the smoke drift up slowly over 4 to 5.5 seconds.
        SmokeBurst(pos + new Vector3(0f, 0.4f, 0f), _explosionSmokeMat, 35, 4f, 1.5f, 3.5f, 2.5f, 85f, new Vector3(0f, 0.35f, 0f), 1.5f, 0.6f, 3.2f, new Color(0.22f, 0.22f, 0.22f, 0.35f));

        var scorch = Decal((Texture2D)_assets.Swirl, pos + new Vector3(0f, 0.02f, 0f), Vector3.Up, 2.4f, 0.6f, WorldDecalLayer);
        // Modulate darkens the texture to a near-black mark.
        scorch.Modulate = new Color(0.05f, 0.045f, 0.04f, 1f);
        _scorches.Enqueue(scorch);
        while (_scorches.Count > 12) _scorches.Dequeue().QueueFree();
    }

    /// <summary>
    /// Maps texture UVs to a sole-and-heel print joined by an arch strip, with tread ridges inside
    /// and a constant dark red color; alpha carries the whole shape.
    /// </summary>
    internal static (Vector3 color, float alpha) SampleScorchPattern(float u, float v)
    {
        // Recenters u to x in -1..1 so both ellipses are centered across the width.
        float x = (u - 0.5f) * 2f;
        // Each shape value is below 1 inside its ellipse; taking the minimum unions the sole, the
        // heel and the arch band.
        float sole = MathHelper.Hypot(x / 0.86f, (v - 0.33f) / 0.3f);
        float heel = MathHelper.Hypot(x / 0.72f, (v - 0.8f) / 0.17f);
        float arch = MathF.Abs(x + 0.2f) < 0.38f && v > 0.55f && v < 0.68f ? 0.9f : 2f;
        float shape = MathF.Min(sole, MathF.Min(heel, arch));
        // Alpha is full inside shape 0.85 and fades to 0 by shape 1.
        float alpha = 1f - MathHelper.SmoothStep(0.85f, 1f, shape);
        float ridges = MathF.Sin(v * 55f) * 0.5f + 0.5f;
        float slanted = MathF.Sin((v + x * 0.3f) * 42f) * 0.5f + 0.5f;
        // Tread appears only in the interior (shape < 0.72), where it dims alpha to no less than
        // 62%.
        float tread = shape < 0.72f ? MathHelper.SmoothStep(0.2f, 0.5f, MathF.Max(ridges, slanted * 0.85f)) : 1f;
        alpha *= 0.62f + 0.38f * tread;
        // Sine-product noise of ±0.12 breaks up the print evenly, and the clamp keeps alpha within
        // 0..1.
        float noise = MathF.Sin(u * 37f + v * 53f) * MathF.Sin(u * 71f - v * 29f) * 0.12f;
        alpha *= MathHelper.Clamp(0.92f + noise, 0f, 1f);
        return (new Vector3(0.34f, 0.012f, 0.01f), alpha);
    }
}
