/*
 * Assembles a static 3D map as a tree of mesh nodes under one prop root, pairing visual boxes with
 * axis-aligned collision boxes gathered in one shared list. The constructor creates the shared
 * materials first, then either runs one of three seeded layouts chosen by the stage number (when
 * the selected map id is 1) or builds a fixed range of courtyard, outskirts, walls, hangar and
 * cover pieces; terrain is built in both branches. Only after the layout is complete does it
 * rebuild the cell index, add a shadow-casting sun and an environment node, and apply lighting and
 * quality settings. Every builder reads the material fields and appends to Boxes, so materials
 * must exist before any builder runs.
 */
using Godot;
using System;
using System.Collections.Generic;
using App.Avatars;
using Engine;
using ShootAndDestroy;
using Materials = App.Avatars.MaterialFactory;

namespace ShootAndDestroy
{
    public sealed partial class World : Node3D
    {
        /// <summary>
        /// Overwritten by the constructor's worldId, which also selects the layout and its seed.
        /// </summary>
        public int Stage = 1;
        public readonly List<(Vector3 pos, float w)> Markers = new();
        public readonly List<List<Vector3>> PathPoints = new();
        public readonly List<(float, float, float, float, float)> Ramps = new();
        public readonly List<Vector3> Waypoints = new();
        public readonly List<Node3D> Anchors = new();
        public readonly List<(Vector3 pos, int t)> ItemSpawns = new();
        public readonly List<VehicleInfo> Blockers = new();
        /// <summary>
        /// The spawn, end and camera defaults share x 86; the camera limits form a 33-unit square
        /// centred on x 86, z 0.
        /// </summary>
        public Vector3 SpawnPoint = new(86f, 0.02f, 13f);
        public Vector3 EndPosition = new(86f, 0f, 0f);
        public (float xmin, float xmax, float zmin, float zmax) CameraLimits = (69.5f, 102.5f, -16.5f, 16.5f);
        /// <summary>
        /// Axis-aligned min/max boxes with a surface type, filled by AddBox when collide is true
        /// and by AddCollider.
        /// </summary>
        public readonly List<SurfacePoint> Boxes = new();
        /// <summary>
        /// Default parent for every prop; the constructor attaches it before any builder runs.
        /// </summary>
        public readonly Node3D PropRoot = new Node3D { Name = AppHost.StringTable.aW() };
        private readonly List<Light3D> Lamps = new();
        private readonly List<Light3D> FlickerLights = new();
        private readonly List<Light3D> Spotlights = new();
        private readonly List<StandardMaterial3D> AnimatedMaterials = new();
        public Vector3 Offset = new(0f, 0.08f, 5f);
        public (float, float, float, float) Bounds = (-30.5f, 30.5f, -86f, 38.5f);
        private readonly Dictionary<int, List<int>> GroupLinks = new();
        public readonly HashSet<int> Ignored = new();
        private uint[] Seeds = Array.Empty<uint>();
        private readonly List<int> PendingIds = new();
        /// <summary>
        /// Order matters: materials are created before the layouts that use them, and the cell
        /// index, sun and environment are set up only after the layout exists.
        /// </summary>
        public World(MaterialTextures config, int worldId = 1)
        {
            Palette = config;
            Stage = worldId;
            // IsActive is true only when the selected map id is 1; it picks the seeded layouts
            // over the fixed alternate one.
            IsActive = GameSettings.Instance.MapID == 1; Name = AppHost.StringTable.aw();
            AddChild(PropRoot);
            ApplyMaterials();
            if (IsActive)
            {
                BoundsMin = new Vector2(0f, 0f);
                BoundsMax = new Vector2(112f, 112f);
                // Stages cycle in threes: 1, 4 and 7 use the default branch, 2 and 5 BuildYard, 3
                // and 6 BuildOffice. Because C# remainder keeps the sign, worldId 0 gives -1 and
                // also falls to default.
                switch ((worldId - 1) % 3)
                {
                    case 1:
                        {
                            // The seed scales with the stage, e.g. stage 2 gives 15838.
                            BuildYard((ulong)worldId * 7919UL);
                            break;
                        }
                    case 2:
                        {
                            // E.g. stage 3 gives 314187.
                            BuildOffice((ulong)worldId * 104729UL);
                            break;
                        }
                    default:
                        {
                            // Stage 1 uses a fixed seed constant and passes true; other default
                            // stages use worldId times 31337, e.g. stage 4 gives 125348.
                            Build((ulong)((worldId == 1) ? 20261128L : (worldId * 31337L)), worldId == 1);
                            break;
                        }
                }
                BuildTerrain();
            }
            else
            {
                BoundsMin = new Vector2(0f, -30f);
                BoundsMax = new Vector2(40f, 80f);
                BuildAlternateLayout();
            }
            // Runs after every builder, so the layout is complete when the index is rebuilt.
            RebuildCellIndex(); ToggleDecor();
            // Four-split parallel shadows reach 110 units.
            Sun = new DirectionalLight3D
            {
                ShadowEnabled = true,
                DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits,
                DirectionalShadowMaxDistance = 110f,
                ShadowBias = 0.06f,
                ShadowNormalBias = 1.2f,
                ShadowBlur = 1.2f,
                ShadowOpacity = 0.85f
            };
            AddChild(Sun);
            Environment = new WorldEnvironment { Environment = new Godot.Environment() };
            AddChild(Environment);
            // Runs only after both the sun and the environment have been added.
            ApplyLighting();
            ApplyQualitySettings();
        }

