/*
 * Builds a gun model from a WeaponStats record, chooses one of four geometry builders from the
 * weapon id, and for first-person use adds gloved hands and sleeved arms. The constructor then
 * fixes a muzzle node with a hidden three-quad flash and an omni light, and sets render layers on
 * the finished tree last. ShowMuzzleFlash and UpdateMuzzleFlash share flashTimer: the first starts
 * a 0.04 s flash and the second must run each frame to fade and hide it. Nodes attached after
 * construction need ApplyLayers to match the layer the rest of the model is on.
 */
using System;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

public sealed partial class Weapon : Node3D
{
    /// <summary>
    /// Kept for the weapon's lifetime and read again by BuildArms for per-weapon hand placement.
    /// </summary>
    public readonly WeaponStats Data;
    /// <summary>
    /// Set only by BuildGlock and null for every other weapon. The slide and its three sight dots
    /// are its children, so moving it moves them together.
    /// </summary>
    public Node3D SightPivot;
    /// <summary>
    /// Captured after the slide is attached; the pivot is never given a position, so this is the
    /// origin of ModelRoot.
    /// </summary>
    public Vector3 SightRestPosition;
    /// <summary>
    /// Set only by BuildBoltAction; the bolt handle and knob hang from it.
    /// </summary>
    public Node3D BarrelPivot;
    /// <summary>
    /// Every builder sets this and copies its starting local position into ReceiverPosition.
    /// </summary>
    public Node3D ReceiverMesh;
    public Vector3 ReceiverPosition;
    /// <summary>
    /// Starts full at the magazine size; ReserveAmmo is left at zero here.
    /// </summary>
    public int AmmoLoaded;
    public int ReserveAmmo;
    /// <summary>
    /// Seconds left on the current flash; zero or less means no flash is showing.
    /// </summary>
    private float flashTimer;
    public readonly bool IsViewModel;
    private const uint ViewModelLayer = 2u;
    /// <summary>
    /// Created only for view models and holds the support arm; the gripping hand and its forearm
    /// are added straight to ModelRoot.
    /// </summary>
    public Node3D ArmRoot;
    public Vector3 GripPosition;

    /// <summary>
    /// View models flash brighter, 3.5 against 1.6; this is the light energy at the start of each
    /// flash.
    /// </summary>
    private float FlashPower => this.IsViewModel ? 3.5f : 1.6f;

    private static Vector3 MakeVector(float x, float y, float z) => new(x, y, z);

    public readonly Node3D ModelRoot = new();
    public readonly Node3D Muzzle = new();
    private readonly Node3D flashMesh = new();
    private readonly OmniLight3D flashLight = new();
    public int SelectedIndex = -1;

