/*
 * Places office furniture, collision and spawn markers for a floor through WorldBuilder, using the
 * Office material set, AddBox, AddMesh and Owner's collider and marker lists. BuildRoom lays out a
 * glass-walled office with a table ringed by sandbag nests, then rows of desk cells and a shelf
 * row along the minZ wall. Each desk cell calls BuildGuardPost four times, and some cells become
 * cabinet and pillar groups instead. Random draws happen in placement order, so adding or moving a
 * draw changes later choices.
 */
using System;
using System.Collections.Generic;
using App.Avatars;
using Godot;

namespace ShootAndDestroy;

public sealed partial class World
{
    public sealed partial class WorldBuilder
    {
        private static readonly Dictionary<string, Mesh> meshCache = new();

        public void BuildGuardPost(Vector3 position, float yaw)
        {
            MaterialSet materials = Office;
            // rotation turns local offsets by yaw about the vertical axis, and the yaw passed to
            // AddBox turns each box itself; both are needed for the parts to keep their layout.
            Basis rotation = new(Vector3.Up, yaw);
            // The top is 1.5 wide, and its two side panels below sit at ±0.71, just inside its
            // ±0.75 edge.
            AddBox(MakeVector(1.5f, 0.04f, 0.75f), position + MakeVector(0f, 0.74f, 0f), materials.Wood, Surface.Wood, 1f, false, yaw);
            foreach (float side in new[] { -1f, 1f })
            {
                AddBox(MakeVector(0.04f, 0.72f, 0.7f), position + (rotation * MakeVector(side * 0.71f, 0.36f, 0f)), materials.Wood, Surface.Wood, 1f, false, yaw);
            }

            // The collider is axis-aligned, so its X and Z sizes are the footprint of the turned
            // 1.5 by 0.75 desk; e.g. yaw π/2 gives 0.75 by 1.5, yaw π/4 about 1.59 by 1.59.
            float cos = MathF.Abs(MathF.Cos(yaw));
            float sin = MathF.Abs(MathF.Sin(yaw));
            Owner.AddCollider(position + MakeVector(0f, 0.38f, 0f), MakeVector((1.5f * cos) + (0.75f * sin), 0.76f, (1.5f * sin) + (0.75f * cos)), Surface.Wood);
            AddBox(MakeVector(0.56f, 0.34f, 0.03f), position + (rotation * MakeVector(0f, 1f, -0.22f)), materials.Metal, Surface.Metal, 1f, false, yaw);
            AddBox(MakeVector(0.52f, 0.3f, 0.005f), position + (rotation * MakeVector(0f, 1f, -0.204f)), materials.GlassTint, Surface.Glass, 1f, false, yaw);
            AddBox(MakeVector(0.05f, 0.2f, 0.05f), position + (rotation * MakeVector(0f, 0.84f, -0.24f)), materials.Metal, Surface.Metal, 1f, false, yaw);
            AddBox(MakeVector(0.42f, 0.02f, 0.14f), position + (rotation * MakeVector(0f, 0.77f, 0.05f)), materials.Metal, Surface.Metal, 1f, false, yaw);
            if (Random.NextFloat() < 0.5f)
            {
                AddBox(MakeVector(0.3f, 0.05f, 0.22f), position + (rotation * MakeVector(0.45f, 0.79f, 0.05f)), materials.MetalDark, Surface.Wood, 1f, false, yaw + Random.NextRange(-0.3f, 0.3f));
            }

            // The seat sits 0.62 to 0.87 in front of the desk and up to 0.2 to either side.
            float seatX = Random.NextRange(-0.2f, 0.2f);
            float seatZ = 0.62f + Random.NextRange(0f, 0.25f);
            Vector3 seatPosition = position + (rotation * MakeVector(seatX, 0f, seatZ));
            // In 85% of cases a sandbag nest turned back toward the desk (yaw plus π, jittered) is
            // placed and the method returns; otherwise a 0.5 cube with a random turn stands there.
            if (Random.NextFloat() < 0.85f)
            {
                AddSandbagNest(seatPosition, yaw + MathF.PI + Random.NextRange(-0.6f, 0.6f));
                return;
            }

            AddBox(MakeVector(0.5f, 0.5f, 0.5f), seatPosition + MakeVector(0f, 0.25f, 0f), materials.SandbagCover, Surface.Sandbag, 1f, false, Random.NextRange(0f, 6f));
        }

