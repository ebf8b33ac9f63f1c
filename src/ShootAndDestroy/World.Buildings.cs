/*
 * Builds the level's buildings and props out of boxes, meshes, labels and scene nodes. BuildBlock
 * raises one building storey by storey: walls split around door and window openings, floor slabs
 * with a hole over each staircase, stairs, partitions, lamps, cover and a roof with a parapet. It
 * registers colliders, waypoints, markers and item spawns on Owner as it goes, and calls
 * FlushBatches once at the end. The smaller Add methods place single props the same way, often
 * through AddBox and AddScaledMesh. Primitive meshes are shared through a static cache keyed by
 * their parameters, so equal requests reuse one Mesh.
 */
using System;
using System.Collections.Generic;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

public sealed partial class World : Node3D
{
    public sealed partial class WorldBuilder
    {
        /// <summary>
        /// Lazily built material set. The first read creates every material and stores the set in
        /// cachedOffice, and later reads return that same instance, so the textured materials are
        /// made only once per builder.
        /// </summary>
        public MaterialSet Office
        {
            get
            {
                // A cached set means no new materials are created, which keeps every prop that
                // reads Office sharing the same material objects.
                if (cachedOffice is not null) return cachedOffice;
                var intactGlass = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                    global::App.Avatars.MaterialFactory.CreateRgbColor(0.6f, 0.75f, 0.8f, 0.22f),
                    0.05f, 0.1f, null);
                // Alpha transparency lets the 0.22 alpha in the glass colour show through, and
                // disabling culling draws the pane from both sides.
                intactGlass.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                intactGlass.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                return cachedOffice = new() {
                    WoodLight = global::App.Avatars.MaterialFactory.CreateTexturedMaterial(layout.Moss,
                        global::App.Avatars.MaterialFactory.CreateRgbColor(0.52f, 0.56f, 0.64f, 1), 0.8f, 0, 2, 1, true),
                    Wood = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                        global::App.Avatars.MaterialFactory.CreateRgbColor(0.86f, 0.84f, 0.8f, 1), 0.45f, 0, null),
                    Sandbag = global::App.Avatars.MaterialFactory.CreateTexturedMaterial(layout.Moss,
                        global::App.Avatars.MaterialFactory.CreateRgbColor(0.55f, 0.62f, 0.72f, 1), 0.8f, 0, 1.5f, 1, true),
                    SandbagCover = global::App.Avatars.MaterialFactory.CreateTexturedMaterial(layout.Moss,
                        global::App.Avatars.MaterialFactory.CreateGrayColor(0.2f), 0.8f, 0, 2, 1, true),
                    Metal = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                        global::App.Avatars.MaterialFactory.CreateGrayColor(0.06f), 0.35f, 0, null),
                    GlassTint = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                        global::App.Avatars.MaterialFactory.CreateRgbColor(0.02f, 0.03f, 0.05f, 1), 0.08f, 0.4f, null),
                    GlassPane = intactGlass,
                    MetalDark = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                        global::App.Avatars.MaterialFactory.CreateGrayColor(0.92f), 0.3f, 0, null),
                    Lamp = global::App.Avatars.MaterialFactory.CreateTexturedMaterial(layout.Foliage,
                        global::App.Avatars.MaterialFactory.CreateRgbColor(1.4f, 1.6f, 1.2f, 1),
                        0.8f, 0, 2, 1, true),
                    Concrete = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                        global::App.Avatars.MaterialFactory.CreateRgbColor(0.35f, 0.3f, 0.27f, 1),
                        0.7f, 0, null),
                    Bulb = global::App.Avatars.MaterialFactory.CreateColorMaterial(
                        global::App.Avatars.MaterialFactory.CreateRgbColor(0.5f, 0.7f, 0.95f, 1), 0.1f, 0, null)
                };
            }
        }

        /// <summary>
        /// The pole mesh is 8 tall and centred 4 above the base, so it stands on basePosition. The
        /// crossbar sits at 7.5 and one 0.3 by 8 by 0.3 collider covers the pole. Returns a point
        /// 7.45 above the base, just under the crossbar's centre.
        /// </summary>
        public Vector3 AddFlagpole(Vector3 basePosition)
        {
            AddMesh(MakeBoxMesh(0.13f, 8, 24), new(Basis.Identity,
                basePosition + MakeVector(0, 4, 0)), darkMaterial);
            AddBox(MakeVector(1.6f, 0.12f, 0.12f), basePosition + MakeVector(0, 7.5f, 0),
                darkMaterial, Surface.Wood, 1, false, 0);
            Owner.AddCollider(basePosition + MakeVector(0, 4, 0), MakeVector(0.3f, 8, 0.3f),
                Surface.Wood);
            return basePosition + MakeVector(0, 7.45f, 0);
        }

        public void AddWire(Vector3 from, Vector3 to)
        {
            // The wire sags by dropping the midpoint 0.7 below the straight line, then drawing two
            // straight pieces through it.
            Vector3 sag = (from + to) / 2 - MakeVector(0, 0.7f, 0);
            foreach ((Vector3 start, Vector3 end) in new (Vector3, Vector3)[]
            {
                (from, sag), (sag, to)
            })
            {
                // Each piece is a unit-height thin mesh rotated from Up onto the piece's
                // direction, stretched in Y by the piece's length and centred between its ends.
                // For a 4-unit piece, the Y scale is 4.
                Vector3 span = end - start;
                AddMesh(MakeBoxMesh(0.012f, 1, 5),
                    new(
                        new Basis(MathHelper.RotationBetween(Vector3.Up, span.Normalized())) *
                        Basis.FromScale(MakeVector(1, span.Length(), 1)),
                        (start + end) / 2), lampMaterial);
            }
        }

        /// <summary>
        /// Builds one building whose footprint runs from x to x + width and from z to z + depth,
        /// with floors storeys of 3.2 each. doorSides holds the wall indices (0 near Z, 1 far Z, 2
        /// low X, 3 high X) that get a ground-floor doorway. A null wallMaterial or floorMaterial
        /// is replaced by a random pick. compact swaps scattered cover for BuildRoom and suppresses
        /// the partition wall.
        /// </summary>
        public void BuildBlock(float x, float z, float width, float depth, int floors, HashSet<int> doorSides,
            Material? wallMaterial = null, Material? floorMaterial = null, bool compact = false)
        {
            // frame carries the block's X edges (FirstEdge, SecondEdge) and its X and Z centres
            // (StartOffset, EndOffset). It is passed by ref into BuildWallSegment and ComputeSpan.
            BlockFrame frame = default;
            frame.FirstEdge = x;
            frame.Builder = this;
            frame.SecondEdge = frame.FirstEdge + width;
            float farZ = z + depth;
            frame.StartOffset = (frame.FirstEdge + frame.SecondEdge) / 2;
            frame.EndOffset = (z + farZ) / 2;
            // 35% of blocks without an explicit wall material use defaultMaterial, and the rest
            // draw from palette.
            bool plain = Random.NextFloat() < 0.35f;
            Material wallMat = wallMaterial ?? (plain
                ? defaultMaterial
                : Random.PickRandom<StandardMaterial3D>(palette));
            Material slabMat = floorMaterial ?? Random.PickRandom<Material>([sandMaterial, concreteMaterial, dirtMaterial]);
            // The surface type follows the slab material: sandMaterial floors report Metal, all
            // others Concrete.
            var slabSurface = slabMat == sandMaterial ? Surface.Metal : Surface.Concrete;

            // Slabs are inset 0.21 from each edge so they sit inside the wall faces. The ground
            // slab is 0.15 thick and centred at 0.075, so its top is at 0.15, the same height
            // every storey's walking surface uses.
            float frameInset = 0.21f;
            AddBox(MakeVector(width - 2 * frameInset, 0.15f, depth - 2 * frameInset),
                MakeVector(frame.StartOffset, 0.075f, frame.EndOffset), slabMat, slabSurface, 2, true, 0);

            // The staircase occupies a 4.5-long strip in Z ending 1.56 short of the far wall.
            // Steps start at stairTop and climb toward stairBottom.
            float stairTop = farZ - 0.26f - 1.3f;
            float stairBottom = stairTop - 4.5f;
            for (var level = 0; level < floors; ++level)
            {
                FloorState floor = default;
                // Each storey is 3.2 high, so level 2 starts at 6.4.
                floor.Value = level * 3.2f;
                for (var side = 0; side < 4; ++side)
                {
                    DoorwayFlag wall = default;
                    // Sides 0 and 1 (IsOpen true) run along X across the full width. Sides 2 and 3
                    // run along Z.
                    wall.IsOpen = side < 2;
                    // The Z walls are shortened by 0.52, twice the 0.26 wall thickness, so they
                    // fit between the front and back walls instead of overlapping their corners.
                    float length = wall.IsOpen ? width : depth - 0.52f;
                    // The wall is divided into bays roughly 3 wide, with at least one. For a
                    // length of 10: (10 - 1) / 3 = 3 bays of 3.33 each, and a door goes in bay 3 /
                    // 2 = 1, the middle one.
                    int bays = Math.Max(1, (int)((length - 1) / 3f));
                    float bayWidth = length / bays;
                    // Doors appear only on the ground floor, only on listed sides, and only in the
                    // middle bay. -1 matches no bay.
                    int doorBay = level == 0 && doorSides.Contains(side) ? bays / 2 : -1;
                    List<BoundsRect> openings = [];
                    for (var bay = 0; bay < bays; ++bay)
                    {
                        // Bay centres are measured from the wall's midpoint. With 3 bays of 3.33
                        // on a 10 wall: -3.33, 0 and 3.33.
                        float center = -length / 2 + bayWidth * (bay + 0.5f);
                        // Later code reads Y as the opening width, Width as the sill height and
                        // Height as the opening top. A door's Width of 0 is what marks it as a
                        // door below, while windows sit 0.95 up. 85% of non-door bays get a
                        // window, and the rest stay solid.
                        if (bay == doorBay)
                            openings.Add(new(center, 1.15f, 0, 2.35f));
                        else if (Random.NextFloat() < 0.85f)
                            openings.Add(new(center, 1.2f, 0.95f, 2.3f));
                    }

                    // Outward normals in side order: near Z, far Z, low X, high X.
                    Vector3 normal = ((Vector3[])[
                        MakeVector(0, 0, -1), MakeVector(0, 0, 1), MakeVector(-1, 0, 0), MakeVector(1, 0, 0)
                    ])[side];
                    // Outer skin plane, 0.035 inside the footprint edge. With its 0.07 thickness
                    // it sits flush with the edge.
                    float outerFace = ((float[])[
                        z + 0.035f,
                        farZ - 0.035f,
                        frame.FirstEdge + 0.035f,
                        frame.SecondEdge - 0.035f
                    ])[side];
                    // Inner skin plane, offset so the 0.19-thick accent layer lies just inside the
                    // outer skin.
                    float innerFace = ((float[])[
                        z + 0.07f + 0.095f,
                        farZ - 0.07f - 0.095f,
                        frame.FirstEdge + 0.07f + 0.095f,
                        frame.SecondEdge - 0.07f - 0.095f
                    ])[side];
                    // Centre of the 0.26-thick wall, used for colliders and for placing door
                    // panels and window markers.
                    float wallCenter = ((float[])[
                        z + 0.13f,
                        farZ - 0.13f,
                        frame.FirstEdge + 0.13f,
                        frame.SecondEdge - 0.13f
                    ])[side];
                    // SplitWallSegments returns the solid rectangles left around the openings in
                    // wall-local coordinates (left and right along the wall, bottom and top above
                    // the storey floor). Each rectangle gets two visual layers and one collider.
                    foreach ((float left, float right, float bottom, float top) in SplitWallSegments(length, 3.2f,
                        openings))
                    {
                        BuildWallSegment(left, right, bottom, top, outerFace, 0.07f, wallMat, ref frame, ref floor, ref wall);
                        BuildWallSegment(left, right, bottom, top, innerFace, 0.19f, accentMaterial, ref frame, ref floor, ref
                            wall);
                        float segmentWidth = right - left;
                        float segmentHeight = top - bottom;
                        float segmentCenter = (left + right) / 2;
                        // Walls along X get colliders extending in X, and Z walls get colliders
                        // extending in Z. Both are 0.26 thick, the full wall depth.
                        if (wall.IsOpen)
                            Owner.AddCollider(MakeVector(frame.StartOffset + segmentCenter, floor.Value + (bottom + top) / 2, wallCenter),
                                MakeVector(segmentWidth, segmentHeight, 0.26f), Surface.Concrete);
                        else
                            Owner.AddCollider(MakeVector(wallCenter, floor.Value + (bottom + top) / 2, frame.EndOffset + segmentCenter),
                                MakeVector(0.26f, segmentHeight, segmentWidth), Surface.Concrete);
                    }

                    foreach (BoundsRect door in openings)
                    {
                        // Only door openings (Width at most 0.1) qualify, and 55% of those get a
                        // breakable panel that fills the gap slightly undersized (0.04 narrower,
                        // 0.02 shorter).
                        if (door.Width > 0.1f || !(Random.NextFloat() < 0.55f)) continue;
                        Vector3 doorPosition =
                            wall.IsOpen
                                ? MakeVector(frame.StartOffset + door.X, floor.Value + door.Height / 2,
                                    wallCenter)
                                : MakeVector(wallCenter, floor.Value + door.Height / 2,
                                    frame.EndOffset + door.X);
                        AddPillar(doorPosition, wall.IsOpen, door.Y - 0.04f,
                            door.Height - 0.02f);
                    }

                    foreach (BoundsRect window in openings)
                    {
                        // Windows only: each gets a sill 0.2 wider than the opening, set just
                        // below the sill height and pushed 0.06 outward along the normal.
                        if (window.Width <= 0.1f) continue;
                        float face = outerFace;
                        if (wall.IsOpen)
                            AddBox(MakeVector(window.Y + 0.2f, 0.06f, 0.14f), MakeVector(
                                frame.StartOffset + window.X, floor.Value + window.Width - 0.018f,
                                face + normal.Z * 0.06f), dirtMaterial, Surface.Concrete, 1.5f, false, 0);
                        else
                            AddBox(MakeVector(0.14f, 0.06f, window.Y + 0.2f), MakeVector(
                                face + normal.X * 0.06f, floor.Value + window.Width - 0.018f,
                                frame.EndOffset + window.X), dirtMaterial, Surface.Concrete, 1.5f, false, 0);
                        // 30% of ground-floor windows are boarded with three tilted planks, 0.42
                        // apart, starting 0.25 above the sill.
                        if (level == 0 && Random.NextFloat() < 0.3f)
                        {
                            for (var plank = 0;
                                 plank < 3;
                                 ++plank)
                            {
                                float plankY = floor.Value + window.Width + 0.25f +
                                               plank * 0.42f;
                                float tilt = Random.NextRange(-0.12f,
                                    0.12f);
                                if (wall.IsOpen)
                                    AddScaledMesh(MakeVector(window.Y + 0.35f, 0.14f, 0.03f),
                                        new(new Basis(Vector3.Back, tilt),
                                            MakeVector(frame.StartOffset + window.X, plankY,
                                                outerFace + normal.Z * 0.05f)),
                                        Owner.WoodMaterial, 1);
                                else
                                    AddScaledMesh(MakeVector(0.03f, 0.14f, window.Y + 0.35f),
                                        new(new Basis(Vector3.Right, tilt), MakeVector(
                                            outerFace + normal.X * 0.05f, plankY,
                                            frame.EndOffset + window.X)), Owner.WoodMaterial, 1);
                            }
                        }
                        else if (Random.NextFloat() < 0.35f)
                        {
                            // A window that is not boarded has a 35% chance of a marker standing 1
                            // unit inside the wall. Its yaw is atan2 of the outward normal, so
                            // side 1 (normal +Z) gives 0 and side 3 (+X) gives pi/2.
                            Vector3 inward = -normal * 1;
                            Vector3 spot =
                                wall.IsOpen
                                    ? MakeVector(frame.StartOffset + window.X,
                                        floor.Value + 0.15f,
                                        wallCenter) + inward
                                    : MakeVector(wallCenter,
                                        floor.Value + 0.15f,
                                        frame.EndOffset + window.X) + inward;
                            Owner.Markers.Add((
                                spot,
                                MathF.Atan2(normal.X,
                                    normal.Z)));
                        }
                    }

                    // 40% of ground-floor walls get a coloured label from colorTags, placed within
                    // the middle 60% of the wall, 1 to 1.9 high.
                    if (level == 0 && Random.NextFloat() < 0.4f)
                    {
                        (string text, Color color) =
                            Random.PickRandom(colorTags);
                        Vector3 labelPosition;
                        float labelWidth, labelTilt;
                        if (wall.IsOpen)
                        {
                            float along = frame.StartOffset + Random.NextRange(-length * 0.3f,
                                length * 0.3f);
                            float height = Random.NextRange(1, 1.9f);
                            // outerFace minus 0.035 toward the inside lands on the footprint edge
                            // itself, the outside surface of the wall.
                            labelPosition = MakeVector(along, height,
                                outerFace - 0.035f * (side == 0 ? 1 : -1));
                        }
                        else
                        {
                            float height = Random.NextRange(1, 1.9f);
                            float along = frame.EndOffset + Random.NextRange(-length * 0.3f,
                                length * 0.3f);
                            labelPosition = MakeVector(
                                outerFace - 0.035f * (side == 2 ? 1 : -1),
                                height, along);
                        }

                        labelWidth = Random.NextRange(1.4f,
                            2.6f);
                        labelTilt = Random.NextRange(-0.08f,
                            0.08f);
                        // The label is nudged 0.012 along the normal off the wall surface, faces
                        // along the normal and gets a small random tilt about Back.
                        AddLabel(text, color,
                            labelPosition + normal * 0.012f,
                            new Quaternion(Vector3.Up,
                                MathF.Atan2(normal.X,
                                    normal.Z)) *
                            new Quaternion(Vector3.Back,
                                labelTilt),
                            labelWidth);
                    }
                }

                // Upper storeys get four trim bands around the outside at floor level and a slab
                // made of up to four boxes that leaves a hole over the flight of stairs rising
                // from the storey below.
                if (level >= 1)
                {
                    AddBox(MakeVector(width + 0.1f, 0.18f, 0.1f), MakeVector(frame.StartOffset, floor.Value + 0.05f,
                        z - 0.02f), dirtMaterial, Surface.Concrete, 1.5f, false, 0);
                    AddBox(MakeVector(width + 0.1f, 0.18f, 0.1f), MakeVector(frame.StartOffset, floor.Value + 0.05f,
                        farZ + 0.02f), dirtMaterial, Surface.Concrete, 1.5f, false, 0);
                    AddBox(MakeVector(0.1f, 0.17f, depth - 0.06f), MakeVector(frame.FirstEdge - 0.02f,
                        floor.Value + 0.045f,
                        frame.EndOffset), dirtMaterial, Surface.Concrete, 1.5f, false, 0);
                    AddBox(MakeVector(0.1f, 0.17f, depth - 0.06f), MakeVector(frame.SecondEdge + 0.02f,
                        floor.Value + 0.045f,
                        frame.EndOffset), dirtMaterial, Surface.Concrete, 1.5f, false, 0);
                    (float spanStart, float spanEnd) = ComputeSpan(level - 1, ref frame);
                    // The slab's extent, inset like the ground slab.
                    float minX = frame.FirstEdge + frameInset;
                    float maxX = frame.SecondEdge - frameInset;
                    float minZ = z + frameInset;
                    float maxZ = farZ - frameInset;
                    float slabY = floor.Value + 0.025f;
                    // Side strips narrower than 0.08 are skipped rather than drawn as slivers.
                    if (spanStart > minX + 0.08f)
                        AddBox(MakeVector(spanStart - minX, 0.25f, maxZ - minZ), MakeVector(
                            (minX + spanStart) / 2, slabY, (minZ + maxZ) / 2), slabMat, slabSurface, 2, true, 0);
                    if (maxX > spanEnd + 0.08f)
                        AddBox(MakeVector(maxX - spanEnd, 0.25f, maxZ - minZ), MakeVector(
                            (spanEnd + maxX) / 2, slabY, (minZ + maxZ) / 2), slabMat, slabSurface, 2, true, 0);
                    // These two strips span the stair's X range in front of and behind the stair
                    // strip. Together with the side strips they leave the opening from stairBottom
                    // to stairTop open.
                    AddBox(MakeVector(spanEnd - spanStart, 0.25f, stairBottom - minZ), MakeVector(
                        (spanStart + spanEnd) / 2, slabY, (minZ + stairBottom) / 2), slabMat, slabSurface, 2, true, 0);
                    AddBox(MakeVector(spanEnd - spanStart, 0.25f, maxZ - stairTop), MakeVector((spanStart + spanEnd) / 2,
                        slabY, (stairTop + maxZ) / 2), slabMat, slabSurface, 2, true, 0);
                }

                // Every storey except the top gets stairs up to the next one. ComputeSpan(level)
                // here matches the ComputeSpan(level - 1) hole cut in the storey above.
                if (level < floors - 1)
                {
                    (float stairStart, float stairEnd) = ComputeSpan(level, ref frame);
                    // A single waypoint is added 0.75 past the foot of the ground-floor stairs.
                    if (level == 0)
                        Owner.Waypoints.Add(MakeVector((stairStart + stairEnd) / 2,
                            floor.Value + 0.16f,
                            stairTop + 0.75f));
                    // 18 steps of 32/180 rise exactly 3.2, one storey.
                    const float stepRise = 32 / 180f;
                    // The run per step is 4.5 / 18 = 0.25.
                    float stepRun = (stairTop - stairBottom) / 18;
                    for (var step = 0; step < 18; ++step)
                    {
                        // The steps climb from the foot. Step 0 spans stairTop - 0.25 to stairTop
                        // with its top at floor + 0.328. Step 17's top reaches floor + 3.35, level
                        // with the next slab's top at its floor + 0.15.
                        float stepTop = floor.Value + 0.15f + (step + 1) * stepRise;
                        float stepNear = stairTop - (step + 1) * stepRun;
                        float stepFar = stairTop - step * stepRun;
                        // Each step is solid from 0.1 above the storey floor up to its own top, so
                        // there is no gap below it, and it is 0.05 narrower than the span.
                        AddBox(MakeVector(stairEnd - stairStart - 0.05f,
                                stepTop - floor.Value - 0.1f,
                                stepFar - stepNear),
                            MakeVector((stairStart + stairEnd) / 2, (floor.Value + 0.1f + stepTop) / 2,
                                (stepNear + stepFar) / 2), dirtMaterial, Surface.Concrete, 1, true, 0);
                    }
                }

                // Only large, non-compact blocks get an interior partition across the width, at
                // 45% of the depth, kept 1.76 from each side wall.
                if (depth > 8 && width > 7.5f && !compact)
                {
                    float partitionStart = frame.FirstEdge + 0.26f + 1.5f;
                    float partitionEnd = frame.SecondEdge - 0.26f - 1.5f;
                    float partitionLength = partitionEnd - partitionStart;
                    if (partitionLength > 2.5f)
                    {
                        // The doorway is kept at least 0.9 from each end of the partition, leaving
                        // room for the 1-wide opening.
                        float doorOffset = Random.NextRange(-partitionLength / 2 + 0.9f,
                            partitionLength / 2 - 0.9f);
                        float spanLength = partitionLength;
                        const float storyHeight = 3.2f;
                        List<BoundsRect> doors =
                        [
                            new(doorOffset, 1, 0, 2.2f)
                        ];
                        // The same split as the outer walls, with one 2.2-high door opening. The
                        // partition is a single 0.14 layer with no collider added here.
                        foreach ((float left, float right, float bottom, float top) in SplitWallSegments(spanLength,
                            storyHeight,
                            doors))
                            AddBox(MakeVector(right - left, top - bottom, 0.14f),
                                MakeVector((partitionStart + partitionEnd) / 2 + (left + right) / 2,
                                    floor.Value + (bottom + top) / 2,
                                    z + depth * 0.45f), accentMaterial, Surface.Concrete, 2, true, 0);

                        // Half the partition doorways get a breakable panel sized 0.96 by 2.04,
                        // standing on the 0.15 slab top.
                        if (Random.NextFloat() < 0.5f)
                            AddPillar(MakeVector((partitionStart + partitionEnd) / 2 + doorOffset, floor.Value + 0.15f + 1.03f,
                                z + depth * 0.45f), true,
                                0.96f, 2.04f);
                    }
                }

                // 55% of storeys get lamps. Each of the two positions, at 25% and 72% of the
                // depth, then has a 75% chance, hanging 3 above the floor.
                if (Random.NextFloat() < 0.55f)
                    foreach (float fraction in (float[])[0.25f, 0.72f])
                    {
                        if (Random.NextFloat() >= 0.75f) continue;
                        Vector3 lampPosition = MakeVector(
                            frame.StartOffset + Random.NextRange(-width * 0.15f, width * 0.15f),
                            floor.Value + 3, z + depth * fraction);
                        // tint selects the flicker material. The same index is stored with the
                        // spawn point below so both refer to the same lamp variant.
                        int tint = Random.NextInt(0, 3);
                        PrimitiveMeshes.AppendBox(GetShadowBatch(Owner.FlickerMats[tint]), 1.1f, 0.05f,
                            0.2f, 1,
                            new(Basis.Identity, lampPosition), false);
                        Owner.ItemSpawns.Add((lampPosition - MakeVector(0, 0.15f, 0),
                            tint));
                    }

                // The walking surface of this storey, 0.15 above its base.
                float floorY = floor.Value + 0.15f;
                // Compact blocks furnish the area in front of the stairs as a room. Others get
                // scattered cover over the whole interior, with the partition line passed in so
                // cover keeps clear of it.
                if (compact)
                    BuildRoom(frame.FirstEdge + 0.26f + 1.7f, frame.SecondEdge - 0.26f - 1.7f,
                        z + 0.26f + 0.6f,
                        stairBottom - 0.4f, floorY);
                else
                    ScatterCover(frame.FirstEdge + 0.26f + 1.6f, frame.SecondEdge - 0.26f - 1.6f,
                        z + 0.26f + 0.5f,
                        farZ - 0.26f - 0.5f, floorY,
                        z + depth * 0.45f);
                // 60% of storeys get one marker with a random yaw, 0.96 inside either the front or
                // the back wall.
                if (Random.NextFloat() < 0.6f)
                {
                    float markerX = Random.NextRange(frame.FirstEdge + 0.26f + 1.8f,
                        frame.SecondEdge - 0.26f - 1.8f);
                    float markerZ = Random.NextFloat() < 0.5f
                        ? z + 0.26f + 0.7f
                        : farZ - 0.26f - 0.7f;
                    Owner.Markers.Add((MakeVector(markerX, floorY, markerZ),
                        Random.NextRange(0, 6.28f)));
                }
            }

            // The roof sits on top of the last storey: a 0.22 slab, then a 0.888-high parapet.
            float roofY = floors * 3.2f;
            AddBox(MakeVector(width - 0.03f, 0.22f, depth - 0.03f), MakeVector(frame.StartOffset,
                roofY + 0.11f,
                frame.EndOffset), dirtMaterial, Surface.Concrete, 2, true, 0);
            // Front and back parapets span the full width.
            AddBox(MakeVector(width, 0.888f, 0.2f), MakeVector(frame.StartOffset, roofY + 0.456f,
                z + 0.1f),
                wallMat, Surface.Concrete, 2, true, 0);
            AddBox(MakeVector(width, 0.888f, 0.2f), MakeVector(frame.StartOffset, roofY + 0.456f,
                farZ - 0.1f), wallMat, Surface.Concrete, 2, true, 0);
            // Side parapets are 0.4 shorter so they fit between the 0.2-thick front and back
            // parapets.
            AddBox(MakeVector(0.2f, 0.888f, depth - 0.4f), MakeVector(
                    frame.FirstEdge + 0.1f,
                    roofY + 0.456f,
                    frame.EndOffset),
                wallMat, Surface.Concrete, 2, true, 0);
            AddBox(MakeVector(0.2f, 0.888f, depth - 0.4f), MakeVector(
                    frame.SecondEdge - 0.1f,
                    roofY + 0.456f,
                    frame.EndOffset),
                wallMat, Surface.Concrete, 2, true, 0);
            // Called once after every piece of this block has been added.
            FlushBatches();
        }

        /// <summary>
        /// Places a text label under Owner.PropRoot. Only the X scale follows width: width / 512 /
        /// 0.00375, so a 2-wide label gets an X scale of about 1.04.
        /// </summary>
        void AddLabel(string text, Color color, Vector3 position, Quaternion rotation, float width)
        {
            Label3D label = new()
            {
                Text = text, Font = UiFonts.Bold, FontSize = 128, PixelSize = 0.003515625f,
                Modulate = color, OutlineSize = 0, Shaded = true, DoubleSided = false,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps, Position = position,
                Quaternion = rotation, Scale = MakeVector(width / 512 / 0.00375f, 1, 1)
            };
            Owner.PropRoot.AddChild(label);
        }

        /// <summary>
        /// Places a random handful of cover pieces (count from NextInt(2, 5)) inside the given
        /// rectangle at floorY. An area less than 0.5 across in either axis gets nothing.
        /// </summary>
        public void ScatterCover(float minX, float maxX, float minZ, float maxZ, float floorY, float partitionZ)
        {
            if (!(maxX > minX + 0.5f) || !(maxZ > minZ + 0.5f)) return;
            for (int count = Random.NextInt(2, 5), index = 0; index < count; ++index)
            {
                float pickX = Random.NextRange(minX, maxX);
                float pickZ = Random.NextRange(minZ, maxZ);
                Vector3 position = MakeVector(pickX, floorY, pickZ);
                // Picks within 0.7 of the partition line are pushed a further 0.7 away on their
                // own side. With partitionZ = 4.5, a pick at 4.2 moves to 3.5.
                if (MathF.Abs(position.Z - partitionZ) < 0.7f)
                    position.Z += position.Z < partitionZ ? -0.7f : 0.7f;
                // 70% of pieces snap to a multiple of a quarter turn, and the rest get any yaw.
                float yaw = Random.NextFloat() < 0.7f
                    ? Random.NextInt(0, 3) * MathF.PI / 2
                    : Random.NextRange(0, 6.28f);
                int kind = Random.NextInt(0, 6);
                switch (kind)
                {
                    // A 1-unit crate, with a 50% chance of a smaller crate stacked on top, turned
                    // 0.2 further.
                    case 0:
                        AddBox(MakeVector(1, 1, 1), position + MakeVector(0, 0.5f, 0), Owner.RoofMaterial,
                            Surface.Wood, 1, true, yaw);
                        if (!(Random.NextFloat() < 0.5f)) continue;
                        AddBox(MakeVector(0.8f, 0.8f, 0.8f), position + MakeVector(0.05f, 1.4f, 0), Owner.RoofMaterial,
                            Surface.Wood, 1, true, yaw + 0.2f);
                        continue;
                    case 1:
                        // A table: a thin top at 0.74 on four legs. The legs are rotated by the
                        // same yaw so they stay under the corners.
                        AddBox(MakeVector(1.6f, 0.06f, 0.9f), position + MakeVector(0, 0.74f, 0), sandMaterial,
                            Surface.Wood, 1.5f, false, yaw);
                        foreach ((float legX, float legZ) in new (float, float)[]
                        {
                            (-0.7f, -0.38f), (0.7f, -0.38f), (-0.7f, 0.38f), (0.7f, 0.38f)
                        })
                        {
                            Vector3 offset = new Basis(Vector3.Up, yaw) * MakeVector(legX, 0, legZ);
                            AddBox(MakeVector(0.06f, 0.72f, 0.06f), position + offset + MakeVector(0, 0.36f, 0),
                                Owner.SteelMaterial, Surface.Metal, 1.5f, false, 0);
                        }

                        // The collider is square, 1.6 on each side, so it covers the 1.6 by 0.9
                        // top whether yaw is 0 or a quarter turn.
                        Owner.AddCollider(position + MakeVector(0, 0.38f, 0), MakeVector(1.6f, 0.76f, 1.6f),
                            Surface.Wood);
                        continue;
                    case 2:
                        // A tall 2-high slab, 0.45 thick.
                        AddBox(MakeVector(1.8f, 2, 0.45f), position + MakeVector(0, 1, 0), sandMaterial,
                            Surface.Wood, 1.2f, true, yaw);
                        continue;
                    case 3:
                        // A low 0.22-high slab.
                        AddBox(MakeVector(1.9f, 0.22f, 0.95f), position + MakeVector(0, 0.11f, 0), rockMaterial,
                            Surface.Sandbag, 1, true, yaw);
                        continue;
                    case 4:
                        // A 0.5-high block in one of the prop materials.
                        AddBox(MakeVector(0.9f, 0.5f, 1.9f), position + MakeVector(0, 0.25f, 0),
                            PropMaterials[Random.NextInt(0, PropMaterials.Count - 1)], Surface.Metal, 1, true, yaw);
                        continue;
                    case 5:
                        // A long 0.85-high block with a raised 0.5-high strip standing along its
                        // local -Z side.
                        AddBox(MakeVector(2, 0.85f, 0.85f), position + MakeVector(0, 0.42f, 0), rockMaterial,
                            Surface.Sandbag, 1, true, yaw);
                        AddBox(MakeVector(1.96f, 0.5f, 0.22f),
                            position + new Basis(Vector3.Up, yaw) * MakeVector(0, 0, -0.3f) + MakeVector(0, 1, 0),
                            rockMaterial, Surface.Sandbag, 1, false, yaw);
                        continue;
                }

                for (var piece = 0; piece < 6; ++piece)
                {
                    float sizeX = Random.NextRange(0.1f, 0.5f);
                    float sizeY = Random.NextRange(0.05f, 0.25f);
                    float sizeZ = Random.NextRange(0.1f, 0.5f);
                    float offsetX = Random.NextRange(-0.6f, 0.6f);
                    float offsetZ = Random.NextRange(-0.6f, 0.6f);
                    float pitch = Random.NextRange(-0.3f, 0.3f);
                    float spin = Random.NextRange(0, 6);
                    float roll = Random.NextRange(-0.3f, 0.3f);
                    AddScaledMesh(MakeVector(sizeX, sizeY, sizeZ),
                        new(Basis.FromEuler(MakeVector(pitch, spin, roll), EulerOrder.Xyz),
                            position + MakeVector(offsetX, sizeY / 2, offsetZ)),
                        dirtMaterial, 1);
                }
            }
        }

        /// <summary>
        /// Shared static cache: the factory runs only when the key is missing, and every later
        /// request with that key returns the same Mesh.
        /// </summary>
        static Mesh GetOrCreateMesh(string key, Func<Mesh> create)
        {
            if (!meshCache.TryGetValue(key, out Mesh? mesh))
                meshCache[key] = mesh = create();
            return mesh;
        }

        /// <summary>
        /// The key joins a per-kind prefix with each parameter, separated by a fixed string, so
        /// equal arguments share one cached mesh and different ones do not.
        /// </summary>
        public static Mesh MakeBoxMesh(float topRadius, float height, int segments)
        {
            BoxMeshArgs args = new()
            {
                TopRadius = topRadius, Height = height, Segments = segments
            };
            return GetOrCreateMesh(
                $"{AppHost.StringTable.BJ()}{args.TopRadius}{AppHost.StringTable.Dn()}{args.Height}{AppHost.StringTable.Dn()}{args.Segments}",
                args.CreateCylinderMesh);
        }

        /// <summary>
        /// Cached the same way as MakeBoxMesh, but with its own key prefix.
        /// </summary>
        public static Mesh MakeCylinderMesh(float radius, int segments)
        {
            CylinderMeshArgs args = new()
            {
                Radius = radius, Segments = segments
            };
            return GetOrCreateMesh($"{AppHost.StringTable.BH()}{args.Radius}{AppHost.StringTable.Dn()}{args.Segments}",
                args.CreateSphereMesh);
        }

        /// <summary>
        /// Scatters a random number of chunks (NextInt(8, 16)) within 1.2 of position. Each is
        /// centred at 0.4 of its height, so its lower tenth sits below ground. One 1.8 by 0.4 by
        /// 1.8 collider covers the middle of the pile.
        /// </summary>
        public void AddRubblePile(Vector3 position)
        {
            for (var remaining = Random.NextInt(8, 16); remaining > 0; --remaining)
            {
                float sizeX = Random.NextRange(0.15f, 0.7f);
                float sizeY = Random.NextRange(0.08f, 0.35f);
                float sizeZ = Random.NextRange(0.15f, 0.7f);
                float offsetX = Random.NextRange(-1.2f, 1.2f);
                float offsetZ = Random.NextRange(-1.2f, 1.2f);
                float pitch = Random.NextRange(-0.4f, 0.4f);
                float spin = Random.NextRange(0, 6);
                float roll = Random.NextRange(-0.4f, 0.4f);
                AddScaledMesh(MakeVector(sizeX, sizeY, sizeZ),
                    new(Basis.FromEuler(MakeVector(pitch, spin, roll), EulerOrder.Xyz),
                        position + MakeVector(offsetX, sizeY * 0.4f, offsetZ)),
                    dirtMaterial, 1);
            }

            Owner.AddCollider(position + MakeVector(0, 0.2f, 0), MakeVector(1.8f, 0.4f, 1.8f),
                Surface.Concrete);
        }

        /// <summary>
        /// Scatters a few small rounded lumps within 0.6 of position: size 0.22 to 0.32, flattened
        /// to 60 to 85% of that in height and stretched 1.1 times in Z. No collider is added.
        /// </summary>
        public void AddDebris(Vector3 position)
        {
            for (var remaining = Random.NextInt(3, 7); remaining > 0; --remaining)
            {
                float size = Random.NextRange(0.22f, 0.32f);
                float offsetX = Random.NextRange(-0.6f, 0.6f);
                float offsetZ = Random.NextRange(-0.6f, 0.6f);
                float squash = Random.NextRange(0.6f, 0.85f);
                AddMesh(MakeCylinderMesh(1, 14), new(Basis.FromScale(MakeVector(size, size * squash, size * 1.1f)),
                        position + MakeVector(offsetX, 0.18f, offsetZ)),
                    grassMaterial);
            }
        }

        /// <summary>
        /// The body uses a textured material from layout.BrickLayers[2] when that list is
        /// non-empty, otherwise PropMaterials[0]. A new material is created on every call in the
        /// first case.
        /// </summary>
        public void AddDesk(Vector3 position, float yaw)
        {
            StandardMaterial3D body = layout.BrickLayers.Count > 0
                ? global::App.Avatars.MaterialFactory.CreateTexturedMaterial(layout.BrickLayers[2], default, 0.8f, 0.3f, 1, 1,
                    true)
                : PropMaterials[0];

            AddBox(MakeVector(1.9f, 1.2f, 1.1f), position + MakeVector(0, 0.62f, 0),
                body,
                Surface.Metal, 1, true, yaw);
            // The body's top is at 0.62 + 0.6 = 1.22, so the 0.06 cap centred at 1.25 rests on it
            // and overhangs by 0.025 on each side.
            AddBox(MakeVector(1.95f, 0.06f, 1.15f), position + MakeVector(0, 1.25f, 0),
                Owner.CapMaterial,
                Surface.Metal, 1, false, yaw);
        }

        public void AddTarp(Vector3 position, float size)
        {
            // Two upright quads crossed at roughly right angles: the second is turned a quarter
            // turn plus a random extra of up to 1 radian. Each is size wide and 0.6 × size tall,
            // with its lower edge at position.
            for (var layer = 0; layer < 2; ++layer)
            {
                float angle = layer * MathF.PI / 2 + Random.NextRange(0, 1);
                var basis = new Basis(Vector3.Up, angle);
                Vector3 center = position + MakeVector(0, size * 0.3f, 0);
                Vector3 halfWidth = basis * MakeVector(size / 2, 0, 0);
                Vector3 halfHeight = MakeVector(0, size * 0.3f, 0);
                Vector3 normal = basis * Vector3.Back;
                // AddVertex returns the index of the first corner. The next three follow it, so
                // the two triangles reference first through first + 3.
                int first = meshTool.AddVertex(center - halfWidth - halfHeight, normal,
                    new(0, 1));
                meshTool.AddVertex(center + halfWidth - halfHeight, normal, new(1, 1));
                meshTool.AddVertex(center + halfWidth + halfHeight, normal, new(1, 0));
                meshTool.AddVertex(center - halfWidth + halfHeight, normal, new(0, 0));
                meshTool.AddTriangle(first, first + 1, first + 2);
                meshTool.AddTriangle(first, first + 2, first + 3);
            }
        }

        /// <summary>
        /// Adds a breakable panel, a MeshInstance3D with a steel handle, under PropRoot, plus a
        /// collider of the same size and a Blockers entry that links them. alongX chooses whether
        /// the panel's width runs along X or Z. Its thickness is always 0.06.
        /// </summary>
        public void AddPillar(Vector3 position, bool alongX, float width, float height)
        {
            Vector3 size = alongX ? MakeVector(width, height, 0.06f) : MakeVector(0.06f, height, width);
            // Half the panels use the wood material and the rest a random prop material. The
            // chosen material is also stored in the Blockers entry as Paint.
            Material material = Random.NextFloat() < 0.5f ? Owner.WoodMaterial : Random.PickRandom<StandardMaterial3D>(PropMaterials);
            // The name appends the current Blockers count, which grows by one per call, so each
            // panel's name is distinct within that list.
            MeshInstance3D panel = new()
            {
                Mesh = PrimitiveMeshes.CreateBox(
                    size.X, size.Y, size.Z, material, 1.2f,
                    false), Position = position, Name = AppHost.StringTable.aDy() + Owner.Blockers.Count
            };
            // The handle sits 0.38 of the width from the panel's centre, 0.1 below it, as a child
            // so it moves with the panel.
            var handle = new MeshInstance3D
            {
                Mesh = new BoxMesh
                {
                    Size = alongX
                        ? MakeVector(0.12f, 0.04f,
                            0.1f)
                        : MakeVector(0.1f, 0.04f,
                            0.12f), Material = Owner.SteelMaterial
                }, Position = alongX
                    ? MakeVector(width * 0.38f, -0.1f,
                        0)
                    : MakeVector(0, -0.1f, width * 0.38f)
            };
            panel.AddChild(handle);
            Owner.PropRoot.AddChild(panel);
            Owner.AddCollider(position, size, Surface.Wood);
            // Tier is read after AddCollider has run, so it reflects Owner.Boxes as it stands
            // after this panel's collider call.
            Owner.Blockers.Add(new()
                    {
                        Anchor = panel, Tier = Owner.Boxes.Count - 1, Velocity = position, IsAlive = alongX, Paint = material
                    }
            );
        }

        public void AddSignboard(Vector3 position, float yaw)
        {
            (string, string)[] slogans =
            [
                (AppHost.StringTable.Kq(), AppHost.StringTable.KS()), (AppHost.StringTable.Kt(), AppHost.StringTable.KV()),
                (AppHost.StringTable.aDZ(), AppHost.StringTable.Kw()),
                (AppHost.StringTable.KY(), AppHost.StringTable.Kz())
            ];
            (string headline, string caption) = Random.PickRandom(slogans);
            // The board is centred 1.45 up on the chosen headline and caption pair, with the
            // colours and sizes fixed here. Only the text varies.
            Owner.AddSign(headline, caption, position + MakeVector(0, 1.45f, 0), 1.8f, 1,
                global::App.Avatars.MaterialFactory.CreateGrayColor(0.96f),
                global::App.Avatars.MaterialFactory.CreateRgbColor(0.1f, 0.2f, 0.6f, 1), yaw,
                global::App.Avatars.MaterialFactory.CreateGrayColor(0.7f),
                0.234f);
            foreach (float sideSign in (float[])[-1, 1])
            {
                // Two 1.9-high steel posts stand 0.85 either side of centre, rotated with the
                // board so they stay under its ends.
                Vector3 offset = new Basis(Vector3.Up, yaw) * MakeVector(sideSign * 0.85f, 0, 0);
                AddBox(MakeVector(0.04f, 1.9f, 0.04f), position + offset + MakeVector(0, 0.95f, 0),
                    Owner.SteelMaterial,
                    Surface.Metal, 1, false, 0);
            }
        }

        /// <summary>
        /// Builds a seat shape from the Office materials: a seat at 0.48, a back panel at the local
        /// -Z edge, a central post, and five feet radiating from it.
        /// </summary>
        public void AddSandbagNest(Vector3 position, float yaw)
        {
            // Reading Office builds the shared material set on first use.
            MaterialSet set = Office;
            var basis = new Basis(Vector3.Up, yaw);
            AddBox(MakeVector(0.48f, 0.08f, 0.46f), position + MakeVector(0, 0.48f, 0), set.SandbagCover,
                Surface.Sandbag, 1, false, yaw);
            AddBox(MakeVector(0.46f, 0.55f, 0.07f), position + basis * MakeVector(0, 0.82f, -0.22f),
                set.SandbagCover,
                Surface.Sandbag, 1, false, yaw);
            AddBox(MakeVector(0.05f, 0.42f, 0.05f), position + MakeVector(0, 0.22f, 0), Owner.SteelMaterial,
                Surface.Metal, 1, false, 0);
            for (var leg = 0; leg < 5; ++leg)
            {
                // The feet are spaced a fifth of a turn apart, starting at yaw.
                float angle = leg / 5f * 2f * MathF.PI + yaw;
                // Each foot is centred 0.14 out along (cos angle, sin angle). Passing -angle as
                // its yaw turns it so that, for a rotation about Vector3.Up, its long X side
                // points along that same direction.
                AddBox(MakeVector(0.3f, 0.03f, 0.04f), position + MakeVector(MathF.Cos(angle) * 0.14f,
                        0.03f,
                        MathF.Sin(angle) * 0.14f),
                    set.Metal, Surface.Rubber, 1, false, -angle);
            }
        }
    }
}
