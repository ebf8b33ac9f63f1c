/*
 * Simulates one enemy soldier as a jointed node tree that doubles as a hit-test target, with a
 * skinned skeleton that mirrors the tree and a per-frame brain. Each living frame, Update checks
 * sight, runs a Patrol/Engage/Cover/Search state machine, moves, turns and fires. It then builds a
 * pose that flows through ApplyPose, weapon placement, arm IK and ApplyBonePoses. TakeHit feeds
 * shared spin and lean state and calls Die, which drops the weapon and builds a keyed death track.
 * UpdateDeath plays that track, hands the body to a Ragdoll and reports the kill once.
 */
using System;
using System.Collections.Generic;
using Engine;
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

public sealed class Humanoid
{
    public readonly int Seed;
    /// <summary>
    /// Index i here is also skeleton bone i, skin bind i and restPoses[i]. ApplyBonePoses and
    /// AddSkinnedMesh rely on that shared order, so reordering this array pairs meshes with the
    /// wrong joints.
    /// </summary>
    public Node3D[] Bones;
    private Skeleton3D skeleton;
    private Transform3D[] restPoses;
    public MeshInstance3D BodyMesh, SecondaryMesh, TertiaryMesh;
    public Node3D Temporary, Pivot;
    public Ragdoll Corpse;
    public float DeathWeight, Aggression, Fatigue, Recoil, HipHeight, Sway, Bob;
    public bool IsFrozen;
    public float Health;
    public bool IsDisposed, IsFinished;
    public float ElapsedTime, ImpactForce;
    public Vector3 ChestSpin, SpinVelocity, Lean;
    public float Heading;
    public Vector3 GroundPosition, SpawnPoint, Velocity;
    public float GaitOffset, CrouchBlend, TargetCrouch, StridePhase;

    public float Height;
    public readonly float Scale;
    public AIState State;
    public Role BotRole;
    public int PatrolIndex;
    public float WanderPhase, HiddenCrouch, PatrolDwell;
    public bool IsLocked, IsStunned;
    public Weapon HeldWeapon;
    public float AimPitch, EngageTime;
    public Vector3? LastSeenPosition;
    /// <summary>
    /// Despite its name, this counts down to the next sight check, which runs every 0.18 s. Shot
    /// pacing uses FireTimer instead.
    /// </summary>
    public float FireCooldown;
    public bool IsEngaging, HasTarget;
    public int BurstRemaining;
    public float ReloadTimer;
    public Vector3? WanderTarget, CoverPoint;
    /// <summary>
    /// PauseTimer drops by delta every living frame and may go below zero. The wander and Engage
    /// branches re-roll once it reaches zero, and Patrol treats -6 as a waypoint timeout.
    /// </summary>
    public float CoverTime, PauseTimer, Alertness;
    private Vector3 droppedWeaponVelocity;
    public bool IsWeaponDropped;
    private Skin skin;

    private static Vector3 Vec(float x, float y, float z) => new(x, y, z);

    public readonly Node3D Root = new() { Name = AppHost.StringTable.ao() };
    public readonly Node3D Pelvis = new(), Torso = new(), Neck = new(), Head = new(), UpperArmRight = new();
    public readonly Node3D ForearmRight = new(), UpperArmLeft = new(), ForearmLeft = new(), ThighRight = new(), ShinRight = new(), ThighLeft = new(), ShinLeft = new();
    public readonly List<(Node3D n, Vector3 imp)> BloodSpawns = new();
    public readonly Dictionary<string, float> Stats = new();
    public readonly HashSet<string> Tags = new(), Flags = new();
    public bool IsAlive = true;
    public List<DeathKey> DeathTrack = new();
    public ViewPose CurrentPose = ViewPose.Default;
    public float StrafeSign = 1f;
    /// <summary>
    /// Hit volumes registered by AddPart. Each one follows the joint node it names, so posing the
    /// joints also moves the hit zones.
    /// </summary>
    private readonly List<BodyPart> bodyParts = new();
    public Vector3 LastHitDirection = new(0f, 0f, -1f);
    public List<Vector3> PatrolPoints = new();
    /// <summary>
    /// Seconds of unbroken sight needed before Patrol switches to Engage and before any shot.
    /// Search uses 60% of it, and TakeHit pre-fills EngageTime to half of it.
    /// </summary>
    public float EngageDelay = 0.6f;
    /// <summary>
    /// Starting far in the past means every elapsed-time check, such as the 1.3 s Engage timeout or
    /// the 3.5 s alert throttle, begins already expired.
    /// </summary>
    public float LastSeenTime = -100f;
    public float LastAlertTime = -100f;
    public float FireTimer = 0.8f;
    public int Ammo = 30;
    /// <summary>
    /// A value of 1 holds the weapon lowered and 0 holds it raised. Update damps it toward each
    /// state's target and only fires below 0.25.
    /// </summary>
    public float StanceBlend = 1f;

    /// <summary>
    /// Build runs first because it creates the joints, hit parts and skeleton that the later steps
    /// use. The random Scale lands on Root only, so rest transforms stay unscaled while eye height
    /// and the hit-part size cutoff multiply by it. ApplyPose then ApplyBonePoses line the skeleton
    /// up with the default pose.
    /// </summary>
    public Humanoid(int seed, Vector3 position, float height, float health, bool visible = true)
    {
        Seed = seed;
        GroundPosition = position;
        SpawnPoint = position;
        Height = height;
        Health = health;
        Scale = MathHelper.RandomRange(0.94f, 1.06f);
        Build(visible);
        Root.Position = position;
        Root.Scale = Vector3.One * Scale;
        StrafeSign = MathHelper.Chance(0.5f) ? 1 : -1;
        GaitOffset = MathHelper.RandomRange(0.3f, 1.5f);
        ApplyPose(CurrentPose);
        ApplyBonePoses();
    }

    /// <summary>
    /// Records a hit volume instead of creating a node. Centre and optional scale form
    /// LocalTransform relative to parent, which is kept as the Collider that RaycastBody reads on
    /// every query.
    /// </summary>
    private void AddPart(string name, Shape shape, Vector3 size, Vector3 centre, Node3D parent, Vector3 scale = default)
    {
        Basis basis = Basis.Identity;
        if (scale != default) basis = Basis.FromScale(scale);
        bodyParts.Add(new BodyPart { Name = name, Collider = parent, Shape2 = shape, Size = size, LocalTransform = new Transform3D(basis, centre) });
    }

    /// <summary>
    /// Joint offsets chain from the pelvis: Head's rest origin is 0.92 + 0.08 + 0.52 + 0.1 = 1.62
    /// above Root. Arms and legs are built in mirrored pairs, and the positive-x entry of each pair
    /// is the right side.
    /// </summary>
    private void Build(bool visible)
    {
        Root.AddChild(Pelvis);
        Pelvis.AddChild(Torso);
        Torso.Position = Vec(0, 0.08f, 0);
        AddPart(AppHost.StringTable.aP(), Shape.Box, Vec(0.34f, 0.2f, 0.24f), Vec(0, 0, 0), Pelvis);
        AddPart(AppHost.StringTable.ap(), Shape.Box, Vec(0.3f, 0.24f, 0.22f), Vec(0, 0.12f, 0.01f), Torso);
        AddPart(AppHost.StringTable.aQ(), Shape.Box, Vec(0.38f, 0.34f, 0.27f), Vec(0, 0.33f, 0.005f), Torso);
        Torso.AddChild(Neck);
        Neck.Position = Vec(0, 0.52f, 0);
        AddPart(AppHost.StringTable.aq(), Shape.Capsule, Vec(0.058f, 0.12f, 0), Vec(0, 0.04f, 0), Neck);
        Neck.AddChild(Head);
        Head.Position = Vec(0, 0.1f, 0);
        AddPart(AppHost.StringTable.aR(), Shape.Ellipsoid, Vec(0.098f, 0, 0), Vec(0, 0.11f, 0), Head, Vec(0.85f, 1.12f, 1.08f));
        foreach ((Node3D upper, Node3D lower, float x) in new[] { (UpperArmRight, ForearmRight, 0.215f), (UpperArmLeft, ForearmLeft, -0.215f) })
        {
            Torso.AddChild(upper); upper.Position = Vec(x, 0.47f, 0);
            AddPart(x > 0 ? AppHost.StringTable.aS() : AppHost.StringTable.ar(), Shape.Capsule, Vec(0.055f, 0.32f, 0), Vec(0, -0.14f, 0), upper);
            upper.AddChild(lower); lower.Position = Vec(0, -0.29f, 0);
            AddPart(x > 0 ? AppHost.StringTable.aS() : AppHost.StringTable.ar(), Shape.Capsule, Vec(0.045f, 0.36f, 0), Vec(0, -0.16f, 0), lower);
        }
        foreach ((Node3D upper, Node3D lower, float x) in new[] { (ThighRight, ShinRight, 0.1f), (ThighLeft, ShinLeft, -0.1f) })
        {
            Pelvis.AddChild(upper); upper.Position = Vec(x, -0.02f, 0);
            AddPart(x > 0 ? AppHost.StringTable.aT() : AppHost.StringTable.@as(), Shape.Capsule, Vec(0.08f, 0.48f, 0), Vec(0, -0.22f, 0), upper);
            upper.AddChild(lower); lower.Position = Vec(0, -0.44f, 0);
            AddPart(x > 0 ? AppHost.StringTable.aT() : AppHost.StringTable.@as(), Shape.Capsule, Vec(0.06f, 0.44f, 0), Vec(0, -0.2f, 0), lower);
            AddPart(x > 0 ? AppHost.StringTable.aT() : AppHost.StringTable.@as(), Shape.Box, Vec(0.11f, 0.11f, 0.27f), Vec(0, -0.4f, 0.045f), lower);
        }
        // Set after the tree is wired so the hips start 0.92 above Root. ApplyPose overwrites it
        // from the pose every frame.
        Pelvis.Position = Vec(0, 0.92f, 0);
        UpperArmRight.Rotation = Vec(0, 0, 0.1f);
        UpperArmLeft.Rotation = Vec(0, 0, -0.1f);
        Bones = new[] { Pelvis, Torso, Neck, Head, UpperArmRight, ForearmRight, UpperArmLeft, ForearmLeft, ThighRight, ShinRight, ThighLeft, ShinLeft };
        skeleton = new Skeleton3D { Name = AppHost.StringTable.at() };
        Root.AddChild(skeleton);
        restPoses = new Transform3D[Bones.Length];
        // AddBone gives each bone no parent, so every bone is a root of the skeleton. That is why
        // rests and poses are whole Root-relative transforms from ModelTransform rather than
        // parent-relative ones.
        for (int index = 0; index < Bones.Length; index++) { skeleton.AddBone(AppHost.StringTable.aU() + index); restPoses[index] = ModelTransform(Bones[index]); skeleton.SetBoneRest(index, restPoses[index]); }
        skeleton.ResetBonePoses();
        // Hit parts and the skeleton exist either way. Only the visible body mesh depends on the
        // flag and on a texture source being available.
        if (visible && MaterialTextures.Instance != null)
        {
            var cache = AvatarMeshCache.Get(MaterialTextures.Instance);
            BodyMesh = (MeshInstance3D)cache.AddFigure(this, MathHelper.RandomInt(3), -1, -1, true);
        }
        SetLayersRecursive(Root, 4u);
    }