        public void BuildPillar(Vector3 position)
        {
            MaterialSet materials = Office;
            // The base is centred at half its 0.45 height so it rests on the floor; the cylinder
            // above it is stretched 1.3 times in Y.
            AddBox(MakeVector(0.4f, 0.45f, 0.4f), position + MakeVector(0f, 0.225f, 0f), materials.Concrete, Surface.Concrete, 1f, true, 0f);
            AddMesh(MakeCylinderMesh(0.42f, 16), new Transform3D(Basis.FromScale(MakeVector(1f, 1.3f, 1f)), position + MakeVector(0f, 0.85f, 0f)), materials.Lamp);
        }

        public void BuildRoom(float minX, float maxX, float minZ, float maxZ, float floorY)
        {
            // Negated comparisons make NaN bounds return too; a room no wider than 12 or no deeper
            // than 6 gets nothing.
            if (!(maxX - minX > 12f) || !(maxZ - minZ > 6f))
            {
                return;
            }

            MaterialSet materials = Office;
            // The partition stands 8.5 in from maxX, and the office runs at most 7 deep from minZ.
            float partitionX = maxX - 8.5f;
            float officeEndZ = MathF.Min(maxZ, minZ + 7f);
            float officeMidZ = (minZ + officeEndZ) / 2f;

            // The first pane runs from minZ to 1.2 short of officeEndZ, leaving an opening there;
            // the second closes officeEndZ from the partition to 1.7 past maxX.
            AddBox(MakeVector(0.06f, 2.6f, officeEndZ - minZ - 1.2f), MakeVector(partitionX, floorY + 1.3f, minZ + ((officeEndZ - minZ - 1.2f) / 2f)), materials.GlassPane, Surface.Glass, 2f, true, 0f);
            AddBox(MakeVector(maxX + 1.7f - partitionX, 2.6f, 0.06f), MakeVector((partitionX + maxX + 1.7f) / 2f, floorY + 1.3f, officeEndZ), materials.GlassPane, Surface.Glass, 2f, true, 0f);
            // The table top and its collider share the centre partitionX + 4.4, and the collider
            // reaches from the floor to table height.
            AddBox(MakeVector(4.2f, 0.06f, 1.3f), MakeVector(partitionX + 4.4f, floorY + 0.74f, officeMidZ), materials.Wood, Surface.Wood, 2f, false, 0f);
            Owner.AddCollider(MakeVector(partitionX + 4.4f, floorY + 0.38f, officeMidZ), MakeVector(4.2f, 0.76f, 1.3f), Surface.Wood);

            // Four facing seat pairs across the table, 1.05 apart in X, starting 2.8 past the
            // partition.
            for (int seat = 0; seat < 4; seat++)
            {
                float seatX = partitionX + 2.8f + (seat * 1.05f);
                AddSandbagNest(MakeVector(seatX, floorY, officeMidZ - 1.05f), Random.NextRange(-0.3f, 0.3f));
                AddSandbagNest(MakeVector(seatX, floorY, officeMidZ + 1.05f), MathF.PI + Random.NextRange(-0.3f, 0.3f));
            }

            AddSignboard(MakeVector(maxX + 0.6f, floorY, officeMidZ), -MathF.PI / 2f);
            Owner.Markers.Add((MakeVector(partitionX + 1.2f, floorY, officeEndZ - 1f), 2.3561945f));

            // Rows start 0.4 past minZ and repeat every 3.6 while a 1.9-deep cell still fits
            // before maxZ.
            for (float rowZ = minZ + 0.4f; rowZ + 1.9f < maxZ; rowZ += 3.6f)
            {
                float cellX = minX;
                // Rows reaching into the office (up to 0.5 past its end) stop 1 short of the
                // partition, later rows run to maxX; a 3.4-wide cell must fit completely.
                while (cellX + 3.4f < (rowZ < officeEndZ + 0.5f ? partitionX - 1f : maxX))
                {
                    Vector3 cell = MakeVector(cellX + 1.7f, floorY, rowZ + 0.95f);
                    if (Random.NextFloat() < 0.88f)
                    {
                        // Two crossing 1.25-high walls split the cell into quarters, one desk in
                        // each.
                        AddBox(MakeVector(3.4f, 1.25f, 0.06f), cell + MakeVector(0f, 0.625f, 0f), materials.Sandbag, Surface.Sandbag, 1.5f, true, 0f);
                        AddBox(MakeVector(0.06f, 1.244f, 1.9f), cell + MakeVector(0f, 0.624f, 0f), materials.Sandbag, Surface.Sandbag, 1.5f, true, 0f);
                        foreach ((float offsetX, float offsetZ) in new[] { (-0.8f, -0.48f), (0.8f, -0.48f), (-0.8f, 0.48f), (0.8f, 0.48f) })
                        {
                            // Desks on the -Z side get yaw π and those on +Z get 0, so the two
                            // sides are turned opposite ways.
                            float facing = offsetZ < 0f ? MathF.PI : 0f;
                            BuildGuardPost(cell + MakeVector(offsetX, 0f, offsetZ * 0.95f), facing);
                        }

                        // 35% of desk cells add a marker at a random corner just beyond the cell's
                        // ±0.95 depth, with a random yaw.
                        if (Random.NextFloat() < 0.35f)
                        {
                            float markerX = Random.NextFloat() < 0.5f ? -0.8f : 0.8f;
                            float markerZ = Random.NextFloat() < 0.5f ? -1.4f : 1.4f;
                            Owner.Markers.Add((cell + MakeVector(markerX, 0f, markerZ), Random.NextRange(0f, 6.28f)));
                        }
                    }
                    else
                    {
                        // The remaining 12% of cells hold a dark cabinet, a narrow column with a
                        // small mesh on top, and a pillar.
                        AddBox(MakeVector(0.7f, 1.05f, 0.6f), cell + MakeVector(-0.8f, 0.525f, 0f), materials.MetalDark, Surface.Metal, 1f, true, 0f);
                        AddBox(MakeVector(0.32f, 0.95f, 0.32f), cell + MakeVector(0.6f, 0.475f, 0f), materials.MetalDark, Surface.Metal, 1f, true, 0f);
                        AddMesh(MakeBoxMesh(0.16f, 0.4f, 16), new Transform3D(Basis.Identity, cell + MakeVector(0.6f, 1.15f, 0f)), materials.Bulb);
                        BuildPillar(cell + MakeVector(1.4f, 0f, 0.5f));
                    }

                    // Cells are 3.4 wide, so this stride leaves 1.7 of floor between neighbours.
                    cellX += 5.1000004f;
                }
            }

            // Every 2.4 along the minZ wall up to 1.5 before the partition: 40% get a tall
            // cabinet, and a quarter of the rest a pillar, about 15% overall.
            for (float shelfX = minX; shelfX < partitionX - 1.5f; shelfX += 2.4f)
            {
                if (Random.NextFloat() < 0.4f)
                {
                    AddBox(MakeVector(0.5f, 1.3f, 0.6f), MakeVector(shelfX, floorY + 0.65f, minZ - 0.25f), materials.MetalDark, Surface.Metal, 1f, true, 0f);
                }
                else if (Random.NextFloat() < 0.25f)
                {
                    BuildPillar(MakeVector(shelfX, floorY, minZ - 0.2f));
                }
            }
        }