        /// <summary>
        /// Fills the shared material fields from Palette textures. The foliage material is built
        /// textured and then has its albedo texture cleared and replaced with flat grey 0.62, so
        /// only that call's non-albedo settings remain.
        /// </summary>
        private void ApplyMaterials()
        {
            floorMaterial = Materials.CreateTexturedMaterial(Palette.Bedrock, null, 0.8f);
            wallMaterial = Materials.CreateTexturedMaterial(Palette.Bedrock, Materials.CreateGrayColor(0.93f), 0.8f);
            BackdropMaterial = Materials.CreateTexturedMaterial(Palette.Soil, null, 0.8f);
            HillMaterial = Materials.CreateTexturedMaterial(Palette.Sand, null, 0.8f, 0f, 1f, 1.30f);
            SteelMaterial = Materials.CreateColorMaterial(Materials.CreateRgbColor(0.33f, 0.35f, 0.36f, 1f), 0.45f, 0.75f);
            FoliageMaterial = Materials.CreateTexturedMaterial(Palette.Soot, null, 0.35f, 0.9f);
            FoliageMaterial.AlbedoTexture = null;
            FoliageMaterial.AlbedoColor = Materials.CreateGrayColor(0.62f);
            WoodMaterial = Materials.CreateTexturedMaterial(Palette.Weave, null, 0.8f);
            RoofMaterial = Materials.CreateTexturedMaterial(Palette.Tiles, null, 0.8f);
            LampMaterial = Materials.CreateTexturedMaterial(Palette.Moss, null, 0.8f);
            rubberMaterial = Materials.CreateTexturedMaterial(Palette.Lichen, null, 0.8f);
            GlassMaterial = Materials.CreateColorMaterial(Materials.CreateRgbColor(0.05f, 0.07f, 0.08f, 1f), 0.04f, 0.95f);
            AccentMaterial = Materials.CreateColorMaterial(Materials.CreateRgbColor(0.85f, 0.68f, 0.08f, 1f), 0.6f);
            CapMaterial = Materials.CreateColorMaterial(Materials.CreateGrayColor(0.04f), 0.7f, 0f);
        }
        /// <summary>
        /// Adds the mesh under the given parent, or under PropRoot when the parent is null.
        /// </summary>
        private MeshInstance3D AddMesh(Mesh mesh, Vector3 position, Node3D parent = null)
        {
            var instance = new MeshInstance3D { Mesh = mesh, Position = position };
            (parent ?? PropRoot).AddChild(instance);
            return instance;
        }