    public static void SetLayersRecursive(Node node, uint layers)
    {
        if (node is VisualInstance3D visual and not Light3D) visual.Layers = layers;
        foreach (Node child in node.GetChildren(false)) SetLayersRecursive(child, layers);
    }

    /// <summary>
    /// Multiplies parent transforms onto the node's own transform up to, but not including, Root.
    /// The result is the joint's pose relative to Root, which matches the skeleton's space since
    /// the skeleton is Root's child.
    /// </summary>
    private Transform3D ModelTransform(Node3D node)
    {
        Transform3D transform = node.Transform;
        for (Node3D parent = node.GetParent() as Node3D; parent != null && parent != Root; parent = parent.GetParent() as Node3D)
            transform = parent.Transform * transform;
        return transform;
    }

    /// <summary>
    /// The shared Skin is created on the first call and reused by every later mesh, so all bodies
    /// bind to the same inverse rest poses. The skeleton path is taken after AddChild so that both
    /// nodes sit in the same tree.
    /// </summary>
    public MeshInstance3D AddSkinnedMesh(Mesh mesh, string name)
    {
        if (skin == null)
        {
            skin = new Skin();
            for (int index = 0; index < Bones.Length; index++) skin.AddNamedBind(AppHost.StringTable.aU() + index, restPoses[index].AffineInverse());
        }
        var instance = new MeshInstance3D { Mesh = mesh, Name = name, Skin = skin };
        Root.AddChild(instance);
        instance.Skeleton = instance.GetPathTo(skeleton);
        return instance;
    }

    /// <summary>
    /// Must run after any joint change, or the skinned mesh lags behind the hit volumes. Rotation
    /// comes from an orthonormalized basis and scale is extracted separately, so scaled joints do
    /// not skew the quaternion.
    /// </summary>
    public void ApplyBonePoses()
    {
        if (skeleton == null) return;
        for (int index = 0; index < Bones.Length; index++)
        {
            Transform3D transform = ModelTransform(Bones[index]);
            skeleton.SetBonePosePosition(index, transform.Origin);
            skeleton.SetBonePoseRotation(index, transform.Basis.Orthonormalized().GetRotationQuaternion());
            skeleton.SetBonePoseScale(index, transform.Basis.Scale);
        }
    }

    public static Zone ZoneForBone(string name)
        => name == AppHost.StringTable.aR() || name == AppHost.StringTable.aq() ? Zone.Head
         : name == AppHost.StringTable.aQ() || name == AppHost.StringTable.ap() || name == AppHost.StringTable.aP() ? Zone.Torso
         : Zone.Limb;

    /// <summary>
    /// The ViewPose field names do not match what they drive. HeadPosition places Pelvis and
    /// BodyPosition rotates it. LeftHandPosition and RightHandPosition rotate Torso and Neck, and
    /// Left-named offsets and rotations drive the right arm and right thigh. The Weight and
    /// Smoothing floats become single X-axis bends of the forearms and shins. ChestSpin and Lean
    /// are added on top, so hit reactions show in any pose.
    /// </summary>
    public void ApplyPose(ViewPose pose)
    {
        Pelvis.Position = pose.HeadPosition;
        Pelvis.Rotation = pose.BodyPosition;
        Torso.Rotation = pose.LeftHandPosition + ChestSpin;
        Neck.Rotation = pose.RightHandPosition + Lean;
        UpperArmRight.Rotation = pose.LeftHandOffset;
        UpperArmLeft.Rotation = pose.RightHandOffset;
        ForearmRight.Rotation = Vec(pose.LeftWeight, 0, 0);
        ForearmLeft.Rotation = Vec(pose.RightWeight, 0, 0);
        ThighRight.Rotation = pose.LeftHandRotation;
        ThighLeft.Rotation = pose.RightHandRotation;
        ShinRight.Rotation = Vec(pose.LeftSmoothing, 0, 0);
        ShinLeft.Rotation = Vec(pose.RightSmoothing, 0, 0);
    }

    public Vector3 ChestWorld => Torso.GlobalTransform * Vec(0, 0.3f, 0);
    public Vector3 HeadWorld => Head.GlobalTransform * Vec(0, 0.1f, 0);

    /// <summary>
    /// Casts a ray from aim along pos and returns the nearest hit within T: distance, point, world
    /// normal, zone, part name and joint node. Distances are multiples of pos, not necessarily
    /// metres. Disposed bodies never report a hit.
    /// </summary>
    public (float T, Vector3 P, Vector3 N, Zone Z, string N2, Node3D Col)? RaycastBody(Vector3 aim, Vector3 pos, float T)
    {
        if (IsDisposed) return null;
        // An early reject against a sphere 0.9 above Root, with radius 1.4 alive or 2.2 dead.
        // Example: a unit ray starting 5 from the centre and aimed at it gives b = -5 and 25 - (25
        // - 1.96) = 1.96, so it passes.
        Vector3 orig = Root.GlobalPosition + Vector3.Up * 0.9f, ca = aim - orig;
        float b = pos.Dot(ca), best = IsAlive ? 1.4f : 2.2f;
        if (b * b - (ca.Dot(ca) - best * best) < 0) return null;
        (float T, Vector3 P, Vector3 N, Zone Z, string N2, Node3D Col)? al = null;
        foreach (var c2 in bodyParts)
        {
            if (!c2.Collider.IsVisibleInTree()) continue;
            Transform3D Forwards = c2.Collider.GlobalTransform * c2.LocalTransform;
            if (Forwards.Basis.Scale.X < 0.05f * Scale) continue;
            Transform3D Backwards = Forwards.AffineInverse();
            // Only the inverse transform is applied and pos is not renormalized. A local hit
            // parameter d therefore maps back to aim + pos * d in world space, even through scaled
            // parts.
            Vector3 localAim = Backwards * aim, localDir = Backwards.Basis * pos;
            float d;
            Vector3 n;
            // Ellipsoid parts go through the sphere test in their scaled local space. The head's
            // 0.098 radius with scale (0.85, 1.12, 1.08) becomes about 0.083 wide, 0.110 tall and
            // 0.106 deep.
            if (c2.Shape2 == Shape.Box) { if (!IntersectBox(localAim, localDir, c2.Size / 2, out d, out n)) continue; }
            else if (c2.Shape2 == Shape.Capsule) { if (!IntersectCapsule(localAim, localDir, c2.Size.X, System.MathF.Max(0, c2.Size.Y / 2 - c2.Size.X), out d, out n)) continue; }
            else { if (!IntersectSphere(localAim, localDir, c2.Size.X, out d, out n)) continue; }
            if (d <= 0 || d > T || (al.HasValue && d >= al.Value.T)) continue;
            // Normals transform by the inverse transpose. Backwards.Basis is already the inverse,
            // so transposing it is enough, and normalizing removes the part's scale.
            Vector3 N = (Backwards.Basis.Transposed() * n).Normalized();
            al = (d, aim + pos * d, N, ZoneForBone(c2.Name), c2.Name, c2.Collider);
        }
        return al;
    }

