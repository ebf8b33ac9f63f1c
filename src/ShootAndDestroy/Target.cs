/*
 * Builds a humanoid target from capsule, box and sphere meshes, records invisible hit capsules for
 * it, and then animates it each frame. The constructor calls BuildBody, which fills the capsule
 * list; a caller uses RaycastHit to find the nearest hit and its zone, passes that zone to
 * TakeDamage, and calls Animate every frame. TakeDamage and Animate share the spring and fall
 * state: a hit kicks SpringVelocity for the recoil, and a killing hit sets FallDirection,
 * FallSpeed and DeathYaw, which Animate then uses to topple the body. Felled is raised once, when
 * the fall ends.
 */
using Godot;
using System;
using System.Collections.Generic;
using App.Avatars;
using Engine;

namespace ShootAndDestroy;

public sealed partial class Target : Node3D
{
    public bool IsIgnored;
    public float ElapsedTime;
    public Vector3 SpawnPoint;
    /// <summary>
    /// SwayRange is the half-width of the side-to-side walk, measured along the local X axis from
    /// SpawnPoint.
    /// </summary>
    float SwayPhase, SwayRange;
    float SwaySpeed;
    /// <summary>
    /// Tilt in radians toward FallDirection while dying; Animate caps it at 1.5.
    /// </summary>
    float FallAngle;
    float FallSpeed;
    float DeathYaw;
    bool HasFallen;
    /// <summary>
    /// SpringOffset and SpringVelocity form a damped spring that drives the recoil tilt of Pivot;
    /// TakeDamage adds to the velocity.
    /// </summary>
    float SpringOffset;
    float SpringVelocity;
    Node3D LeftLeg, RightLeg, LeftArm, RightArm;
    public Action<Target> Felled;