        /// <summary>
        /// Odd indices take the 1.35-long span ending 0.26 inside SecondEdge, even ones the span
        /// starting 0.26 inside FirstEdge; e.g. FirstEdge 0 gives (0.26, 1.61).
        /// </summary>
        private (float, float) ComputeSpan(int index, ref BlockFrame frame)
        {
            if (index % 2 != 0)
            {
                return (frame.SecondEdge - 0.26f - 1.35f, frame.SecondEdge - 0.26f);
            }

            return (frame.FirstEdge + 0.26f, frame.FirstEdge + 0.26f + 1.35f);
        }

        /// <summary>
        /// start and end are offsets along the wall; IsOpen picks a wall along X at Z = line
        /// shifted by StartOffset, or along Z at X = line shifted by EndOffset, raised by
        /// floor.Value.
        /// </summary>
        private void BuildWallSegment(float start, float end, float bottom, float top, float line, float thickness, Material material, ref BlockFrame frame, ref FloorState floor, ref DoorwayFlag doorway)
        {
            float length = end - start;
            float height = top - bottom;
            float middle = (start + end) / 2f;
            if (doorway.IsOpen)
            {
                AddBox(MakeVector(length, height, thickness), MakeVector(frame.StartOffset + middle, floor.Value + ((bottom + top) / 2f), line), material, Surface.Concrete, 2f, false, 0f);
                return;
            }

            AddBox(MakeVector(thickness, height, length), MakeVector(line, floor.Value + ((bottom + top) / 2f), frame.EndOffset + middle), material, Surface.Concrete, 2f, false, 0f);
        }