    /// <summary>
    /// Slab test against a box centred at the origin. Each axis clips the ray to an entry and an
    /// exit parameter. The latest entry wins and keeps its axis and side for the normal. A ray
    /// parallel to a slab misses if its start lies outside that slab.
    /// </summary>
    private static bool IntersectBox(Vector3 origin, Vector3 direction, Vector3 halfSize, out float distance, out Vector3 normal)
    {
        distance = 0;
        normal = Vector3.Up;
        float entry = float.MinValue, exit = float.MaxValue;
        int faceAxis = 1;
        float faceSign = 1;
        for (int axis = 0; axis < 3; axis++)
        {
            float start = origin[axis], step = direction[axis], extent = halfSize[axis];
            if (System.MathF.Abs(step) < 1e-9f)
            {
                if (start < -extent || start > extent) return false;
                continue;
            }
            float near = (-extent - start) / step, far = (extent - start) / step;
            // The sign records the face the ray enters through. It is -1 when step is positive.
            // Swapping near and far for a negative step means the ray enters through the positive
            // face.
            float sign = -1;
            if (near > far)
            {
                (far, near) = (near, far);
                sign = 1;
            }
            if (near > entry)
            {
                entry = near;
                faceAxis = axis;
                faceSign = sign;
            }
            if (far < exit) exit = far;
            if (entry > exit) return false;
        }
        // If the exit is behind the origin, the whole box is behind the ray. If entry is negative,
        // the origin is inside the box and the exit distance is returned.
        if (exit < 0) return false;
        distance = entry > 0 ? entry : exit;
        normal = MathHelper.WithAxis(Vector3.Zero, faceAxis, faceSign);
        return true;
    }