        /// <summary>
        /// The collider is an axis-aligned box around position. With rotate the mesh gets a
        /// quarter-turn yaw, so width and depth swap in the collider: a 0.9-wide, 0.05-deep door
        /// collides as 0.05 in x and 0.9 in z. Only that quarter turn is handled. collide defaults
        /// to true, so callers that add their own larger collider pass false.
        /// </summary>
        private MeshInstance3D AddBox(float width, float height, float depth, Vector3 position, Material material, float uvScale, Surface surface, bool collide = true, bool rotate = false, bool mapUv = false, Node3D parent = null)
        {
            var instance = AddMesh(PrimitiveMeshes.CreateBox(width, height, depth, material, uvScale, mapUv), position, parent);
            if (rotate) instance.Rotation = new Vector3(0, Mathf.Pi / 2, 0);
            if (collide)
            {
                var sizeX = rotate ? depth : width;
                var sizeZ = rotate ? width : depth;
                Boxes.Add(new SurfacePoint(position - new Vector3(sizeX / 2, height / 2, sizeZ / 2), position + new Vector3(sizeX / 2, height / 2, sizeZ / 2), surface));
            }
            return instance;
        }

        private MeshInstance3D AddSimpleBox(float width, float height, float depth, Vector3 position, Material material, Surface surface, bool collide = true) => AddBox(width, height, depth, position, material, 1f, surface, collide);

        /// <summary>
        /// Takes a centre and full size. E.g. a table collider at y 0.53 with height 0.9 spans y
        /// 0.08 to 0.98.
        /// </summary>
        public void AddCollider(Vector3 center, Vector3 size, Surface surface) => Boxes.Add(new SurfacePoint(center - size / 2, center + size / 2, surface));

        private static Vector3 MakeVector(float x, float y, float z) => new(x, y, z);
        /// <summary>
        /// Builds a sign under its own root, which carries the position and yaw. The panel is 0.04
        /// deep, so its front face sits at local z 0.02. The rim strips at 0.021 and the labels at
        /// 0.025 sit just in front of that face. A null rim skips the border strips.
        /// </summary>
        internal void AddSign(string title, string subtitle, Vector3 pos, float width, float height, Color panelColor, Color textColor, float yaw, Color? rim, float titleRatio)
        {
            var root = new Node3D { Position = pos, Rotation = new Vector3(0f, yaw, 0f) };
            PropRoot.AddChild(root);
            var panelMat = Materials.CreateColorMaterial(panelColor, 0.50f);
            root.AddChild(new MeshInstance3D { Mesh = PrimitiveMeshes.CreateBox(width, height, 0.04f, panelMat, 1f, true) });
            if (rim.HasValue)
            {
                var rimMat = Materials.CreateColorMaterial(rim.Value, 0.50f);
                // Strip thickness is 5% and the inset from the edge is 6% of the panel height, so
                // a 0.65-high sign gets 0.0325-thick strips inset 0.039.
                float rimT = height * 0.05f, inset = height * 0.06f;
                root.AddChild(new MeshInstance3D { Mesh = PrimitiveMeshes.CreateBox(width - inset * 2, rimT, 0.002f, rimMat, 1f, false), Position = MakeVector(0f, height / 2 - inset, 0.021f) });
                root.AddChild(new MeshInstance3D { Mesh = PrimitiveMeshes.CreateBox(width - inset * 2, rimT, 0.002f, rimMat, 1f, false), Position = MakeVector(0f, -height / 2 + inset, 0.021f) });
                root.AddChild(new MeshInstance3D { Mesh = PrimitiveMeshes.CreateBox(rimT, height - inset * 2, 0.002f, rimMat, 1f, false), Position = MakeVector(width / 2 - inset, 0f, 0.021f) });
                root.AddChild(new MeshInstance3D { Mesh = PrimitiveMeshes.CreateBox(rimT, height - inset * 2, 0.002f, rimMat, 1f, false), Position = MakeVector(-width / 2 + inset, 0f, 0.021f) });
            }
            // The title line is titleRatio times the panel height. With font size 128 and
            // PixelSize worldH/128, the 128-pixel line spans exactly worldH world units.
            float worldH = titleRatio * height;
            // With a subtitle the title moves up 0.22·worldH. E.g. height 1 and ratio 0.469 give
            // worldH 0.469, so the title is centred about 0.103 up.
            root.AddChild(new Label3D { Text = title, Font = UiFonts.Bold, FontSize = 128, PixelSize = worldH / 128f, Modulate = textColor, OutlineSize = 0, Position = MakeVector(0f, subtitle != null ? worldH * 0.22f : 0f, 0.025f), Shaded = true, DoubleSided = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps });
            // The subtitle line is 0.38·worldH tall, centred 0.42·worldH below the middle: about
            // 0.178 tall and 0.197 down in the example above.
            if (subtitle != null)
                root.AddChild(new Label3D { Text = subtitle, Font = UiFonts.Bold, FontSize = 64, PixelSize = worldH * 0.38f / 64f, Modulate = textColor, OutlineSize = 0, Position = MakeVector(0f, -worldH * 0.42f, 0.025f), Shaded = true, DoubleSided = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps });
        }