        /// <summary>
        /// Materials read from Office by every Build method; each field must be set before
        /// building.
        /// </summary>
        public sealed class MaterialSet
        {
            public StandardMaterial3D WoodLight;
            public StandardMaterial3D Wood;
            public StandardMaterial3D Sandbag;
            public StandardMaterial3D SandbagCover;
            public StandardMaterial3D Metal;
            public StandardMaterial3D GlassTint;
            public StandardMaterial3D GlassPane;
            public StandardMaterial3D MetalDark;
            public StandardMaterial3D Lamp;
            public StandardMaterial3D Concrete;
            public StandardMaterial3D Bulb;
        }

        private sealed class FloatSelector
        {
            public static Func<BoundsRect, float> Selector;
            public static readonly FloatSelector Instance = new();

            internal float SelectValue(BoundsRect rect) => rect.X;
        }

        private sealed class BoxMeshArgs
        {
            public float TopRadius;
            public float Height;
            public int Segments;

            internal Mesh CreateCylinderMesh() => new CylinderMesh
            {
                TopRadius = TopRadius,
                BottomRadius = TopRadius,
                Height = Height,
                RadialSegments = Segments,
                Rings = 1
            };
        }

        private sealed class CylinderMeshArgs
        {
            public float Radius;
            public int Segments;

            internal Mesh CreateSphereMesh() => new SphereMesh
            {
                Radius = Radius,
                Height = Radius * 2f,
                RadialSegments = Segments,
                Rings = Segments / 2
            };
        }

        /// <summary>
        /// FirstEdge and SecondEdge bound the spans from ComputeSpan; StartOffset and EndOffset
        /// shift wall segments in BuildWallSegment.
        /// </summary>
        private struct BlockFrame
        {
            public float FirstEdge;
            public float SecondEdge;
            public WorldBuilder Builder;
            public float StartOffset;
            public float EndOffset;
        }

        private struct DoorwayFlag
        {
            public bool IsOpen;
        }

        private struct FloorState
        {
            public float Value;
        }
    }

    private sealed class GrayMaterialFactory
    {
        public static Func<int, StandardMaterial3D> Factory;
        public static readonly GrayMaterialFactory Instance = new();

        /// <summary>
        /// index is ignored, so every index gets the same light gray material.
        /// </summary>
        internal StandardMaterial3D CreateMaterial(int index) =>
            global::App.Avatars.MaterialFactory.CreateColorMaterial(
                global::App.Avatars.MaterialFactory.CreateGrayColor(0.85f),
                0.4f,
                0f,
                global::App.Avatars.MaterialFactory.CreateRgbColor(0.85f, 0.95f, 1f, 1f));
    }

    private sealed class EnemyFinder
    {
        public int Id;

        internal bool MatchesId(VehicleInfo vehicle) => vehicle.Tier == Id;
    }

    private sealed class GapScanner
    {
        public float Center;

        internal bool IsWithinFive(float value) => MathF.Abs(value - Center) < 5f;
    }

    private sealed class NearbyFilter6
    {
        public float Center;

        internal bool IsWithinSix(float value) => MathF.Abs(value - Center) < 6f;
    }

    private sealed class CoverQuery
    {
        public Vector3 Center;
        public float Radius;
        public Vector3 Origin;

        internal bool IsInside(Vector3 point) => (point - Center).Length() < Radius;

        /// <summary>
        /// Orders points by distance from Origin, nearest first when used to sort.
        /// </summary>
        internal int CompareDistance(Vector3 first, Vector3 second)
        {
            float firstDistance = (first - Origin).Length();
            return firstDistance.CompareTo((second - Origin).Length());
        }
    }

    public struct RayHit
    {
        public float Height;
        public Vector3 Position;
        public Vector3 Direction;
        public int Variant;
        public Surface Kind;
    }

    private static class Combiner
    {
        public static Func<float, float, float> Combine;
    }

    private struct LayoutParams
    {
        public World Owner;
        public float Width;
        public float Depth;
        public float Height;
    }
}