    /// <summary>
    /// Solves |origin + direction t|² = radius² with the halved-b quadratic. If the nearer root is
    /// negative, the origin is inside and the far root is used. A result that is still not positive
    /// counts as a miss.
    /// </summary>
    private static bool IntersectSphere(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
    {
        float a = direction.Dot(direction), b = origin.Dot(direction), c = origin.Dot(origin) - radius * radius, discriminant = b * b - a * c;
        distance = 0;
        normal = Vector3.Up;
        if (discriminant < 0 || a < 1e-12f) return false;
        distance = (-b - System.MathF.Sqrt(discriminant)) / a;
        if (distance < 0) distance = (-b + System.MathF.Sqrt(discriminant)) / a;
        normal = (origin + direction * distance).Normalized();
        return distance > 0;
    }

    /// <summary>
    /// Capsule along local Y, with a segment from -halfHeight to +halfHeight. The ray is normalized
    /// for the maths, then the distance is divided by the original length so the caller gets its
    /// own parameter. Example: the thigh part (radius 0.08, length 0.48) gets halfHeight 0.16, so
    /// it spans 0.24 each way.
    /// </summary>
    private static bool IntersectCapsule(Vector3 origin, Vector3 direction, float radius, float halfHeight, out float distance, out Vector3 normal)
    {
        distance = 0;
        normal = Vector3.Up;
        float length = direction.Length();
        if (length < 1e-9f) return false;
        Vector3 unit = direction / length;
        Vector3 bottom = Vec(0, -halfHeight, 0), top = Vec(0, halfHeight, 0), axis = top - bottom, offset = origin - bottom;
        float axisSq = axis.Dot(axis), axisDotDir = axis.Dot(unit), axisDotOffset = axis.Dot(offset), dirDotOffset = unit.Dot(offset), offsetSq = offset.Dot(offset);
        float best = -1;
        if (axisSq > 1e-8f)
        {
            float a = axisSq - axisDotDir * axisDotDir, b = axisSq * dirDotOffset - axisDotOffset * axisDotDir, c = axisSq * offsetSq - axisDotOffset * axisDotOffset - radius * radius * axisSq, h = b * b - a * c;
            if (h >= 0 && System.MathF.Abs(a) > 1e-9f)
            {
                float t = (-b - System.MathF.Sqrt(h)) / a, y = axisDotOffset + t * axisDotDir;
                // A side hit on the cylinder counts only between the end caps, where 0 < y <
                // axisSq. Otherwise the nearest end-cap sphere hit is used.
                if (y > 0 && y < axisSq && t > 0) best = t;
            }
        }
        if (best < 0)
        {
            foreach (Vector3 cap in new[] { bottom, top })
            {
                Vector3 toOrigin = origin - cap;
                float b = unit.Dot(toOrigin), c = toOrigin.Dot(toOrigin) - radius * radius, h = b * b - c;
                if (h < 0) continue;
                float t = -b - System.MathF.Sqrt(h);
                if (t > 0 && (best < 0 || t < best)) best = t;
            }
        }
        if (best < 0) return false;
        Vector3 hit = origin + unit * best;
        float clamped = MathHelper.Clamp(hit.Y, -halfHeight, halfHeight);
        normal = (hit - Vec(0, clamped, 0)).Normalized();
        distance = best / length;
        return true;
    }

    /// <summary>
    /// The weapon sits in Torso space, its parent after EquipWeapon. StanceBlend 0 places it level
    /// at (-0.085, 0.36, 0.31). StanceBlend 1 places it at (-0.085, 0.30, 0.27), pitched 0.55 rad
    /// about X.
    /// </summary>
    public void UpdateWeaponTransform()
    {
        if (HeldWeapon == null) return;
        HeldWeapon.Position = Vec(-0.085f, 0.36f - StanceBlend * 0.06f, 0.31f - StanceBlend * 0.04f);
        HeldWeapon.Quaternion = new Quaternion(Vec(1, 0, 0), StanceBlend * 0.55f) * new Quaternion(Vec(0, 1, 0), System.MathF.PI);
    }

    /// <summary>
    /// Two-bone IK in the parent's space, with an upper segment of 0.29 and a lower segment of 0.3
    /// (0.0841 = 0.29², 0.09 = 0.3², 0.58 = 2 × 0.29). Reach is clamped to 0.08–0.588. Example: a
    /// target 0.4 away gives cos = (0.0841 + 0.16 - 0.09) / 0.232 ≈ 0.664, so the shoulder opens
    /// about 48° toward bendHint.
    /// </summary>
    public static void AimArms(Node3D upper, Node3D lower, Vector3 target, Vector3 bendHint)
    {
        Vector3 origin = upper.Position;
        Vector3 direction = target - origin;
        float distance = MathHelper.Clamp(direction.Length(), 0.08f, 0.58800006f);
        direction = direction.Normalized();
        float angle = System.MathF.Acos(MathHelper.Clamp((0.08409999f + distance * distance - 0.09f) / (0.58f * distance), -1, 1));
        Vector3 hint = bendHint - direction * bendHint.Dot(direction);
        if (hint.Length() < 0.0001f) hint = Vec(0, -1, 0);
        hint = hint.Normalized();
        Vector3 upperDirection = (direction * System.MathF.Cos(angle) + hint * System.MathF.Sin(angle)).Normalized();
        Vector3 elbow = origin + upperDirection * 0.29f;
        Vector3 lowerDirection = (origin + direction * distance - elbow).Normalized();
        Vector3 down = -upperDirection;
        Vector3 side = lowerDirection - upperDirection * lowerDirection.Dot(upperDirection);
        if (side.Length() < 0.0001f) side = Vec(0, 0, 1);
        side = side.Normalized();
        Vector3 across = down.Cross(side);
        Node3D joint = upper;
        {
            // The joint's -Y axis, along which the forearm hangs, is aligned with upperDirection,
            // and Z points to the bend side.
            Basis basis = new(across, down, side);
            basis = basis.Orthonormalized();
            joint.Quaternion = basis.GetRotationQuaternion();
            // The elbow interior angle comes from a² + b² - d² over 2ab, which are the 0.1741 and
            // 0.174 here. For d = 0.4 it is about 85°, so the forearm turns about -95° about X.
            float elbowCos = MathHelper.Clamp((0.1741f - distance * distance) / 0.174f, -1, 1);
            lower.Quaternion = new Quaternion(Vec(1, 0, 0), -(System.MathF.PI - System.MathF.Acos(elbowCos)));
        }
    }

    /// <summary>
    /// Both targets are carried into Torso space by the weapon's local transform. That is the same
    /// space as the upper arms, so UpdateWeaponTransform must run first. The left arm takes the
    /// grip point and the right arm takes the support point.
    /// </summary>
    public void UpdateArmIk()
    {
        if (HeldWeapon == null) return;
        Vector3 grip = HeldWeapon.Transform * GetGripOffset(HeldWeapon.Data), support = HeldWeapon.Transform * GetHolsterOffset(HeldWeapon.Data);
        AimArms(UpperArmLeft, ForearmLeft, grip, Vec(-0.7f, -1, -0.4f));
        AimArms(UpperArmRight, ForearmRight, support, Vec(0.6f, -1, -0.2f));
    }

    /// <summary>
    /// Order matters for living bodies: sight, noise, state machine, heading, movement, weapon, hit
    /// springs, then pose. The last four calls each read what the one before wrote.
    /// </summary>
    public void Update(float delta, Game game)
    {
        if (!IsAlive)
        {
            UpdateDeath(delta, game);
            return;
        }
        GameSettings settings = GameSettings.Instance;
        int difficulty = Math.Clamp(settings.BotDifficulty, 0, 3);
        // Eye height drops from 1.55 to 1.05 once the bot is more than half crouched. The target
        // point sits 1.3 above the player, or 0.85 while the player is jumping.
        Vector3 eye = GroundPosition + Vec(0f, CrouchBlend > 0.5f ? 1.05f : 1.55f, 0f) * Scale;
        Vector3 target = game.PlayerPosition + Vec(0f, game.IsCrouched ? 0.85f : 1.3f, 0f);
        bool targetAvailable = game.HasCustomOrigin && game.IsAlive;
        FireCooldown -= delta;
        if (FireCooldown <= 0f)
        {
            FireCooldown = 0.18f;
            bool sees = false;
            if (targetAvailable)
            {
                Vector3 toTarget = target - eye;
                float distance = toTarget.Length();
                if (distance < 150f)
                {
                    Vector3 facing = Vec(MathF.Sin(Heading), 0f, MathF.Cos(Heading));
                    Vector3 flat = (Vec(toTarget.X, 0f, toTarget.Z) + Vec(0.0001f, 0f, 0f)).Normalized();
                    // The facing cone passes at dot > 0.34 (about 70° each side), or 0.2 for
                    // hiders (about 78°). Within 7 m, or once a target is known, the cone is
                    // skipped. The tiny X term keeps the normalization defined when the player is
                    // straight overhead. Sight holds if either IsClearLineOfSight call returns true.
                    if (flat.Dot(facing) > (BotRole == Role.Hider ? 0.2f : 0.34f) || distance < 7f || HasTarget)
                        sees = game.Level.IsClearLineOfSight(eye, target) || game.Level.IsClearLineOfSight(eye, game.EyePos);
                }
            }
            IsEngaging = sees;
            if (sees)
            {
                LastSeenPosition = game.PlayerPosition;
                LastSeenTime = game.ElapsedTime;
                HasTarget = true;
            }
        }
        // EngageTime measures unbroken sight and resets on the first sample without it. Alertness
        // climbs at 1 per second and drains at half that rate.
        if (IsEngaging)
        {
            EngageTime += delta;
            Alertness += delta;
        }
        else
        {
            EngageTime = 0f;
            Alertness = MathF.Max(0f, Alertness - delta * 0.5f);
        }
        if (game.IsPlaying && targetAvailable) ReportSound(game.PlayerPosition, game.ElapsedTime);
        PauseTimer -= delta;
        float moveSpeed = 0f;
        Vector3? moveTarget = null, lookTarget = null;
        // Each state sets TargetCrouch, moveTarget, moveSpeed and lookTarget for the shared
        // movement code below. A null moveTarget stands still, and a null lookTarget turns the bot
        // toward its motion.
        switch (State)
        {
            case AIState.Patrol:
                TargetCrouch = BotRole == Role.Hider ? HiddenCrouch : 0f;
                if (IsEngaging && EngageTime > EngageDelay)
                {
                    State = AIState.Engage;
                    BurstRemaining = 0;
                }
                else if (HasTarget && LastSeenPosition.HasValue) State = AIState.Search;
                else if (BotRole == Role.Hider)
                {
                    // Hiders sweep their gaze 0.55 rad to either side, offset per bot by Seed.
                    // They walk back to spawn if pushed more than 0.5 m away.
                    float gaze = WanderPhase + MathF.Sin(game.ElapsedTime * 0.35f + Seed) * 0.55f;
                    lookTarget = GroundPosition + Vec(MathF.Sin(gaze), 0f, MathF.Cos(gaze)) * 5f;
                    if (Vec(SpawnPoint.X - GroundPosition.X, 0f, SpawnPoint.Z - GroundPosition.Z).Length() > 0.5f)
                    {
                        moveTarget = SpawnPoint;
                        moveSpeed = 1.5f;
                    }
                }
                else if (BotRole == Role.Patroller && PatrolPoints.Count > 0)
                {
                    Vector3 waypoint = PatrolPoints[PatrolIndex % PatrolPoints.Count];
                    // The bot advances within 1.2 m, or once PauseTimer has fallen past -6, which
                    // is about 6 s after the last advance. The modulo makes the route loop.
                    if (Vec(waypoint.X - GroundPosition.X, 0f, waypoint.Z - GroundPosition.Z).Length() < 1.2f || PauseTimer < -6f)
                    {
                        PatrolIndex++;
                        PauseTimer = 0f;
                    }
                    moveTarget = waypoint;
                    moveSpeed = 1.45f;
                }
                else
                {
                    // Re-rolls every 2.5–6 s, picking either a null target (stand still) or a
                    // point up to 8 m from spawn on each axis.
                    if (!WanderTarget.HasValue || PauseTimer <= 0f)
                    {
                        PauseTimer = MathHelper.RandomRange(2.5f, 6f);
                        WanderTarget = MathHelper.Chance(0.4f) ? (Vector3?)null : SpawnPoint + Vec(MathHelper.RandomRange(-8f, 8f), 0f, MathHelper.RandomRange(-8f, 8f));
                    }
                    moveTarget = WanderTarget;
                    moveSpeed = 1.3f;
                }
                break;
            case AIState.Engage:
                lookTarget = IsEngaging ? game.PlayerPosition : LastSeenPosition ?? game.PlayerPosition;
                if (!IsEngaging && game.ElapsedTime - LastSeenTime > 1.3f) State = AIState.Search;
                if (PauseTimer <= 0f)
                {
                    PauseTimer = MathHelper.RandomRange(0.8f, 2.2f);
                    StrafeSign = MathHelper.Chance(0.35f) ? 0 : MathHelper.Chance(0.5f) ? 1 : -1;
                    TargetCrouch = difficulty >= 1 && MathHelper.Chance(0.25f) ? 1 : 0;
                }
                if (BotRole == Role.Hider)
                {
                    StrafeSign = 0f;
                    if (PauseTimer > 1.5f) TargetCrouch = HiddenCrouch;
                }
                if (StrafeSign != 0f)
                {
                    Vector3 toPlayer = game.PlayerPosition - GroundPosition;
                    // Rotating the flat direction to the player by 90° gives a sideways vector.
                    // Aiming 2 m along it makes the bot strafe around the player.
                    Vector3 sideways = (Vec(toPlayer.Z, 0f, -toPlayer.X) + Vec(0.0001f, 0f, 0f)).Normalized();
                    moveTarget = GroundPosition + sideways * StrafeSign * 2f;
                    moveSpeed = 1.4f;
                }
                // Low health or an empty magazine triggers cover with chance delta × 1.5 per
                // frame, about 1.5 per second at any frame rate. Clearing CoverPoint makes Cover
                // look for a fresh point.
                if ((Health < 55f || Ammo == 0) && !CoverPoint.HasValue && MathHelper.Chance(delta * 1.5f))
                {
                    State = AIState.Cover;
                    CoverPoint = null;
                }
                break;
            case AIState.Cover:
                // A null answer from FindCover returns the bot to Engage on this frame. The hold
                // time is rolled at 1.5–3.5 s.
                if (!CoverPoint.HasValue)
                {
                    CoverPoint = game.Level.FindCover(GroundPosition, game.PlayerPosition, 16f);
                    CoverTime = MathHelper.RandomRange(1.5f, 3.5f);
                    if (!CoverPoint.HasValue) State = AIState.Engage;
                }
                if (CoverPoint is Vector3 cover)
                {
                    // The bot runs at 3.8 until it is within 0.45 m, facing its motion. Once there
                    // it crouches, watches the player and may reload.
                    if (Vec(cover.X - GroundPosition.X, 0f, cover.Z - GroundPosition.Z).Length() > 0.45f)
                    {
                        moveTarget = cover;
                        moveSpeed = 3.8f;
                        lookTarget = null;
                    }
                    else
                    {
                        TargetCrouch = 1f;
                        lookTarget = IsEngaging ? game.PlayerPosition : LastSeenPosition;
                        CoverTime -= delta;
                        if (Ammo < 10 && ReloadTimer <= 0f) Reload();
                        // Leaving cover waits for both the hold and any reload to finish. Setting
                        // PauseTimer to 0 forces Engage to re-roll its strafe at once.
                        if (CoverTime <= 0f && ReloadTimer <= 0f)
                        {
                            State = AIState.Engage;
                            CoverPoint = null;
                            TargetCrouch = 0f;
                            PauseTimer = 0f;
                        }
                    }
                }
                break;
            case AIState.Search:
                TargetCrouch = 0f;
                if (IsEngaging && EngageTime > EngageDelay * 0.6f)
                {
                    State = AIState.Engage;
                    break;
                }
                // Hiders never walk to a noise; they watch it for 10 s after the last sighting.
                // Others walk there at 2.6 and give up within 1.5 m of it or after 14 s.
                if (BotRole == Role.Hider && LastSeenPosition is Vector3 heard)
                {
                    lookTarget = heard;
                    if (game.ElapsedTime - LastSeenTime > 10f)
                    {
                        State = AIState.Patrol;
                        HasTarget = false;
                        LastSeenPosition = null;
                    }
                    break;
                }
                if (LastSeenPosition is Vector3 searchPoint)
                {
                    moveTarget = searchPoint;
                    moveSpeed = 2.6f;
                    if (Vec(searchPoint.X - GroundPosition.X, 0f, searchPoint.Z - GroundPosition.Z).Length() < 1.5f || game.ElapsedTime - LastSeenTime > 14f)
                    {
                        State = AIState.Patrol;
                        HasTarget = false;
                        LastSeenPosition = null;
                    }
                }
                else State = AIState.Patrol;
                break;
        }

        // The bot faces lookTarget, or else its travel direction above 0.3 m/s. The difference is
        // wrapped into ±π so the turn takes the short way: going from 3.0 to -3.0 gives -6.0,
        // which wraps to about 0.28.
        float desiredHeading = Heading;
        if (lookTarget is Vector3 look) desiredHeading = MathF.Atan2(look.X - GroundPosition.X, look.Z - GroundPosition.Z);
        else if (Vec(Velocity.X, 0f, Velocity.Z).Length() > 0.3f) desiredHeading = MathF.Atan2(Velocity.X, Velocity.Z);
        float turn = desiredHeading - Heading;
        while (turn > MathF.PI) turn -= MathF.Tau;
        while (turn < -MathF.PI) turn += MathF.Tau;
        Heading += turn * MathF.Min(1f, delta * (State == AIState.Engage ? 7 : 4));
        float stance = State == AIState.Engage || (State == AIState.Cover && CoverPoint.HasValue && lookTarget.HasValue) ? 0 : 1;
        StanceBlend = MathHelper.Damp(StanceBlend, stance, 6f, delta);
        if (State == AIState.Engage || lookTarget.HasValue)
        {
            Vector3 aim = target - (GroundPosition + Vec(0f, 1.4f, 0f));
            // Pitch is aimed from 1.4 m above the feet, and the horizontal distance is floored at
            // 0.1 so it stays finite overhead.
            AimPitch = MathF.Atan2(aim.Y, MathF.Max(0.1f, Vec(aim.X, 0f, aim.Z).Length()));
        }
        else AimPitch = MathHelper.Damp(AimPitch, 0f, 3f, delta);

        Vector3 desiredVelocity = Vector3.Zero;
        if (moveTarget is Vector3 destination)
        {
            Vector3 offset = Vec(destination.X - GroundPosition.X, 0f, destination.Z - GroundPosition.Z);
            // Movement stops within 0.3 m of the destination. Speed is the state's value times
            // BotSpeed, halved when more than half crouched.
            if (offset.Length() > 0.3f) desiredVelocity = offset.Normalized() * moveSpeed * (float)settings.BotSpeed * (CrouchBlend > 0.5f ? 0.5f : 1f);
        }
        Velocity = MathHelper.DampVector(Velocity, desiredVelocity, 6f, delta);
        Vector3 step = Vec(Velocity.X * delta, 0f, Velocity.Z * delta);
        Vector3 next = game.Level.SweepMove(GroundPosition, step, 0.32f, 1.7f, 0.45f);
        // If the position returned by SweepMove covers less than half the requested step, the bot
        // counts as blocked. PauseTimer is capped at 0.3 so choices re-roll soon, and a patroller
        // blocked for over 1.2 s skips to its next waypoint.
        if (MathHelper.Hypot(next.X - GroundPosition.X, next.Z - GroundPosition.Z) < MathHelper.Hypot(step.X, step.Z) * 0.5f && step.Length() > 0.001f)
        {
            PauseTimer = MathF.Min(PauseTimer, 0.3f);
            if (BotRole == Role.Patroller)
            {
                PatrolDwell += delta;
                if (PatrolDwell > 1.2f)
                {
                    PatrolIndex++;
                    PatrolDwell = 0f;
                }
            }
        }
        else PatrolDwell = 0f;
        var bounds = game.ArenaBounds;
        next.X = MathHelper.Clamp(next.X, bounds.Item1, bounds.Item2);
        next.Z = MathHelper.Clamp(next.Z, bounds.Item3, bounds.Item4);
        GroundPosition = next;
        GroundPosition.Y = game.Level.GroundHeight(Vec(GroundPosition.X, GroundPosition.Y + 0.4f, GroundPosition.Z), 0.2f, 0.45f) + 0.012f;
        CrouchBlend = MathHelper.Damp(CrouchBlend, TargetCrouch, 6f, delta);
        Root.Position = GroundPosition;
        Root.Rotation = Vec(0f, Heading, 0f);

        Weapon weapon = HeldWeapon;
        if (weapon != null)
        {
            weapon.UpdateMuzzleFlash(delta);
            // A running reload counts down and refills to MagazineSize when it ends. An empty
            // magazine starts a reload. Otherwise firing needs Engage, sight held past EngageDelay
            // and a nearly raised weapon.
            if (ReloadTimer > 0f)
            {
                ReloadTimer -= delta;
                if (ReloadTimer <= 0f) Ammo = weapon.Data.MagazineSize;
            }
            else if (Ammo <= 0) Reload();
            else if (State == AIState.Engage && IsEngaging && EngageTime > EngageDelay && StanceBlend < 0.25f)
            {
                FireTimer -= delta;
                if (FireTimer <= 0f)
                {
                    if (BurstRemaining <= 0) BurstRemaining = 2 + MathHelper.RandomInt(2 + difficulty * 2);
                    game.FireShot(this, weapon);
                    Ammo--;
                    BurstRemaining--;
                    // A new burst holds 2 plus RandomInt(2 + 2 × difficulty) shots. Gaps inside a
                    // burst are 60 / MuzzleVelocity × 1–1.4. After a burst the gap is 0.45–1.2 s
                    // times a per-difficulty factor, for example 0.315–0.84 s at difficulty 3.
                    FireTimer = BurstRemaining > 0 ? 60f / weapon.Data.MuzzleVelocity * MathHelper.RandomRange(1f, 1.4f) : MathHelper.RandomRange(0.45f, 1.2f) * new[] { 1.5f, 1.1f, 0.85f, 0.7f }[difficulty];
                }
            }
        }

        // A spring pulls ChestSpin back to zero with stiffness 90 and damping 14. That damping is
        // below the critical 2√90 ≈ 19, so hit kicks overshoot slightly before settling.
        SpinVelocity += (-90f * ChestSpin - 14f * SpinVelocity) * delta;
        ChestSpin += SpinVelocity * delta;
        Lean = MathHelper.DampVector(Lean, Vector3.Zero, 7f, delta);
        Vector3 localVelocity = new Quaternion(Vector3.Up, -Heading) * Velocity;
        float speed = Velocity.Length();
        StridePhase += speed * delta * 4.2f;
        float side = MathHelper.Clamp(localVelocity.X / 2.5f, -1f, 1f);
        float forward = MathHelper.Clamp(localVelocity.Z / 2.5f, -1f, 1f);
        float stride = MathHelper.Clamp(speed / 2f, 0f, 1f);
        float swing = MathF.Sin(StridePhase), lift = MathF.Cos(StridePhase);
        ViewPose pose = ViewPose.Default;
        float breath = game.ElapsedTime + Seed * 1.3f;
        // Torso pitch follows aim plus a 1.7 rad/s breathing sway offset by Seed. The hips bob
        // with |cos| of the stride, which advances 4.2 rad per metre walked, and each shin bends
        // only on its own half of the swing.
        pose.LeftHandPosition = Vec(-AimPitch * 0.55f + 0.04f + 0.015f * MathF.Sin(breath * 1.7f), 0.08f, 0f);
        pose.RightHandPosition = Vec(-AimPitch * 0.35f, -0.08f, 0f);
        pose.HeadPosition = Vec(0f, 0.92f - MathF.Abs(lift) * 0.035f * stride, 0f);
        pose.LeftHandRotation = Vec(-swing * 0.5f * forward, 0f, swing * 0.24f * side);
        pose.RightHandRotation = Vec(swing * 0.5f * forward, 0f, swing * 0.24f * side);
        pose.LeftSmoothing = 0.08f + MathF.Max(0f, swing) * 0.6f * stride;
        pose.RightSmoothing = 0.08f + MathF.Max(0f, -swing) * 0.6f * stride;
        if (CrouchBlend > 0.01f)
        {
            ViewPose crouched = pose;
            crouched.HeadPosition = Vec(0f, 0.6f, -0.05f);
            crouched.LeftHandRotation = Vec(-1.25f, 0f, 0.12f);
            crouched.RightHandRotation = Vec(-0.25f, 0f, -0.1f);
            crouched.LeftSmoothing = 1.75f;
            crouched.RightSmoothing = 1.95f;
            crouched.LeftHandPosition = Vec(0.25f - AimPitch * 0.5f, 0.08f, 0f);
            pose = ViewPose.Blend(pose, crouched, CrouchBlend);
        }
        CurrentPose = pose;
        ApplyPose(CurrentPose);
        UpdateWeaponTransform();
        UpdateArmIk();
        ApplyBonePoses();
    }

    public static Vector3 GetGripOffset(WeaponStats stats)
    {
        if (stats.WeaponId != WeaponID.AK) return Vec(0, -0.06f, 0.035f);
        return Vec(0, -0.05f, 0.05f);
    }

    public static Vector3 GetHolsterOffset(WeaponStats stats) => Vec(0, 0, -0.2f);

    /// <summary>
    /// Repeat calls while a reload runs do not extend it. The reload takes ReloadTime × 1–1.3 and
    /// drops the current burst.
    /// </summary>
    public void Reload()
    {
        if (HeldWeapon == null || ReloadTimer > 0f) return;
        ReloadTimer = HeldWeapon.Data.ReloadTime * MathHelper.RandomRange(1f, 1.3f);
        BurstRemaining = 0;
    }

    public void NotifyNoise(Vector3 position, float time) => ReportSound(position, time);

    /// <summary>
    /// Sounds 45 m or farther away are ignored, as are sounds within 3.5 s of the last accepted one
    /// while a last-known position exists. When the bot is not seeing the player, the position is
    /// blurred by up to 25% of the distance, capped at 10. For example, a sound 20 m away lands
    /// within ±5 m on each axis.
    /// </summary>
    public void ReportSound(Vector3 position, float time)
    {
        float distance = (position - GroundPosition).Length();
        if (distance >= 45f) return;
        if (LastSeenPosition.HasValue && time - LastAlertTime <= 3.5f) return;
        LastAlertTime = time;
        HasTarget = true;
        if (!IsEngaging)
        {
            float spread = MathF.Min(10f, distance * 0.25f);
            LastSeenPosition = position + Vec(MathHelper.RandomRange(-spread, spread), 0f, MathHelper.RandomRange(-spread, spread));
            LastSeenTime = time;
        }
        if (State == AIState.Patrol) State = AIState.Search;
    }

    /// <summary>
    /// Poses the body from supplied motion instead of the AI, using the same gait with fixed arm
    /// poses. With a weapon, an aim above 0.5 sets StanceBlend to 1, and any lower aim sets it to
    /// 0.15.
    /// </summary>
    public void ApplyFallPose(float delta, Vector3 velocity, float heading, float crouch, float intensity, float aim)
    {
        Vector3 localVelocity = new Quaternion(Vector3.Up, -heading) * Vec(velocity.X, 0f, velocity.Z);
        float speed = localVelocity.Length();
        StridePhase += speed * delta * 4f;
        float side = MathHelper.Clamp(localVelocity.X / 2.5f, -1f, 1f);
        float forward = MathHelper.Clamp(localVelocity.Z / 2.5f, -1f, 1f);
        float stride = MathHelper.Clamp(speed / 2f, 0f, 1f);
        float swing = MathF.Sin(StridePhase), lift = MathF.Cos(StridePhase);
        ViewPose pose = ViewPose.Default;
        pose.HeadPosition = Vec(0f, 0.92f - MathF.Abs(lift) * 0.035f * stride, 0f);
        pose.LeftHandRotation = Vec(-swing * 0.5f * forward, 0f, swing * 0.22f * side);
        pose.RightHandRotation = Vec(swing * 0.5f * forward, 0f, swing * 0.22f * side);
        pose.LeftSmoothing = 0.05f + MathF.Max(0f, swing) * 0.65f * stride;
        pose.RightSmoothing = 0.05f + MathF.Max(0f, -swing) * 0.65f * stride;
        pose.LeftHandPosition = Vec(0.08f + aim * 0.18f, 0f, 0f);
        pose.LeftHandOffset = Vec(-1.15f, 0.35f, 0.3f);
        pose.LeftWeight = -0.95f;
        pose.RightHandOffset = Vec(-0.85f, -0.35f, -0.35f);
        pose.RightWeight = -1.5f;
        if (crouch > 0.01f)
        {
            ViewPose crouched = pose;
            crouched.HeadPosition = Vec(0f, 0.62f, -0.05f);
            crouched.LeftHandRotation = Vec(-1.15f, 0f, 0.12f);
            crouched.RightHandRotation = Vec(-1f, 0f, -0.12f);
            crouched.LeftSmoothing = 1.65f;
            crouched.RightSmoothing = 1.5f;
            crouched.LeftHandPosition = Vec(0.38f, 0f, 0f);
            pose = ViewPose.Blend(pose, crouched, crouch);
        }
        CurrentPose = pose;
        ApplyPose(pose);
        if (HeldWeapon != null)
        {
            StanceBlend = aim > 0.5f ? 1f : 0.15f;
            UpdateWeaponTransform();
            UpdateArmIk();
        }
        ApplyBonePoses();
    }

    /// <summary>
    /// Equips the default weapon (the first preset, the M4) on layer 4 like the body. The
    /// constructor builds only the rig, so spawners call this once before the first Update.
    /// </summary>
    public void Build() => EquipWeapon(WeaponStats.Presets[0], 4u);

    /// <summary>
    /// Re-equipping the same WeaponId does nothing. The new weapon is parented to Torso, so weapon
    /// offsets are Torso-local, and layers apply only to its subtree.
    /// </summary>
    public void EquipWeapon(WeaponStats stats, uint layers)
    {
        WeaponID? current = HeldWeapon?.Data.WeaponId;
        if (current == stats.WeaponId) return;
        HeldWeapon?.QueueFree();
        var weapon = new Weapon(stats, false);
        Torso.AddChild(weapon);
        SetLayersRecursive(weapon, layers);
        HeldWeapon = weapon;
    }

    /// <summary>
    /// Returns true only for the hit that kills, and hits on a dead body do nothing. Patrol or
    /// Search jumps to Engage with EngageTime at least half of EngageDelay. Head hits add Lean,
    /// while other hits kick SpinVelocity sideways by the hit's local X, and speed drops to 30%.
    /// </summary>
    public bool TakeHit(float damage, Zone zone, Vector3 direction, float force, bool heavy)
    {
        if (!IsAlive) return false;
        LastHitDirection = direction;
        Health -= damage;
        HasTarget = true;
        if (State == AIState.Patrol || State == AIState.Search)
        {
            State = AIState.Engage;
            EngageTime = MathF.Max(EngageTime, EngageDelay * 0.5f);
        }
        Vector3 local = new Quaternion(Vector3.Up, -Heading) * direction;
        switch (zone)
        {
            case Zone.Head: Lean += Vec(-0.45f, local.X * 0.4f, 0f); break;
            case Zone.Torso: SpinVelocity += Vec(-6f, local.X * 5f, MathHelper.RandomRange(-2f, 2f)); break;
            default: SpinVelocity += Vec(-2f, local.X * 3f, MathHelper.RandomRange(-3f, 3f)); break;
        }
        Velocity *= 0.3f;
        if (Health <= 0f)
        {
            Die(zone, heavy, force);
            return true;
        }
        return false;
    }

    /// <summary>
    /// ElapsedTime restarts as the death clock. The weapon moves to Root's parent with its world
    /// transform kept, then is thrown along the hit direction with a 1.2 upward kick. The track
    /// starts from CurrentPose and mirrors to a random side.
    /// </summary>
    public void Die(Zone zone, bool heavy, float force)
    {
        IsAlive = false;
        ElapsedTime = 0f;
        DeathWeight = 1f;
        if (BloodSpawns.Count == 0) BloodSpawns.Add((Torso, Vec(MathHelper.RandomRange(-0.08f, 0.08f), 0.3f, 0.12f)));
        ImpactForce = force;
        ChestSpin = Vector3.Zero;
        SpinVelocity = Vector3.Zero;
        if (HeldWeapon != null && Root.GetParent() is Node3D world)
        {
            Transform3D worldTransform = HeldWeapon.GlobalTransform;
            HeldWeapon.GetParent().RemoveChild(HeldWeapon);
            world.AddChild(HeldWeapon);
            HeldWeapon.GlobalTransform = worldTransform;
            droppedWeaponVelocity = LastHitDirection * 1.2f + Vec(MathHelper.RandomRange(-0.5f, 0.5f), 1.2f, MathHelper.RandomRange(-0.5f, 0.5f));
        }
        float roll = MathHelper.RandomUnit();
        DeathKind kind;
        // How the roll range splits per zone. Head: 0.45 crumple, 0.3 fall back, 0.25 faceplant.
        // Heavy torso: 0.7 fall back, 0.3 knee collapse. Light torso: 0.45 knee collapse, 0.4 fall
        // back, 0.15 crumple. Limbs: 0.7 knee collapse, 0.3 crumple. A body more than half
        // crouched crumples instead of faceplanting.
        switch (zone)
        {
            case Zone.Head:
                kind = roll < 0.45f ? DeathKind.Crumple : roll < 0.75f ? DeathKind.FallBack : DeathKind.Faceplant;
                break;
            case Zone.Torso:
                if (heavy) kind = roll < 0.7f ? DeathKind.FallBack : DeathKind.KneeCollapse;
                else kind = roll < 0.45f ? DeathKind.KneeCollapse : roll < 0.85f ? DeathKind.FallBack : DeathKind.Crumple;
                break;
            default:
                kind = roll < 0.7f ? DeathKind.KneeCollapse : DeathKind.Crumple;
                break;
        }
        if (CrouchBlend > 0.5f && kind == DeathKind.Faceplant) kind = DeathKind.Crumple;
        DeathTrack = BuildDeathTrack(kind, CurrentPose, MathHelper.Chance(0.5f) ? 1f : -1f, heavy);
    }

    // Authored key poses over time; side mirrors the fall, heavy stretches the backward travel.
    public static List<DeathKey> BuildDeathTrack(DeathKind kind, ViewPose start, float side, bool heavy)
    {
        // AddKey passes the previous key's pose to its lambda, so each lambda lists only what
        // changes. The ease stored on a key shapes the segment that ends at it. A heavy hit scales
        // reach to 1.5.
        var keys = new List<DeathKey> { new DeathKey { Time = 0f, Pose = start, Ease = EaseKind.Linear } };
        float reach = heavy ? 1.5f : 1f;
        void AddKey(float time, EaseKind ease, Func<ViewPose, ViewPose> shape) => keys.Add(new DeathKey { Time = time, Pose = shape(keys[keys.Count - 1].Pose), Ease = ease });
        switch (kind)
        {
            case DeathKind.KneeCollapse:
                AddKey(0.12f, EaseKind.OutQ, q => { q.LeftHandPosition = Vec(-0.25f * reach, side * 0.1f, 0f); q.RightHandPosition = Vec(-0.35f, 0f, 0f); q.HeadPosition.Z = -0.06f; q.LeftHandOffset.X = -0.3f; q.RightHandOffset.X = -0.3f; return q; });
                AddKey(0.52f, EaseKind.InQ, q => { q.HeadPosition = Vec(0f, 0.5f, 0.04f); q.BodyPosition = Vec(0.05f, side * 0.1f, side * 0.06f); q.LeftHandRotation = Vec(-0.15f, 0f, 0.08f); q.RightHandRotation = Vec(-0.1f, 0f, -0.08f); q.LeftSmoothing = 1.52f; q.RightSmoothing = 1.5f; q.LeftHandPosition = Vec(0.35f, 0f, side * 0.05f); q.RightHandPosition = Vec(0.5f, 0f, 0f); q.LeftHandOffset = Vec(-0.15f, 0f, 0.1f); q.RightHandOffset = Vec(-0.15f, 0f, -0.1f); q.LeftWeight = -0.25f; q.RightWeight = -0.3f; return q; });
                AddKey(0.7f, EaseKind.OutQ, q => { q.LeftHandPosition.X = 0.5f; q.RightHandPosition.X = 0.75f; q.HeadPosition.Y = 0.48f; return q; });
                AddKey(1f, EaseKind.InQ, q => { q.BodyPosition.X = 0.75f; q.HeadPosition = Vec(0f, 0.38f, 0.33f); q.LeftHandRotation.X = 0f; q.RightHandRotation.X = 0.05f; q.LeftSmoothing = 1f; q.RightSmoothing = 0.9f; q.LeftHandPosition.X = 0.2f; q.LeftHandOffset = Vec(-0.9f, 0f, 0.3f); q.RightHandOffset = Vec(-0.8f, 0f, -0.3f); return q; });
                // Every kind ends the same way: a Linear key where the body lands, then a rebound
                // key and a settle key. LandTime reads the third key from the end, so changing
                // these tail keys moves the kill report.
                AddKey(1.22f, EaseKind.Linear, q => { q.BodyPosition = Vec(1.5f, side * 0.15f, side * 0.1f); q.HeadPosition = Vec(0f, 0.14f, 0.47f); q.LeftHandRotation = Vec(0.08f, 0f, 0.12f); q.RightHandRotation = Vec(0.12f, 0f, -0.06f); q.LeftSmoothing = 0.3f; q.RightSmoothing = 0.2f; q.LeftHandPosition = Vec(0.05f, 0f, 0f); q.RightHandPosition = Vec(-0.1f, side * 1.2f, 0f); q.LeftHandOffset = Vec(-0.3f, 0f, 0.35f); q.RightHandOffset = Vec(-0.2f, 0f, -0.45f); q.LeftWeight = -0.4f; q.RightWeight = -0.2f; return q; });
                AddKey(1.34f, EaseKind.OutQ, q => { q.HeadPosition.Y = 0.18f; q.BodyPosition.X = 1.43f; q.RightHandPosition.X = 0.1f; return q; });
                AddKey(1.55f, EaseKind.InOut, q => { q.HeadPosition.Y = 0.14f; q.BodyPosition.X = 1.52f; q.RightHandPosition.X = -0.12f; return q; });
                break;
            case DeathKind.FallBack:
                AddKey(0.09f, EaseKind.OutQ, q => { q.LeftHandPosition = Vec(-0.45f * reach, side * 0.15f, 0f); q.RightHandPosition = Vec(-0.6f, 0f, 0f); q.HeadPosition.Z = -0.12f * reach; q.BodyPosition.X = -0.15f; q.LeftHandOffset = Vec(-0.7f, 0f, 0.8f); q.RightHandOffset = Vec(-0.6f, 0f, -0.8f); q.LeftWeight = -0.7f; q.RightWeight = -0.6f; q.LeftSmoothing = 0.15f; q.RightSmoothing = 0.12f; return q; });
                AddKey(0.36f, EaseKind.InQ, q => { q.BodyPosition = Vec(-0.45f, side * 0.1f, side * 0.05f); q.HeadPosition = Vec(0f, 0.83f, -0.42f - 0.1f * reach); q.LeftSmoothing = 0.35f; q.RightSmoothing = 0.3f; q.LeftHandRotation.X = -0.2f; q.RightHandRotation.X = -0.15f; q.LeftHandPosition.X = -0.3f; q.RightHandPosition.X = -0.4f; q.LeftHandOffset = Vec(-1f, 0f, 1f); q.RightHandOffset = Vec(-0.9f, 0f, -1f); return q; });
                AddKey(0.62f, EaseKind.InQ, q => { q.BodyPosition.X = -1.1f; q.HeadPosition = Vec(0f, 0.41f, -0.84f - 0.12f * reach); q.LeftSmoothing = 0.3f; q.RightSmoothing = 0.4f; q.LeftHandRotation.X = -0.3f; q.RightHandRotation.X = -0.2f; return q; });
                AddKey(0.8f, EaseKind.Linear, q => { q.BodyPosition = Vec(-1.55f, side * 0.12f, side * 0.08f); q.HeadPosition = Vec(0f, 0.14f, -0.98f - 0.15f * reach); q.LeftSmoothing = 0.12f; q.RightSmoothing = 0.2f; q.LeftHandRotation = Vec(-0.05f, 0f, 0.18f); q.RightHandRotation = Vec(-0.1f, 0f, -0.15f); q.LeftHandPosition = Vec(0f, 0f, 0f); q.RightHandPosition = Vec(-0.3f, 0f, 0f); q.LeftHandOffset = Vec(-0.3f, 0f, 1.3f); q.RightHandOffset = Vec(-0.2f, 0f, -1.25f); q.LeftWeight = -0.45f; q.RightWeight = -0.3f; return q; });
                AddKey(0.9f, EaseKind.OutQ, q => { q.HeadPosition.Y = 0.19f; q.BodyPosition.X = -1.45f; q.RightHandPosition.X = 0.28f; return q; });
                AddKey(1.12f, EaseKind.InOut, q => { q.HeadPosition.Y = 0.14f; q.BodyPosition.X = -1.56f; q.RightHandPosition = Vec(0f, side * 0.7f, 0f); return q; });
                break;
            case DeathKind.Crumple:
                AddKey(0.06f, EaseKind.OutQ, q => { q.RightHandPosition = Vec(-0.5f, 0f, 0f); q.LeftHandPosition.X = -0.15f; return q; });
                AddKey(0.4f, EaseKind.InQ, q => { q.LeftSmoothing = 1.95f; q.RightSmoothing = 1.85f; q.LeftHandRotation = Vec(-1.3f, 0f, 0.1f); q.RightHandRotation = Vec(-1.2f, 0f, -0.1f); q.HeadPosition = Vec(0f, 0.46f, 0.08f); q.LeftHandPosition = Vec(0.6f, 0f, 0f); q.RightHandPosition = Vec(0.8f, 0f, 0f); q.LeftHandOffset = Vec(0f, 0f, 0.05f); q.RightHandOffset = Vec(0f, 0f, -0.05f); q.LeftWeight = -0.1f; q.RightWeight = -0.15f; return q; });
                AddKey(0.76f, EaseKind.InQ, q => { q.BodyPosition = Vec(0.3f, 0f, side * 1.35f); q.HeadPosition = Vec(-side * 0.25f, 0.22f, 0.12f); q.LeftHandPosition = Vec(0.5f, 0f, side * 0.1f); q.RightHandPosition = Vec(0.4f, side * 0.4f, side * 0.2f); q.LeftSmoothing = 1.5f; q.RightSmoothing = 1.6f; q.LeftHandRotation.X = -1.1f; q.RightHandRotation.X = -1f; q.LeftHandOffset = Vec(-0.4f, 0f, 0.3f); q.RightHandOffset = Vec(-0.5f, 0f, -0.2f); return q; });
                AddKey(0.86f, EaseKind.OutQ, q => { q.BodyPosition.Z = side * 1.25f; q.HeadPosition.Y = 0.25f; return q; });
                AddKey(1.02f, EaseKind.InOut, q => { q.BodyPosition.Z = side * 1.38f; q.HeadPosition.Y = 0.21f; return q; });
                break;
            case DeathKind.Faceplant:
                AddKey(0.05f, EaseKind.OutQ, q => { q.RightHandPosition = Vec(-0.4f, 0f, 0f); return q; });
                AddKey(0.3f, EaseKind.InQ, q => { q.BodyPosition.X = 0.3f; q.HeadPosition = Vec(0f, 0.88f, 0.27f); q.LeftSmoothing = 0.3f; q.RightSmoothing = 0.25f; q.LeftHandRotation.X = -0.2f; q.RightHandPosition = Vec(0.5f, 0f, 0f); q.LeftHandOffset = Vec(-0.2f, 0f, 0.1f); q.RightHandOffset = Vec(-0.2f, 0f, -0.1f); return q; });
                AddKey(0.62f, EaseKind.InQ, q => { q.BodyPosition.X = 1f; q.HeadPosition = Vec(0f, 0.52f, 0.76f); q.LeftSmoothing = 0.5f; q.RightSmoothing = 0.4f; return q; });
                AddKey(0.8f, EaseKind.Linear, q => { q.BodyPosition = Vec(1.53f, side * 0.1f, side * 0.1f); q.HeadPosition = Vec(0f, 0.14f, 0.9f); q.LeftSmoothing = 0.15f; q.RightSmoothing = 0.25f; q.LeftHandRotation = Vec(0.05f, 0f, 0.1f); q.RightHandRotation = Vec(0f, 0f, -0.1f); q.RightHandPosition = Vec(-0.1f, side * 1.1f, 0f); q.LeftHandPosition = Vec(0.05f, 0f, 0f); q.LeftHandOffset = Vec(-0.3f, 0f, 0.4f); q.RightHandOffset = Vec(-0.3f, 0f, -0.4f); q.LeftWeight = -0.3f; q.RightWeight = -0.4f; return q; });
                AddKey(0.9f, EaseKind.OutQ, q => { q.HeadPosition.Y = 0.18f; q.BodyPosition.X = 1.44f; return q; });
                AddKey(1.08f, EaseKind.InOut, q => { q.HeadPosition.Y = 0.14f; q.BodyPosition.X = 1.53f; return q; });
                break;
        }
        return keys;
    }

    /// <summary>
    /// Blends from the key before the first later key, eased by the later key. Example:
    /// KneeCollapse at 0.3 s lies between the 0.12 and 0.52 keys, so t = 0.45, and InQ squares it
    /// to about 0.20. The 0.0001 floor guards keys that share a time.
    /// </summary>
    public ViewPose SamplePose(float time)
    {
        if (DeathTrack.Count == 0) return CurrentPose;
        DeathKey last = DeathTrack[DeathTrack.Count - 1];
        if (time >= last.Time) return last.Pose;
        for (int index = 1; index < DeathTrack.Count; index++)
        {
            if (time >= DeathTrack[index].Time) continue;
            DeathKey from = DeathTrack[index - 1];
            DeathKey to = DeathTrack[index];
            float t = (time - from.Time) / MathF.Max(0.0001f, to.Time - from.Time);
            t = to.Ease switch
            {
                EaseKind.InQ => MathHelper.Square(t),
                EaseKind.OutQ => MathHelper.EaseOutQuad(t),
                EaseKind.InOut => MathHelper.EaseInOutQuad(t),
                _ => t,
            };
            return ViewPose.Blend(from.Pose, to.Pose, t);
        }
        return last.Pose;
    }

    /// <summary>
    /// The landing key's time: 1.22 s for KneeCollapse, 0.8 for FallBack and Faceplant, 0.76 for
    /// Crumple, or 1 for a track that is too short.
    /// </summary>
    public float LandTime => DeathTrack.Count < 3 ? 1f : DeathTrack[DeathTrack.Count - 3].Time;

    /// <summary>
    /// Until a Ragdoll exists, the track is sampled and Root is raised by HipHeight. A Ragdoll is
    /// built 0.12 s after the last key, which is 1.67 s for KneeCollapse. Bone poses refresh either
    /// way, and IsFinished makes OnBotKilled fire only once, at LandTime.
    /// </summary>
    public void UpdateDeath(float delta, Game game)
    {
        ElapsedTime += delta;
        Lean = MathHelper.DampVector(Lean, Vector3.Zero, 5f, delta);
        if (Corpse != null)
        {
            if (Corpse.Active)
            {
                Corpse.Simulate(delta, game.Level);
                Corpse.ApplyToSkeleton();
            }
        }
        else
        {
            CurrentPose = SamplePose(ElapsedTime);
            ApplyPose(CurrentPose);
            Vector3 pelvis = Pelvis.GlobalPosition;
            float floor = game.Level.GroundHeight(Vec(pelvis.X, GroundPosition.Y + 1f, pelvis.Z), 0.15f, 0.1f);
            // HipHeight chases the GroundHeight value at the pelvis minus ground height, clamped to 0–1
            // and faded in over the first 0.5 s.
            HipHeight = MathHelper.Damp(HipHeight, MathF.Max(0f, MathF.Min(1f, floor - GroundPosition.Y)) * MathHelper.Clamp(ElapsedTime / 0.5f, 0f, 1f), 10f, delta);
            Vector3 rootPosition = Root.Position;
            rootPosition.Y = GroundPosition.Y + HipHeight;
            Root.Position = rootPosition;
            float trackEnd = DeathTrack.Count <= 0 ? 1f : DeathTrack[DeathTrack.Count - 1].Time;
            if (ElapsedTime > trackEnd + 0.12f)
            {
                var ragdoll = new Ragdoll(this);
                ragdoll.ConstrainToColliders(game.Level);
                Corpse = ragdoll;
            }
        }
        ApplyBonePoses();
        Weapon weapon = HeldWeapon;
        // The weapon falls under 9.8 m/s² in its parent's space, tumbling at 6 rad/s while
        // airborne.
        if (weapon != null && !IsWeaponDropped)
        {
            weapon.UpdateMuzzleFlash(delta);
            droppedWeaponVelocity.Y -= 9.8f * delta;
            Vector3 position = weapon.Position + droppedWeaponVelocity * delta;
            float ground = game.Level.GroundHeight(Vec(position.X, position.Y + 0.3f, position.Z), 0.1f, 0.45f) + 0.035f;
            if (position.Y < ground)
            {
                position.Y = ground;
                // Landings faster than 1.5 m/s bounce at a quarter of the vertical speed with
                // horizontal speed halved. A slower landing lays the weapon on its side, facing
                // its travel direction ±1 rad.
                if (MathF.Abs(droppedWeaponVelocity.Y) > 1.5f)
                {
                    droppedWeaponVelocity.Y *= -0.25f;
                    droppedWeaponVelocity.X *= 0.5f;
                    droppedWeaponVelocity.Z *= 0.5f;
                }
                else
                {
                    IsWeaponDropped = true;
                    float yaw = MathF.Atan2(droppedWeaponVelocity.X, droppedWeaponVelocity.Z) + MathHelper.RandomRange(-1f, 1f);
                    weapon.Quaternion = new Quaternion(Vec(0f, 1f, 0f), yaw) * new Quaternion(Vec(0f, 0f, 1f), MathF.PI / 2f);
                }
            }
            weapon.Position = position;
            if (!IsWeaponDropped) weapon.Quaternion = (new Quaternion(Vec(1f, 0.3f, 0.2f).Normalized(), delta * 6f) * weapon.Quaternion).Normalized();
        }
        if (!IsFinished && ElapsedTime >= LandTime)
        {
            IsFinished = true;
            game.OnBotKilled(this);
        }
    }

    /// <summary>
    /// Disposal stops RaycastBody from reporting hits. A weapon still parented to Torso is freed
    /// along with Root, and a dropped one is freed separately.
    /// </summary>
    public void Destroy()
    {
        IsDisposed = true;
        if (Temporary != null && IsValid(Temporary)) Temporary.QueueFree();
        Temporary = null;
        if (HeldWeapon != null && IsValid(HeldWeapon) && HeldWeapon.GetParent() != Torso) HeldWeapon.QueueFree();
        if (IsValid(Root)) Root.QueueFree();
    }

    private static bool IsValid(GodotObject instance) => GodotObject.IsInstanceValid(instance);

    /// <summary>
    /// Size is read per Shape: full extents for a box, radius X and total length Y for a capsule,
    /// radius X for an ellipsoid.
    /// </summary>
    private sealed class BodyPart
    {
        public string Name;
        public Node3D Collider;
        public Shape Shape2;
        public Transform3D LocalTransform;
        public Vector3 Size;
    }

    /// <summary>
    /// Patrol goes to Engage after sustained sight, or to Search when a target is known. Engage
    /// goes to Search after 1.3 s unseen, or to Cover when hurt or out of ammo. Cover returns to
    /// Engage, and Search ends in Engage or Patrol.
    /// </summary>
    public enum AIState
    {
        Patrol,
        Engage,
        Cover,
        Search,
    }

    /// <summary>
    /// A Patroller with no PatrolPoints wanders like any role not handled separately. A Hider holds
    /// its spawn and never strafes.
    /// </summary>
    public enum Role
    {
        Roamer,
        Hider,
        Patroller,
    }

    private enum Shape
    {
        Box,
        Capsule,
        Ellipsoid,
    }
}