    static Vector3 MakeVector(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Materials are shared by every instance and created only once.
    /// </summary>
    static StandardMaterial3D bodyMat, shirtMat, skinMat, featMat, shoeMat;

    static void EnsureMaterials()
    {
        // All five materials are assigned together, so checking one of them is enough.
        if (bodyMat != null) return;
        MaterialTextures t = MaterialTextures.Instance;
        bodyMat = MaterialFactory.CreateTexturedMaterial(t.Marble, null, 0.8f, 0f, 2f, 1f, true);
        shirtMat = MaterialFactory.CreateTexturedMaterial(t.Mortar, null, 0.8f, 0f, 1.5f, 1f, true);
        skinMat = MaterialFactory.CreateTexturedMaterial(t.Mosaic, null, 0.8f, 0f, 2f, 1f, true);
        featMat = MaterialFactory.CreateTexturedMaterial(t.Grass, MaterialFactory.CreateRgbColor(0.32f, 0.34f, 0.26f, 1f), 0.8f, 0f, 2f, 1f, true);
        shoeMat = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.06f), 0.75f, 0f, null);
    }

    /// <summary>
    /// Hit capsules. When Body is null, Start and End are in Pivot space; otherwise they are in
    /// Body's local space, so the capsule follows that limb's rotation.
    /// </summary>
    readonly List<HitSegment> capsules = new();
    public float Health = 100;
    public bool IsAlive = true;

    Vector3 FallDirection = Vector3.Right;

    /// <summary>
    /// Every body part hangs under Pivot, so the recoil tilt moves the whole figure while the root
    /// node keeps its position and yaw.
    /// </summary>
    readonly Node3D Pivot = new();

    public Target(Vector3 footGround, float yaw)
    {
        EnsureMaterials();
        SpawnPoint = footGround;
        Position = footGround;
        Rotation = MakeVector(0, yaw, 0);

        AddChild(Pivot);

        // Each target gets random values, so several targets do not walk in step.
        SwayPhase = MathHelper.RandomRange(0f, Mathf.Tau);
        SwayRange = MathHelper.RandomRange(1.2f, 3.2f);
        SwaySpeed = MathHelper.RandomRange(0.8f, 1.3f);

        BuildBody();
        // Runs after BuildBody, so every mesh already exists.
        ApplyVisualLayers(this);
    }

    /// <summary>
    /// Depth-first pass that gives every GeometryInstance3D in the subtree the same Layers mask.
    /// </summary>
    static void ApplyVisualLayers(Node node)
    {
        if (node is GeometryInstance3D g) g.Layers = 4;
        foreach (Node child in node.GetChildren())
            ApplyVisualLayers(child);
    }

    /// <summary>
    /// CapsuleMesh height includes both end caps, so length + 2r puts the cap centres on top and
    /// bottom. For example, top y 0.92, bottom y 1.4 and r 0.165 give a height of 0.81 centred at y
    /// 1.16.
    /// </summary>
    MeshInstance3D AddLimbMesh(Node3D parent, Vector3 top, Vector3 bottom, float r, Material mat, Vector3 scale = default)
    {
        Vector3 d = bottom - top;
        float dist = d.Length();
        MeshInstance3D mi = new MeshInstance3D();
        mi.Mesh = new CapsuleMesh { Radius = r, Height = dist + 2 * r, RadialSegments = 16, Rings = 6, Material = mat };
        mi.Position = (top + bottom) / 2;
        mi.Quaternion = MathHelper.RotationBetween(Vector3.Up, d);
        // A default Vector3 is zero, so leaving scale out keeps the mesh's own scale.
        if (scale != default) mi.Scale = scale;
        parent.AddChild(mi);
        return mi;
    }

    /// <summary>
    /// The joint node sits at p1, so rotating it swings the limb around its upper end. The hit
    /// capsule is stored in that node's space with 0.01 extra radius.
    /// </summary>
    Node3D AddSegment(Vector3 p1, Vector3 p2, float r, Material mat, Zone zone)
    {
        Node3D seg = new Node3D { Position = p1 };
        Pivot.AddChild(seg);
        AddLimbMesh(seg, Vector3.Zero, p2 - p1, r, mat);
        capsules.Add(new HitSegment { Start = Vector3.Zero, End = p2 - p1, Radius = r + 0.01f, HitZone = zone, Body = seg });
        return seg;
    }

    void BuildBody()
    {
        LeftLeg = AddSegment(MakeVector(-0.10f, 0.94f, 0), MakeVector(-0.11f, 0.12f, 0.01f), 0.078f, bodyMat, Zone.Limb);
        RightLeg = AddSegment(MakeVector(0.10f, 0.94f, 0), MakeVector(0.11f, 0.12f, 0.01f), 0.078f, bodyMat, Zone.Limb);

        // The shoes are children of the leg nodes, so they swing with the stride.
        foreach (Node3D leg in new[] { LeftLeg, RightLeg })
        {
            leg.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = MakeVector(0.11f, 0.11f, 0.26f), Material = shoeMat },
                Position = MakeVector(0, -0.83f, 0.05f)
            });
        }

        AddLimbMesh(Pivot, MakeVector(0, 0.92f, 0), MakeVector(0, 1.4f, 0), 0.165f, bodyMat, MakeVector(1.2f, 1f, 0.78f));
        // The torso capsule has no Body, so it is tested in Pivot space. Its radius is set apart
        // from the mesh's 0.165 radius and its scale.
        capsules.Add(new HitSegment { Start = MakeVector(0, 0.92f, 0), End = MakeVector(0, 1.4f, 0), Radius = 0.19f, HitZone = Zone.Torso });

        Pivot.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = MakeVector(0.42f, 0.42f, 0.3f), Material = shirtMat },
            Position = MakeVector(0, 1.2f, 0.005f)
        });
        // Three boxes at x -0.11, 0 and 0.11.
        for (int i = 0; i < 3; i++)
            Pivot.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = MakeVector(0.09f, 0.13f, 0.05f), Material = shirtMat },
                Position = MakeVector(-0.11f + i * 0.11f, 1.1f, 0.17f)
            });

        LeftArm = AddSegment(MakeVector(-0.25f, 1.42f, 0), MakeVector(-0.3f, 0.96f, 0.06f), 0.055f, bodyMat, Zone.Limb);
        RightArm = AddSegment(MakeVector(0.25f, 1.42f, 0), MakeVector(0.3f, 0.96f, 0.06f), 0.055f, bodyMat, Zone.Limb);

        foreach (Node3D arm in new[] { LeftArm, RightArm })
        {
            arm.AddChild(new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.045f, Height = 0.1f, Material = skinMat },
                Position = MakeVector(arm == LeftArm ? -0.05f : 0.05f, -0.5f, 0.06f)
            });
        }

        AddLimbMesh(Pivot, MakeVector(0, 1.45f, 0), MakeVector(0, 1.56f, 0), 0.05f, skinMat);
        // The neck capsule also counts as Torso.
        capsules.Add(new HitSegment { Start = MakeVector(0, 1.45f, 0), End = MakeVector(0, 1.56f, 0), Radius = 0.055f, HitZone = Zone.Torso });

        Pivot.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.105f, Height = 0.24f, Material = skinMat },
            Position = MakeVector(0, 1.665f, 0)
        });
        // The head capsule from y 1.63 to 1.7 with radius 0.11 covers the head sphere centred at y
        // 1.665.
        capsules.Add(new HitSegment { Start = MakeVector(0, 1.63f, 0), End = MakeVector(0, 1.7f, 0), Radius = 0.11f, HitZone = Zone.Head });

        MeshInstance3D hairMesh;
        Pivot.AddChild(hairMesh = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.112f, Height = 0.12f, IsHemisphere = true, Material = featMat },
            Position = MakeVector(0, 1.7f, 0)
        });
        Pivot.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = MakeVector(0.17f, 0.012f, 0.09f), Material = featMat },
            Position = MakeVector(0, 1.705f, 0.12f),
            Rotation = MakeVector(-0.12f, 0, 0)
        });
    }

    /// <summary>
    /// Returns the ray parameter of the first surface crossing, or -1 on a miss. It assumes rayDir
    /// has unit length, because the sphere tests use a quadratic coefficient of 1 and a half linear
    /// term.
    /// </summary>
    static float IntersectCapsule(Vector3 rayOrigin, Vector3 rayDir, Vector3 segA, Vector3 segB, float radius)
    {
        var d = segB - segA;
        float dLen = d.Dot(d);

        // A segment of near-zero length is treated as a sphere; !(disc > 0) also rejects NaN.
        if (dLen < 1e-8f)
        {
            var ao = rayOrigin - segA;
            float b = rayDir.Dot(ao);
            float c = ao.Dot(ao) - radius * radius;
            float disc = b * b - c;
            if (!(disc > 0)) return -1;
            return -b - MathF.Sqrt(disc);
        }

        var oa = rayOrigin - segA;
        float dDotRd = d.Dot(rayDir);
        float dDotOa = d.Dot(oa);
        float rdDotOa = rayDir.Dot(oa);
        float oaDotOa = oa.Dot(oa);

        // These are the infinite-cylinder quadratic coefficients multiplied through by dLen to
        // avoid a division. qb is half the linear term, so the near root is (-qb - sqrt) / qa.
        float qa = dLen - dDotRd * dDotRd;
        float qb = dLen * rdDotOa - dDotOa * dDotRd;
        float qc = dLen * oaDotOa - dDotOa * dDotOa - radius * radius * dLen;

        float disc2 = qb * qb - qa * qc;
        if (disc2 >= 0)
        {
            float t;
            float segParam;
            if (MathF.Abs(qa) > 1e-9f)
            {
                t = (-qb - MathF.Sqrt(disc2)) / qa;
                // segParam equals d·(hit - A), that is, dLen times the fraction along the segment:
                // half way gives dLen/2. Only a value strictly between the ends counts as a body
                // hit.
                segParam = dDotOa + t * dDotRd;
                if (segParam > 0 && segParam < dLen) return t;
            }
            else
            {
                // The ray runs along the axis. When it heads along d, it reaches A's cap first
                // (-1); otherwise it reaches B's cap first.
                segParam = dDotRd > 0 ? -1 : dLen + 1;
            }

            // If the cylinder hit lies before A, the sphere at A is tested; otherwise the sphere
            // at B.
            Vector3 capOrigin = segParam <= 0 ? oa : rayOrigin - segB;
            float bB = rayDir.Dot(capOrigin);
            float cB = capOrigin.Dot(capOrigin) - radius * radius;
            float discB = bB * bB - cB;
            if (discB > 0) return -bB - MathF.Sqrt(discB);
        }

        return -1;
    }

    /// <summary>
    /// Returns the nearest capsule hit within maxDist as a world-space point and normal with its
    /// zone, or null.
    /// </summary>
    public (float t, Vector3 point, Vector3 normal, Zone zone)? RaycastHit(Vector3 origin, Vector3 dir, float maxDist)
    {
        if (IsIgnored) return null;

        // This is a quick test against a sphere of radius sqrt(1.6) centred 0.9 above the root. It
        // applies only while alive, so a toppled body lying outside that sphere can still be hit.
        var rel = origin - (GlobalPosition + Vector3.Up * 0.9f);
        float proj = dir.Dot(rel);
        if (proj * proj - (rel.Dot(rel) - 1.6f) < 0 && IsAlive) return null;

        (float t, Vector3 p, Vector3 n, Zone z)? best = null;
        foreach (var c in capsules)
        {
            Transform3D xfm = c.Body != null ? c.Body.GlobalTransform : Pivot.GlobalTransform;
            Transform3D inv = xfm.AffineInverse();
            Vector3 lo = inv * origin;
            // The ray is moved into the capsule's space and renormalised, because IntersectCapsule
            // needs a unit direction.
            Vector3 ld = (inv.Basis * dir).Normalized();
            float t = IntersectCapsule(lo, ld, c.Start, c.End, c.Radius);
            if (t <= 0 || t > maxDist) continue;
            if (best != null && t >= best.Value.t) continue;
            Vector3 hit = lo + ld * t;
            var ab = c.End - c.Start;
            // The hit's projection is clamped onto the segment, so the normal points away from the
            // nearest axis point, or out radially on the caps.
            float par = ab.LengthSquared() > 1e-8f ? Mathf.Clamp((hit - c.Start).Dot(ab) / ab.LengthSquared(), 0f, 1f) : 0;
            Vector3 nrm = (hit - c.Start - ab * par).Normalized();
            best = (t, xfm * hit, (xfm.Basis * nrm).Normalized(), c.HitZone);
        }
        return best;
    }

    /// <summary>
    /// Returns true only on the killing hit; once dead, the target ignores damage. A hit of 25 adds
    /// 6 + 2 = 8 to SpringVelocity.
    /// </summary>
    public bool TakeDamage(float dmg, Zone zone, Vector3 dir)
    {
        if (!IsAlive) return false;
        Health -= dmg;
        SpringVelocity += 6f + dmg * 0.08f;
        if (Health > 0) return false;

        IsAlive = false;
        var fd = new Vector3(dir.X, 0, dir.Z);
        // A near-vertical shot has no horizontal part, so the target's forward (-Z) is used
        // instead.
        if (fd.LengthSquared() < 1e-4f) fd = -GlobalBasis.Z;
        fd = fd.Normalized();
        // Rotating about Up × fd tips the top of the figure toward fd, so it falls along the shot.
        FallDirection = Vector3.Up.Cross(fd).Normalized();
        // Starting fall speed is 2.0 for a head hit and 1.5 otherwise.
        FallSpeed = 1.2f + (zone == Zone.Head ? 0.8f : 0.3f);
        // The yaw is kept because Animate rebuilds the whole basis.
        DeathYaw = Rotation.Y;
        return true;
    }

    public void Animate(float dt, float time)
    {
        if (IsAlive)
        {
            // With frequency SwaySpeed / SwayRange, the peak walking speed equals SwaySpeed, and d
            // is the current velocity. For example, range 2 and speed 1 give one back-and-forth
            // every 4π ≈ 12.6 s.
            float sway = Mathf.Sin(time * SwaySpeed / SwayRange + SwayPhase) * SwayRange;
            float d = Mathf.Cos(time * SwaySpeed / SwayRange + SwayPhase) * SwaySpeed;
            Vector3 side = GlobalBasis.X;
            Position = SpawnPoint + side * sway;
            // Stride is scaled by |d| / 1.2, clamped to 0..1, so the legs stop near the turning
            // points.
            float stride = Mathf.Sin(time * SwaySpeed * 5.2f + SwayPhase) * Mathf.Clamp(Mathf.Abs(d) / 1.2f, 0f, 1f);
            LeftLeg.Rotation = MakeVector(stride * 0.45f, 0, 0);
            RightLeg.Rotation = MakeVector(-stride * 0.45f, 0, 0);
            LeftArm.Rotation = MakeVector(-stride * 0.3f, 0, 0);
            RightArm.Rotation = MakeVector(stride * 0.3f, 0, 0);

            // Semi-implicit Euler: velocity is updated first, then offset. A stiffness of 120 and
            // damping of 12 give a damping ratio of about 0.55, which produces a few decaying
            // wobbles.
            SpringVelocity += (-120 * SpringOffset - 12 * SpringVelocity) * dt;
            SpringOffset += SpringVelocity * dt;
            Pivot.Rotation = MakeVector(-SpringOffset * 0.12f, 0, 0);
        }
        else
        {
            // ElapsedTime only counts time since death.
            ElapsedTime += dt;
            if (!HasFallen)
            {
                // Acceleration grows with sin(FallAngle), so the topple speeds up as the body
                // leans further.
                FallSpeed += (3.2f + MathF.Sin(FallAngle) * 9f) * dt;
                FallAngle += FallSpeed * dt;
                if (FallAngle >= 1.5f)
                {
                    FallAngle = 1.5f;
                    HasFallen = true;
                    // HasFallen stops further updates, so Felled fires once.
                    Felled?.Invoke(this);
                }
                // Yaw is applied first, then the tilt about FallDirection; only the rotation is
                // replaced and the position is kept.
                Basis b = new Basis(FallDirection, FallAngle) * new Basis(Vector3.Up, DeathYaw);
                GlobalTransform = new Transform3D(b, new Vector3(GlobalPosition.X, GlobalPosition.Y, GlobalPosition.Z));

                // A weight of dt*4 eases the limbs toward fixed poses; this stops once the fall
                // ends.
                LeftLeg.Rotation = LeftLeg.Rotation.Lerp(MakeVector(0.15f, 0, 0.1f), dt * 4);
                RightLeg.Rotation = RightLeg.Rotation.Lerp(MakeVector(-0.1f, 0, -0.1f), dt * 4);
                LeftArm.Rotation = LeftArm.Rotation.Lerp(MakeVector(-1.2f, 0, -0.4f), dt * 4);
                RightArm.Rotation = RightArm.Rotation.Lerp(MakeVector(-1f, 0, 0.5f), dt * 4);
            }
        }
    }

    /// <summary>
    /// Chest height in Pivot space, so the point follows the recoil and the fall.
    /// </summary>
    public Vector3 Chest => Pivot.GlobalTransform * MakeVector(0, 1.2f, 0);

    struct HitSegment
    {
        public Vector3 Start, End;
        public float Radius;
        public Zone HitZone;
        public Node3D Body;
    }
}