    /// <summary>
    /// Order matters: geometry and arms first, then the muzzle and flash, and layers last, so the
    /// recursive layer pass reaches every node made here.
    /// </summary>
    public Weapon(WeaponStats data, bool isViewModel = true)
    {
        this.Data = data;
        this.IsViewModel = isViewModel;
        AmmoLoaded = data.MagazineSize;
        AddChild(ModelRoot);
        // View models are drawn at 70% size. Muzzle, flash and arms are children of ModelRoot, so
        // they shrink with it.
        ModelRoot.Scale = Vector3.One * (isViewModel ? 0.7f : 1f);
        switch (data.WeaponId)
        {
            case WeaponID.M4:
                this.BuildM4();
                break;
            case WeaponID.AK:
                this.BuildAK();
                break;
            case WeaponID.Glock:
                this.BuildGlock();
                break;
            // Covers the bolt-action rifle and any id not listed above.
            default:
                this.BuildBoltAction();
                break;
        }
        if (isViewModel)
        {
            this.BuildArms();
        }

        // The muzzle takes its local position from data.SightPosition and is added after the
        // builders, inside the scaled ModelRoot.
        Muzzle.Position = data.SightPosition;
        ModelRoot.AddChild(Muzzle);
        var flashMaterial = MaterialFactory.CreateUnshadedMaterial(MaterialTextures.Instance.Flare, MaterialFactory.CreateRgbColor(1f, 0.85f, 0.6f, 1f));
        // Glock 0.09, M24 0.22, anything else 0.15.
        var flashSize = data.WeaponId == WeaponID.Glock ? 0.09f : data.WeaponId == WeaponID.M24 ? 0.22f : 0.15f;
        // Quad 0 is a square facing along the barrel. Quads 1 and 2 are 2.2 times as long, laid
        // along the barrel and turned a quarter turn from each other to form a cross. Their
        // centres sit 0.9 sizes ahead, so for 0.15 each is 0.33 long and centred at z = -0.135.
        for (var j = 0; j < 3; j++)
        {
            QuadMesh quad = new()
            {
                Size   = new Vector2(flashSize, flashSize * (j == 0 ? 1f : 2.2f)),
                Material = flashMaterial
            };
            var quadInstance = new MeshInstance3D { Mesh = quad, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            if (j == 0)
            {
                quadInstance.Position = MakeVector(0f, 0f, -0.01f);
            }
            else
            {
                quadInstance.Rotation = MakeVector(MathF.PI / 2f, 0f, j == 1 ? 0f : MathF.PI / 2f);
                quadInstance.Position = MakeVector(0f, 0f, -flashSize * 0.9f);
            }
            flashMesh.AddChild(quadInstance);
        }
        // Stays hidden until ShowMuzzleFlash.
        flashMesh.Visible = false;
        Muzzle.AddChild(flashMesh);
        flashLight.LightColor = MaterialFactory.CreateRgbColor(1f, 0.72f, 0.4f, 1f);
        // Energy starts at zero and the light is hidden, so it adds nothing between shots.
        flashLight.LightEnergy = 0f;
        flashLight.OmniRange = 9f;
        flashLight.OmniAttenuation = 2f;
        flashLight.Position = MakeVector(0f, 0.05f, -0.1f);
        flashLight.Visible = false;
        Muzzle.AddChild(flashLight);
        // The early return keeps view models at range 9 and full flash scale. Only world models
        // get the shorter range and the 0.6 scale below.
        if (isViewModel)
        {
            ApplyViewLayer(this);
            return;
        }
        flashLight.OmniRange = 6f;
        flashMesh.Scale = Vector3.One * 0.6f;
        ApplyWorldLayer(this);
    }

    /// <summary>
    /// For nodes attached after construction; picks the same pass the constructor used for this
    /// weapon.
    /// </summary>
    public void ApplyLayers(Node node)
    {
        if (IsViewModel)
        {
            ApplyViewLayer(node);
            return;
        }
        ApplyWorldLayer(node);
    }

    /// <summary>
    /// Recursive over the whole subtree. Lights are skipped so their layer masks stay as set. The
    /// mask 4u is render layer 3 only.
    /// </summary>
    private static void ApplyWorldLayer(Node node)
    {
        if (node is VisualInstance3D visualInstance3D && node is not Light3D)
        {
            visualInstance3D.Layers = 4u;
        }
        foreach (Node child in node.GetChildren())
        {
            ApplyWorldLayer(child);
        }
    }

    /// <summary>
    /// Mask 2u is render layer 2 only. Shadows are switched off as well, so the first-person model
    /// casts none into the scene.
    /// </summary>
    private static void ApplyViewLayer(Node node)
    {
        if (node is VisualInstance3D visualInstance3D && node is not Light3D)
        {
            visualInstance3D.Layers = 2u;
            if (visualInstance3D is GeometryInstance3D geometryInstance3D)
            {
                geometryInstance3D.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
        foreach (Node child in node.GetChildren())
        {
            ApplyViewLayer(child);
        }
    }

    /// <summary>
    /// Wraps a SurfaceNets mesh in an instance at the given offset. The offset also goes to ToMesh.
    /// Without a parent it attaches to ModelRoot.
    /// </summary>
    private MeshInstance3D AddMesh(MeshData meshData, Vector3 position, Node3D parent = null)
    {
        MeshInstance3D meshInstance3D = new()
        {
            Mesh = SurfaceNets.ToMesh(meshData, position, WeaponMaterials.Slots),
            Position = position
        };
        (parent ?? ModelRoot).AddChild(meshInstance3D);
        return meshInstance3D;
    }

    private MeshInstance3D AddBox(float sizeX, float sizeY, float sizeZ, Vector3 position, Material material, Vector3 rotation = default, Node3D parent = null)
    {
        MeshInstance3D meshInstance3D = new()
        {
            Mesh     = new BoxMesh { Size = MakeVector(sizeX, sizeY, sizeZ), Material = material },
            Position = position,
            Rotation = rotation
        };
        (parent ?? ModelRoot).AddChild(meshInstance3D);
        return meshInstance3D;
    }

    private void BuildM4()
    {
        var voxelSize = SdfShapes2.VoxelSize;
        // In every GetOrBuildMesh call here, the first corner vector is smaller on each axis than
        // the second. The body mesh sits at the model origin.
        this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.d(), MakeVector(-0.035f, -0.14f, -0.69f), MakeVector(0.04f, 0.16f, 0.345f), voxelSize, SdfShapes2.BodyDistance, SdfShapes2.ClassifyRegion), Vector3.Zero);
        var position = MakeVector(0f, -0.14f, -0.092f);
        // The region callback ignores its argument and returns 1 for every sample. The mesh is
        // offset so the receiver can later be moved from its stored rest position.
        ReceiverMesh = this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.DU(), MakeVector(-0.02f, -0.255f, -0.15f), MakeVector(0.02f, -0.035f, -0.03f), voxelSize, SdfShapes2.SecondaryPartDistance, _ => 1), position);
        ReceiverPosition = position;
        // A red dot 1.1 mm in radius on top of the gun.
        MeshInstance3D meshInstance3D = new()
        {
            Mesh = new SphereMesh { Radius = 0.0011f, Height = 0.0022f, Material = WeaponMaterials.Red },
            Position = MakeVector(0f, 0.125f, -0.06f)
        };
        ModelRoot.AddChild(meshInstance3D);
    }

    private void BuildAK()
    {
        var voxelSize = SdfShapes2.VoxelSize;
        this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.E(), MakeVector(-0.03f, -0.13f, -0.775f), MakeVector(0.04f, 0.1f, 0.345f), voxelSize, SdfShapes2.ThirdPartDistance, SdfShapes2.ClassifySecondaryRegion), Vector3.Zero);
        var position = MakeVector(0f, -0.012f, -0.1f);
        ReceiverMesh = this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.Du(), MakeVector(-0.022f, -0.26f, -0.17f), MakeVector(0.022f, 0.015f, 0.05f), voxelSize, SdfShapes2.SegmentChainDistance, _ => 4), position);
        ReceiverPosition = position;
    }

    private void BuildGlock()
    {
        // A voxel size 0.8 times the default, so this small pistol is sampled more finely than the
        // rifles.
        var voxelSize = SdfShapes2.VoxelSize * 0.8f;
        SightPivot = new Node3D();
        ModelRoot.AddChild(SightPivot);
        this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.DV(), MakeVector(-0.017f, 0.016f, -0.175f), MakeVector(0.017f, 0.062f, 0.025f), voxelSize, SdfShapes2.SmallPartDistance, _ => 2), Vector3.Zero, SightPivot);
        SphereMesh sightDot = new()
        {
            Radius   = 0.0014f,
            Height   = 0.0028f,
            Material = WeaponMaterials.White
        };
        SightPivot.AddChild(new MeshInstance3D { Mesh = sightDot, Position = MakeVector(0f, 0.0555f, -0.1545f) });
        // Two rear dots 13 mm apart, matching the single front dot at z = -0.1545.
        foreach (var dotX in new float[] { -0.0065f, 0.0065f })
        {
            SightPivot.AddChild(new MeshInstance3D { Mesh = sightDot, Position = MakeVector(dotX, 0.0545f, 0.0161f) });
        }
        SightRestPosition = SightPivot.Position;
        this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.Dv(), MakeVector(-0.02f, -0.105f, -0.16f), MakeVector(0.02f, 0.027f, 0.048f), voxelSize, SdfShapes2.LimbDistance, _ => 1), Vector3.Zero);
        // The receiver here is a plain box tipped -0.3 rad about X, and ReceiverPosition copies
        // its placed position.
        ReceiverMesh = this.AddBox(0.031f, 0.012f, 0.052f, MakeVector(0f, -0.0925f, 0.024f), WeaponMaterials.Poly, MakeVector(-0.3f, 0f, 0f));
        ReceiverPosition = ReceiverMesh.Position;
    }

    private void BuildBoltAction()
    {
        var voxelSize = SdfShapes2.VoxelSize;
        this.AddMesh(SdfShapes2.GetOrBuildMesh(AppHost.StringTable.F(), MakeVector(-0.03f, -0.1f, -0.79f), MakeVector(0.05f, 0.15f, 0.41f), voxelSize, SdfShapes2.LowerBodyDistance, SdfShapes2.ClassifyBodyZone), Vector3.Zero);
        // The bolt handle and knob are children of this pivot, so rotating or moving it works the
        // bolt.
        BarrelPivot = new Node3D { Position = MakeVector(0.018f, 0.05f, 0.05f) };
        ModelRoot.AddChild(BarrelPivot);
        Node3D boltParent = BarrelPivot;
        // The cylinder is turned a quarter turn about Z to lie along X. Centred at x = 0.025 with
        // height 0.05, it spans x 0 to 0.05, which puts the knob at its outer end.
        MeshInstance3D meshInstance3D = new()
        {
            Mesh = new CylinderMesh { TopRadius = 0.0042f, BottomRadius = 0.0042f, Height = 0.05f, Material = WeaponMaterials.Steel, RadialSegments = 16 },
            Position = MakeVector(0.025f, -0.005f, 0f),
            Rotation = MakeVector(0f, 0f, MathF.PI / 2f)
        };
        boltParent.AddChild(meshInstance3D);
        Node3D knobParent = BarrelPivot;
        MeshInstance3D meshInstance3D2 = new()
        {
            Mesh = new SphereMesh { Radius = 0.009f, Height = 0.018f, Material = WeaponMaterials.Steel },
            Position = MakeVector(0.05f, -0.01f, 0f)
        };
        knobParent.AddChild(meshInstance3D2);
        ReceiverMesh = this.AddBox(0.034f, 0.02f, 0.07f, MakeVector(0f, -0.04f, -0.07f), WeaponMaterials.Steel);
        ReceiverPosition = ReceiverMesh.Position;
    }

    /// <summary>
    /// CapsuleMesh height counts both end caps, so length + 2·radius puts the cap centres exactly
    /// on from and to. From (0,0,0) to (0,0.2,0) with r = 0.033 gives height 0.266, centred at
    /// (0,0.1,0), with its axis turned from Up onto the segment.
    /// </summary>
    private void AddCapsuleSegment(Vector3 from, Vector3 to, float radius, Material material, Node3D parent = null)
    {
        Vector3 vector = to - from;
        var length = vector.Length();
        var meshInstance3D = new MeshInstance3D
        {
            Mesh = new CapsuleMesh
            {
                Radius = radius,
                Height = length + 2f * radius,
                Material = material,
                RadialSegments = 24,
                Rings = 8
            },
            Position = (from + to) / 2f,
            Quaternion = MathHelper.RotationBetween(Vector3.Up, vector)
        };
        (parent ?? ModelRoot).AddChild(meshInstance3D);
    }

    /// <summary>
    /// Builds a glove cuff over 12–32% of the wrist-to-elbow span and a sleeve from 30% to the
    /// elbow. The overlap hides the seam. An upper-arm sleeve then hangs 0.26 straight down from
    /// the elbow.
    /// </summary>
    private void AddArm(Vector3 wrist, Vector3 elbow, Node3D parent = null)
    {
        Vector3 vector = elbow - wrist;
        this.AddCapsuleSegment(wrist + vector * 0.12f, wrist + vector * 0.32f, 0.033f, WeaponMaterials.Glove, parent);
        this.AddCapsuleSegment(wrist + vector * 0.3f, elbow, 0.047f, WeaponMaterials.Sleeve, parent);
        this.AddCapsuleSegment(elbow, elbow + MakeVector(0f, -0.26f, 0f), 0.054f, WeaponMaterials.Sleeve, parent);
    }

    /// <summary>
    /// angle tilts the finger axis (from) and its normal (up) in the YZ plane. At 0.3, from = (0,
    /// 0.955, -0.296). The palm capsule lies along from and is widened on X and Z. The wrist is
    /// pushed sideways and back along up, and is returned for AddForearm to start from.
    /// </summary>
    private Vector3 AddHand(Vector3 gripPoint, float angle, float sideOffset, float heightOffset, float depthOffset)
    {
        Vector3 from = MakeVector(0f, MathF.Cos(angle), -MathF.Sin(angle));
        Vector3 up = MakeVector(0f, MathF.Sin(angle), MathF.Cos(angle));
        Vector3 wrist = gripPoint + MakeVector(sideOffset + 0.0225f, 0f, 0f) + from * (depthOffset - 0.0088f) + up * (0.021f - heightOffset + 0.091f);
        Vector3 palm = gripPoint + MakeVector(sideOffset * 0.4f, 0f, 0f) + from * depthOffset;
        MeshInstance3D meshInstance3D = new()
        {
            Mesh = new CapsuleMesh
            {
                Radius = 0.024f,
                Height = 0.095f,
                Material = WeaponMaterials.Glove,
                RadialSegments = 16,
                Rings = 6
            },
            Position = palm + up * 0.006f,
            Basis = new Basis(MathHelper.RotationBetween(Vector3.Up, from)),
            Scale = MakeVector(1.25f, 1f, 1.1f)
        };
        ModelRoot.AddChild(meshInstance3D);
        this.AddCapsuleSegment(palm + MakeVector(sideOffset + 0.004f, 0f, 0f) + up * 0.02f, wrist, 0.026f, WeaponMaterials.Glove);
        return wrist;
    }

    private void AddForearm(Vector3 start, float angle)
    {
        Vector3 vector = MakeVector(0f, MathF.Sin(angle), MathF.Cos(angle));
        // Blends the hand's up axis (weight 0.75) with a fixed outward-and-down bias. At angle 0.3
        // this is (0.18, -0.328, 0.717), normalised to about (0.22, -0.41, 0.89), so the elbow
        // lands 0.31 behind and below the wrist.
        Vector3 direction = (vector * 0.75f + MakeVector(0.18f, -0.55f, 0f)).Normalized();
        Vector3 end = start + direction * 0.31f;
        this.AddArm(start, end);
    }

    private void BuildArms()
    {
        ArmRoot = new Node3D { Name = AppHost.StringTable.acz() };
        ModelRoot.AddChild(ArmRoot);
        Vector3 wrist;
        switch (Data.WeaponId)
        {
            // The pistol returns early with its own two-handed grip: a support palm capsule along
            // supportDirection, with the wrist 0.05 further along it.
            case WeaponID.Glock:
            {
                Vector3 gripWrist = this.AddHand(MakeVector(0f, -0.04f, 0.008f), 0.3f, 0.0145f, 0.025f, -0.0032f);
                this.AddForearm(gripWrist, 0.3f);
                Vector3 supportPalm = MakeVector(-0.046f, -0.07f, 0.036f);
                Vector3 supportDirection = MakeVector(-0.45f, -0.3f, 0.84f).Normalized();
                Vector3 supportWrist = supportPalm + supportDirection * 0.05f;
                MeshInstance3D meshInstance3D = new()
                {
                    Mesh = new CapsuleMesh
                    {
                        Radius = 0.026f,
                        Height = 0.1f,
                        Material = WeaponMaterials.Glove,
                        RadialSegments = 16,
                        Rings = 6
                    },
                    Basis = new Basis(MathHelper.RotationBetween(Vector3.Up, supportDirection)),
                    Position = supportPalm,
                    Scale = MakeVector(1f, 1f, 0.75f)
                };
                ArmRoot.AddChild(meshInstance3D);
                this.AddArm(supportWrist, supportWrist + MakeVector(-0.13f, -0.26f, 0.14f), ArmRoot);
                GripPosition = supportWrist;
                return;
            }
            case WeaponID.M4:
                wrist = this.AddHand(MakeVector(0f, -0.075f, 0.039f), 0.35f, 0.0145f, 0.021f, 0.006f);
                break;
            case WeaponID.AK:
                wrist = this.AddHand(MakeVector(0f, -0.06f, 0.05f), 0.3f, 0.0145f, 0.02f, 0.005f);
                break;
            default:
                wrist = this.AddHand(MakeVector(0f, -0.05f, 0.075f), 0.4f, 0.02f, 0.03f, 0f);
                break;
        }
        // M24 uses the same forearm angle as its hand, 0.4. Every other rifle uses 0.32.
        this.AddForearm(wrist, Data.WeaponId == WeaponID.M24 ? 0.4f : 0.32f);
        var handZ = Data.WeaponId == WeaponID.M24 ? -0.38f : Data.WeaponId == WeaponID.AK ? -0.32f : -0.3f;
        var handY = Data.WeaponId == WeaponID.M4 ? 0.019f : Data.WeaponId == WeaponID.AK ? -0.0075f : -0.013f;
        var handX = Data.WeaponId == WeaponID.M4 ? 0.024f : 0.025f;
        var palmHeight = Data.WeaponId == WeaponID.M4 ? 0.026f : 0.0225f;
        Vector3 pivot = MakeVector(0f, handY + palmHeight, handZ);
        // Rotation of 0.6 rad about +Z. Support-hand points are turned by it around pivot so the
        // hand wraps the handguard.
        Quaternion tilt = new(MakeVector(0f, 0f, 1f), 0.6f);
        // For the M4 the pivot is (0, 0.045, -0.3) and the offset (-0.086, -0.0485, 0.0088).
        // Rotated by tilt this becomes (-0.0436, -0.0886, 0.0088), so the wrist lands at about
        // (-0.0436, -0.0436, -0.2912).
        Vector3 supportWrist2 = pivot + tilt * (MakeVector(handX - 0.019f - 0.091f, handY - 0.021f - 0.0015f, handZ + 0.0088f) - pivot);
        MeshInstance3D palmInstance = new()
        {
            Mesh = new CapsuleMesh
            {
                Radius = 0.026f,
                Height = 0.1f,
                Material = WeaponMaterials.Glove,
                RadialSegments = 16,
                Rings = 6
            }
        };
        MeshInstance3D palm = palmInstance;
        palm.Position = pivot + tilt * MakeVector(-handX * 0.55f, -palmHeight - 0.006f, 0.0088f);
        // A quarter turn about Z first lays the capsule across the gun along X; tilt is then
        // applied on top.
        palm.Basis = new Basis(tilt) * new Basis(MakeVector(0f, 0f, 1f), MathF.PI / 2f);
        palm.Scale = MakeVector(1f, 1f, 1.15f);
        ArmRoot.AddChild(palm);
        // Joins a point 0.04 along the tilted -X axis from the palm to the wrist, so the hand
        // reads as one piece.
        this.AddCapsuleSegment(palm.Position + tilt * MakeVector(-0.04f, 0f, 0f), supportWrist2, 0.026f, WeaponMaterials.Glove, ArmRoot);
        this.AddArm(supportWrist2, supportWrist2 + MakeVector(-0.35f, -0.8f, 0.45f).Normalized() * 0.32f, ArmRoot);
        // For both the pistol and the rifles this is the support-hand wrist, not the trigger hand.
        GripPosition = supportWrist2;
    }

    public void ShowMuzzleFlash()
    {
        flashMesh.Visible = true;
        // A random roll and scale per shot vary the flash's look. The scale set here replaces the
        // 0.6 world scale from the constructor.
        flashMesh.Rotation = MakeVector(0f, 0f, MathHelper.RandomRange(0f, 6.28f));
        var scale = MathHelper.RandomRange(0.75f, 1.3f);
        flashMesh.Scale = MakeVector(scale, scale, scale);
        flashLight.Visible = true;
        flashLight.LightEnergy = FlashPower;
        // Calling again mid-flash restarts it at full energy and a full 0.04 s.
        flashTimer = 0.04f;
    }

    /// <summary>
    /// Must be called every frame with the frame time. Energy fades linearly: at 3.5 power, 0.01 s
    /// in leaves 0.03 s and 2.625 energy. Once the timer runs out the flash is hidden, and later
    /// calls return at once.
    /// </summary>
    public void UpdateMuzzleFlash(float delta)
    {
        if (flashTimer <= 0f)
        {
            return;
        }
        flashTimer -= delta;
        if (flashTimer <= 0f)
        {
            flashMesh.Visible = false;
            flashLight.LightEnergy = 0f;
            flashLight.Visible = false;
            return;
        }
        flashLight.LightEnergy = FlashPower * (flashTimer / 0.04f);
    }

    /// <summary>
    /// Global position, so it is only meaningful while the weapon is inside the scene tree.
    /// </summary>
    public Vector3 MuzzleWorld => Muzzle.GlobalPosition;
}