        /// <summary>
        /// The sand quad sits 0.012 above the ground quad so the two surfaces never share a plane.
        /// Terrain comes last, after all props.
        /// </summary>
        private void BuildAlternateLayout()
        {
            AddMesh(PrimitiveMeshes.CreateQuad(64f, 140f, 7f, BackdropMaterial), MakeVector(0, 0, -30));
            AddMesh(PrimitiveMeshes.CreateQuad(50f, 86f, 4.5f, HillMaterial), MakeVector(0, 0.012f, -49));
            BuildCourtyard();
            BuildOutskirts();
            BuildWallsAndGate();
            BuildBuilding();
            BuildBarricades();
            BuildArena();
            BuildTerrain();
        }

        /// <summary>
        /// The slab is 0.08 thick with its top at 0.08. Accent quads at 0.083 sit just above it
        /// with shadows off.
        /// </summary>
        private void BuildCourtyard()
        {
            AddBox(34f, 0.08f, 12f, MakeVector(0, 0.04f, 4), floorMaterial, 3f, Surface.Concrete);
            AddMesh(PrimitiveMeshes.CreateQuad(34f, 0.12f, 1f, AccentMaterial), MakeVector(0, 0.083f, -1.7f)).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // Nine lane lines at x = -16, -12, …, 16, so each of the eight tables at x -14 … 14
            // falls midway between two lines.
            for (int _n = 0; _n <= 8; _n++)
            {
                float xi = -16 + _n * 4;
                AddMesh(PrimitiveMeshes.CreateQuad(0.08f, 6f, 1f, AccentMaterial), MakeVector(xi, 0.083f, 1.5f)).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
            // Posts are 3.5 tall centred at 1.83, so their bases rest on the slab top at 0.08. The
            // beams on top carry no collider.
            foreach (float xi in new float[] { -17, -6, 6, 17 })
            {
                foreach (float zi in new float[] { -1.6f, 9.6f }) AddSimpleBox(0.18f, 3.5f, 0.18f, MakeVector(xi, 1.83f, zi), SteelMaterial, Surface.Metal);
                AddSimpleBox(0.12f, 0.22f, 11.4f, MakeVector(xi, 3.5f, 4), SteelMaterial, Surface.Metal, false);
            }
            AddSimpleBox(33f, 0.28f, 0.14f, MakeVector(0, 3.5f, -1.6f), SteelMaterial, Surface.Metal, false);
            AddSimpleBox(33f, 0.28f, 0.14f, MakeVector(0, 3.5f, 9.6f), SteelMaterial, Surface.Metal, false);
            var dynMat = Materials.CreateTexturedMaterial(Palette.Grime, null, 0.8f, 0.6f);
            // The roof is slightly larger than the 34×12 slab and has no collider.
            AddBox(34.6f, 0.06f, 12.6f, MakeVector(0, 3.66f, 4), dynMat, 1.2f, Surface.Metal, false);
            AddSign(AppHost.StringTable.aX(), AppHost.StringTable.ax(), MakeVector(0, 2.95f, -1.75f), 8f, 1f, Materials.CreateRgbColor(0.75f, 0.08f, 0.06f, 1f), Colors.White, 0f, null, 0.469f);
            // Each table is built from visual parts without collision, plus one box collider
            // covering the whole 1.5×0.9×0.75 volume from the slab top up to the tabletop.
            for (int _n = 0; _n < 8; _n++)
            {
                float xi = -14 + _n * 4, zi = 0.1f;
                // The tabletop spans y 0.92 to 0.99.
                AddBox(1.5f, 0.07f, 0.75f, MakeVector(xi, 0.955f, zi), WoodMaterial, 1.5f, Surface.Wood, false);
                foreach (var dv in new (float, float)[] { (-0.66f, -0.3f), (0.66f, -0.3f), (-0.66f, 0.3f), (0.66f, 0.3f) })
                {
                    float vx = dv.Item1;
                    float vz = dv.Item2;
                    AddSimpleBox(0.05f, 0.86f, 0.05f, MakeVector(xi + vx, 0.51f, zi + vz), SteelMaterial, Surface.Metal, false);
                }
                AddSimpleBox(1.36f, 0.04f, 0.04f, MakeVector(xi, 0.35f, zi - 0.30f), SteelMaterial, Surface.Metal, false);
                AddCollider(MakeVector(xi, 0.53f, zi), MakeVector(1.5f, 0.9f, 0.75f), Surface.Wood);
                Node3D h;
                {
                    // The capsule is rotated a quarter turn about z so its long axis lies along x,
                    // then flattened by the scale. It gets no collider.
                    var capsule = new CapsuleMesh { Radius = 0.1f, Height = 0.42f };
                    capsule.Material = LampMaterial;
                    h = AddMesh(capsule, MakeVector(xi + 0.35f, 1.03f, zi - 0.1f));
                    h.Rotation = MakeVector(0, 0, Mathf.Pi / 2);
                    h.Scale = MakeVector(0.55f, 1f, 0.90f);
                }
            }
            BuildConcreteBarrier(MakeVector(-18.5f, 0, 4), false);
            BuildConcreteBarrier(MakeVector(18.5f, 0, 4), false);
            BuildConcreteBarrier(MakeVector(-18.5f, 0, 7.2f), false);
            BuildConcreteBarrier(MakeVector(18.5f, 0, 7.2f), false);
            BuildCrate(MakeVector(-17, 0.08f, 1.2f), 0.6f);
            BuildCrate(MakeVector(-16.3f, 0.08f, 1.4f), 0.5f);
            BuildCrate(MakeVector(16.8f, 0.08f, 8.2f), 0.7f);
        }

        private void BuildOutskirts()
        {
            // Distance posts stand on both sides at x ±23.5 with z equal to minus the number, so
            // each label shows its distance along -z from z 0. The sign sits 0.07 in front of the
            // 0.1-wide post so it clears the post's face.
            foreach (int sd in new int[] { 10, 20, 30, 50, 70 })
            {
                foreach (float xs in new float[] { -23.5f, 23.5f })
                {
                    float zs = -sd;
                    AddBox(0.1f, 1.7f, 0.1f, MakeVector(xs, 0.85f, zs), WoodMaterial, 1f, Surface.Wood, false);
                    AddSign(sd + AppHost.StringTable.aY(), null, MakeVector(xs, 1.6f, zs + 0.07f), 1.1f, 0.65f, Materials.CreateGrayColor(0.92f), Colors.Black, 0f, Materials.CreateRgbColor(0.8f, 0.1f, 0.05f, 1f), 0.633f);
                }
            }
            BuildSandbagWall(MakeVector(-8, 0, -18), 4.2f, 3, false);
            BuildSandbagWall(MakeVector(10, 0, -26), 3f, 4, false);
            BuildSandbagWall(MakeVector(-14, 0, -41), 5f, 3, false);
            BuildSandbagWall(MakeVector(4, 0, -56), 4.2f, 5, false);
            BuildSandbagWall(MakeVector(17, 0, -62), 3.6f, 3, true);
            BuildCrate(MakeVector(-3, 0.012f, -22), 1.1f);
            BuildCrate(MakeVector(-1.85f, 0.012f, -22.1f), 1.1f);
            // The upper crates' y values (1.11, 1.21) equal the lower crate's base plus its size
            // argument, which stacks them on the crate below.
            BuildCrate(MakeVector(-2.4f, 1.11f, -22.05f), 1.1f);
            BuildCrate(MakeVector(15, 0.012f, -35), 1.2f);
            BuildCrate(MakeVector(15.1f, 1.21f, -35), 1f);
            BuildCrate(MakeVector(-18, 0.012f, -60), 1.2f);
            BuildCrate(MakeVector(8, 0.012f, -68), 1.1f);
            BuildCrate(MakeVector(9.2f, 0.012f, -68.3f), 0.9f);
            foreach (var (pos, stack) in new (Vector3, int)[] { (MakeVector(12, 0, -15), 0), (MakeVector(12.65f, 0, -15.3f), 1), (MakeVector(12.3f, 0, -14.6f), 0), (MakeVector(-12, 0, -30), 2), (MakeVector(-11.4f, 0, -30.4f), 2), (MakeVector(0.5f, 0, -45), 3), (MakeVector(1.1f, 0, -45.5f), 1), (MakeVector(-6, 0, -66), 0) })
                BuildBarrel(pos, stack);
            BuildConcreteBarrier(MakeVector(-5, 0, -33), true);
            BuildConcreteBarrier(MakeVector(18, 0, -48), true);
            BuildConcreteBarrier(MakeVector(-10, 0, -75), true);
            BuildConcreteBarrier(MakeVector(-7, 0, -75), true);
            BuildTireStack(MakeVector(6, 0, -38), 4);
            BuildTireStack(MakeVector(-20, 0, -25), 3);
            BuildTireStack(MakeVector(-19.2f, 0, -25.6f), 2);
            BuildTireStack(MakeVector(20, 0, -72), 4);
            BuildRackShelf(MakeVector(-20.5f, 0, -49f), true, 0, 0);
            BuildRackShelf(MakeVector(21, 0, -21f), true, 1, 0);
            // A trapezoid 18 wide at the base, 3.2 at the top and 7.5 high is extruded 66 long and
            // turned a quarter about y at z -96.
            var nMesh = PrimitiveMeshes.CreateExtrusion(new Vector2[] { new(-9, 0), new(9, 0), new(1.6f, 7.5f), new(-1.6f, 7.5f) }, 66f, 4.5f, Materials.CreateTexturedMaterial(Palette.Sand, null, 0.8f, 0f, 1f, 1.4f));
            AddMesh(nMesh, MakeVector(0, 0, -96)).Rotation = MakeVector(0, Mathf.Pi / 2, 0);
            // Collision treats this mound as a plain box 66×7×16 centred at half height, coarser
            // than the sloped mesh.
            AddCollider(MakeVector(0, 3.5f, -96), MakeVector(66, 7, 16), Surface.Dirt);
        }

        private void BuildWallsAndGate()
        {
            float wH = 3.6f;
            // Each side has 47 segments: z runs 40, 37, … -98, and each 2.96-long segment is
            // centred 1.5 below its z, covering 40 to -101. That is the 141-unit length of the cap
            // and collider centred at -30.5.
            for (float z = 40f; z > -100f; z -= 3f)
                foreach (float side in new float[] { -32, 32 })
                    AddBox(0.30f, wH, 2.96f, MakeVector(side, wH / 2, z - 1.5f), wallMaterial, 2.2f, Surface.Concrete, false);
            foreach (float side in new float[] { -32, 32 })
            {
                AddBox(0.42f, 0.14f, 141f, MakeVector(side, wH + 0.07f, -30.5f), wallMaterial, 2.0f, Surface.Concrete, false);
                // One continuous collider per side stands in for the segment boxes, which are
                // built without collision.
                AddCollider(MakeVector(side, wH / 2, -30.5f), MakeVector(0.4f, wH, 141f), Surface.Concrete);
            }
            // 21 segments centred at x -30.5 … 29.5; the single 64-wide collider below spans from
            // side wall to side wall.
            for (float x = -30.5f; x < 32f; x += 3f)
                AddBox(2.96f, wH, 0.30f, MakeVector(x, wH / 2, 40), wallMaterial, 2.2f, Surface.Concrete, false);
            AddCollider(MakeVector(0, wH / 2, 40), MakeVector(64, wH, 0.4f), Surface.Concrete);
            var guardMat = Materials.CreateTexturedMaterial(Palette.Brickwork, null, 0.8f);
            // The guard post spans z 32.4 to 35.6. The glass, 0.04 thick and centred at 32.39,
            // stands slightly proud of its front face.
            AddBox(3.2f, 2.8f, 3.2f, MakeVector(-6, 1.4f, 34), guardMat, 0.9f, Surface.Concrete);
            AddBox(3.6f, 0.15f, 3.6f, MakeVector(-6, 2.87f, 34), CapMaterial, 1f, Surface.Concrete, false);
            AddBox(1.8f, 0.9f, 0.04f, MakeVector(-6, 1.6f, 32.39f), GlassMaterial, 1f, Surface.Glass, false);
            // The door is quarter-turned so its 0.9 width runs along z, beside the post's west
            // face at x -7.6.
            AddBox(0.9f, 2.0f, 0.05f, MakeVector(-7.7f, 1f, 34), SteelMaterial, 1f, Surface.Metal, false, true);
        }

        private void BuildBuilding()
        {
            float cx = 18f, cz = 26f;
            // Floor slab top at 0.6; the 8.4-high body centred at 4.8 then spans 0.6 to 9.0.
            AddBox(24.2f, 0.6f, 20.2f, MakeVector(cx, 0.3f, cz), floorMaterial, 2.0f, Surface.Concrete, false);
            var interiorMat = Materials.CreateTexturedMaterial(Palette.Flecks, null, 0.80f, 0.55f);
            AddBox(24f, 8.4f, 20f, MakeVector(cx, 4.8f, cz), interiorMat, 1f, Surface.Metal, false);
            // One collider 24.2×9×20.2 centred at 4.5 covers slab and body from y 0 to 9. The
            // detail boxes below are built without collision.
            AddCollider(MakeVector(cx, 4.5f, cz), MakeVector(24.2f, 9, 20.2f), Surface.Metal);
            AddBox(25f, 0.35f, 21f, MakeVector(cx, 9.17f, cz), Materials.CreateTexturedMaterial(Palette.Grime, null, 0.8f, 0.6f), 1.2f, Surface.Metal, false);
            var strip = Materials.CreateTexturedMaterial(Palette.Grime, Materials.CreateRgbColor(0.75f, 0.72f, 0.62f, 1f), 0.8f, 0.4f);
            // The door bays sit on the west face at x 6, with strips at 5.95 just outside it,
            // centred 5 either side of cz.
            foreach (float zs in new float[] { cz - 5, cz + 5 })
            {
                AddBox(0.1f, 5.2f, 4.6f, MakeVector(cx - 12.05f, 2.6f, zs), strip, 0.6f, Surface.Metal, false);
                AddBox(0.2f, 5.5f, 0.2f, MakeVector(cx - 12.10f, 2.75f, zs - 2.4f), AccentMaterial, 1f, Surface.Metal, false);
                AddBox(0.2f, 5.5f, 0.2f, MakeVector(cx - 12.10f, 2.75f, zs + 2.4f), AccentMaterial, 1f, Surface.Metal, false);
                AddBox(0.35f, 0.5f, 5f, MakeVector(cx - 12.10f, 5.45f, zs), SteelMaterial, 1f, Surface.Metal, false);
            }
            // Eight windows at z 17.5 + 2.4n, running from 17.5 to 34.3 along the west face.
            for (int _n = 0; _n < 8; _n++)
                AddBox(0.06f, 1.0f, 1.8f, MakeVector(cx - 12.03f, 7.3f, cz - 8.5f + _n * 2.4f), GlassMaterial, 1f, Surface.Glass, false);
            // The sign sits 0.05 outside the south face at z 16, turned by π to face -z.
            AddSign(AppHost.StringTable.ay(), AppHost.StringTable.aZ(), MakeVector(cx, 6.2f, cz - 10.05f), 11f, 2.25f, Materials.CreateRgbColor(0.10f, 0.16f, 0.30f, 1f), Colors.White, Mathf.Pi, null, 0.50f);
            Vector3[] bedPos = { MakeVector(8, 0, 13.5f), MakeVector(9.4f, 0, 13.5f), MakeVector(8.7f, 0, 12.2f) };
            for (int _n = 0; _n < bedPos.Length; _n++)
            {
                var bp = bedPos[_n];
                // Stacks get 2, 3 and 4 boards at 0.15 spacing. E.g. three boards sit at y 0.07,
                // 0.22 and 0.37, and the collider is 0.45 tall centred at 0.225.
                int cratesHere = 2 + _n % 3;
                for (int j = 0; j < cratesHere; j++)
                    AddBox(1.2f, 0.14f, 1.0f, bp + MakeVector(0, 0.07f + j * 0.15f, 0), WoodMaterial, 1.2f, Surface.Wood, false);
                AddCollider(bp + MakeVector(0, cratesHere * 0.075f, 0), MakeVector(1.2f, cratesHere * 0.15f, 1.0f), Surface.Wood);
            }
            BuildCrate(MakeVector(11, 0, 14), 1.2f); BuildBarrel(MakeVector(12.4f, 0, 13.6f), 1); BuildBarrel(MakeVector(12.9f, 0, 14.3f), 0);
        }

        /// <summary>
        /// Positions (-27.5, 19) and (-27.5, 33) are each built twice with different trailing
        /// arguments.
        /// </summary>
        private void BuildBarricades()
        {
            BuildRackShelf(MakeVector(-27.5f, 0, 19), true, 1, 0);
            BuildRackShelf(MakeVector(-27.5f, 0, 19), true, 4, 1);
            BuildRackShelf(MakeVector(-27.5f, 0, 26), true, 2, 0);
            BuildRackShelf(MakeVector(-27.5f, 0, 33), true, 0, 0);
            BuildRackShelf(MakeVector(-27.5f, 0, 33), true, 3, 1);
            BuildRackShelf(MakeVector(-23.6f, 0, 33), true, 1, 0);
            BuildRackShelf(MakeVector(-19, 0, 24), false, 3, 0);
            BuildTireStack(MakeVector(-15, 0, 20), 3);
            BuildConcreteBarrier(MakeVector(-14, 0, 28), true);
            BuildCrate(MakeVector(-16, 0, 31), 1.1f);
        }

        /// <summary>
        /// Builds an orientation facing from one point toward another. When that direction is
        /// within the 0.99 dot threshold of vertical, Forward replaces Up as the reference, because
        /// a reference parallel to the facing direction leaves the basis undefined.
        /// </summary>
        private static Basis LookBasis(Vector3 from, Vector3 to)
        {
            Vector3 fwd = (to - from).Normalized();
            Vector3 ref_ = Mathf.Abs(fwd.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;
            return Basis.LookingAt(fwd, ref_);
        }
    }
}
