/*
 * Answers collision queries against axis-aligned boxes and a ground plane. Each box is a
 * SurfacePoint whose Position is its minimum corner and whose Normal the code uses as its maximum
 * corner. The ground sits at Y 0, raised by GetHeight when ramps exist. GroupLinks maps 8-unit XZ
 * cells to box indices: Raycast walks those cells along the ray, and the footprint queries collect
 * candidates through GetBoxIndicesNear. Every query skips indices in Ignored. SweepMove first runs
 * ResolvePenetration, which relies on FirstBlockingBox, and then advances in short steps along
 * each axis.
 */
using System;
using System.Collections.Generic;
using App.Avatars;
using Godot;

namespace ShootAndDestroy;

/// <summary>
/// The game world and its collision geometry.
/// </summary>
public sealed partial class World : Node3D
{
	/// <summary>
	/// The segment is parameterised as start + direction * t with t from 0 to 1, and a hit's Height
	/// field holds that t rather than a world height. A ground hit gets Variant -1; a box hit gets
	/// its box index.
	/// </summary>
	public RayHit? Raycast (Vector3 start, Vector3 end, bool returnFirstHit = false)
	{
		Vector3 direction = end - start;

		RayHit? result = null;

		// The ground is tested only for a ray that starts at or above Y 0 and heads downward.
		if (direction.Y < -0.00001f && start.Y >= 0f)
		{
			float yImpactTime = -start.Y / direction.Y;
			if (this.Ramps.Count > 0)
			{
				// The ramp height is sampled where the ray meets Y 0, or at end if that lies
				// beyond it. For example, start.Y 10 and direction.Y -20 give t 0.5; a ramp height
				// of 2 there changes t to (2 - 10) / -20 = 0.4.
				Vector3 endOnRampTopCheck = start + direction * MathF.Min(yImpactTime, 1f);
				float yTopAtRampTopCheck = GetHeight(endOnRampTopCheck.X, endOnRampTopCheck.Z);
				if (yTopAtRampTopCheck > 0f && start.Y > yTopAtRampTopCheck)
				{
					yImpactTime = (yTopAtRampTopCheck - start.Y) / direction.Y;
				}
			}
			if (yImpactTime <= 1f)
			{
				result = new RayHit
				{
					Height = yImpactTime,
					Position = start + direction * yImpactTime,
					Direction = Vector3.Up,
					Variant = -1,
					Kind = Surface.Concrete,
				};

				if (returnFirstHit)
				{
					return result;
				}
			}
		}

		// Grid traversal over 8-unit cells.
		// Each traversal gets a unique source so boxes spanning several cells are tested once.
		this.randomSeed++;
		// Seeds holds one stamp per box and is reallocated whenever the box count changes.
		if (this.Seeds.Length != this.Boxes.Count)
		{
			this.Seeds = new uint[this.Boxes.Count];
		}
		uint traceSource = this.randomSeed;

		// The traversal starts in the cell that holds start and stops once it reaches the cell
		// that holds end.
		int quadrantX = (int)MathF.Floor(start.X / 8f);
		int quadrantZ = (int)MathF.Floor(start.Z / 8f);
		int prevQuadrantX = (int)MathF.Floor(end.X / 8f);
		int prevQuadrantZ = (int)MathF.Floor(end.Z / 8f);
		int stepX = (direction.X > 0f) ? 1 : -1;
		int stepZ = (direction.Z > 0f) ? 1 : -1;

		float infinity = float.MaxValue;
		// tDelta is the amount t grows while crossing one whole cell on that axis. tMax is the t
		// of the first cell boundary on that axis. An axis with almost no movement gets MaxValue,
		// so the traversal never steps along it.
		float tDeltaX = (MathF.Abs(direction.X) > 0.000001f) ? 8f / MathF.Abs(direction.X) : infinity;
		float tDeltaZ = (MathF.Abs(direction.Z) > 0.000001f) ? 8f / MathF.Abs(direction.Z) : infinity;
		float tMaxXCurr = (MathF.Abs(direction.X) > 0.000001f) ? (((direction.X > 0f ? (quadrantX + 1) * 8f : quadrantX * 8f) - start.X) / direction.X) : infinity;
		float tMaxZCurr = (MathF.Abs(direction.Z) > 0.000001f) ? (((direction.Z > 0f ? (quadrantZ + 1) * 8f : quadrantZ * 8f) - start.Z) / direction.Z) : infinity;

		float tMaxPrev = 0f;

		// The traversal is capped at 400 cells, so a very long ray is not fully traced.
		for (int i = 0; i < 400; i++)
		{
			// If the current best distance is smaller than the next possible quadrant jump
			if (result is not null && result.Value.Height <= tMaxPrev)
			{
				return result;
			}

			if (this.GroupLinks.TryGetValue(CellKey(quadrantX, quadrantZ), out List<int>? boxIndicesSearchInQuadrant))
			{
				foreach (int boxIndex in boxIndicesSearchInQuadrant)
				{
					// A box stamped with this trace's value has already been tested in an earlier
					// cell. Stamping happens before the Ignored check, so ignored boxes are also
					// skipped cheaply on later cells.
					if (this.Seeds[boxIndex] == traceSource)
					{
						continue;
					}
					this.Seeds[boxIndex] = traceSource;

					if (this.Ignored.Contains(boxIndex))
					{
						continue;
					}
					SurfacePoint box = this.Boxes[boxIndex];

					// Ray-AABB intersection.
					float t1 = 0f;
					float t2 = 1f;
					Vector3 surfaceNormal = Vector3.Zero;
					bool hit = true;
					// This is a slab test: t1 is the latest entry and t2 the earliest exit across
					// the three axes. The surfaceNormal of the axis that sets t1 faces against the
					// ray.
					for (int axis = 0; axis < 3; axis++)
					{
						float start_i = MathHelper.GetAxis(start, axis);
						float direction_i = MathHelper.GetAxis(direction, axis);
						float boxMin_i = MathHelper.GetAxis(box.Position, axis);
						float boxSize_i = MathHelper.GetAxis(box.Normal, axis);
						// On an axis the ray barely moves along, the start must lie strictly
						// inside that slab, or the box is missed.
						if (MathF.Abs(direction_i) < 0.0000001f)
						{
							if (start_i > boxMin_i && start_i < boxSize_i)
							{
								continue;
							}
							else
							{
								hit = false;
								break;
							}
						}
						float tStart = (boxMin_i - start_i) / direction_i;
						float tEnd = (boxSize_i - start_i) / direction_i;
						Vector3 surfaceNormalAlign = MathHelper.WithAxis(Vector3.Zero, axis, -1f);
						if (tStart > tEnd)
						{
							(tStart, tEnd) = (tEnd, tStart);
							surfaceNormalAlign = MathHelper.WithAxis(Vector3.Zero, axis, 1f);
						}
						if (tStart > t1)
						{
							t1 = tStart;
							surfaceNormal = surfaceNormalAlign;
						}
						t2 = MathF.Min(t2, tEnd);

						if (t1 > t2)
						{
							hit = false;
							break;
						}
					}

					// A ray that starts inside a box leaves t1 at 0, so that box is never
					// reported.
					if (hit && t1 > 0.0f && surfaceNormal != Vector3.Zero)
					{
						if (result is null || t1 < result.Value.Height)
						{
							result = new RayHit
							{
								Height = t1,
								Position = start + direction * t1,
								Direction = surfaceNormal,
								Variant = boxIndex,
								Kind = box.Kind,
							};
							if (returnFirstHit)
							{
								return result;
							}
						}
					}
				}
			}

			// Reaching the end cell stops the walk, even when the stepping would continue.
			if (quadrantX == prevQuadrantX && quadrantZ == prevQuadrantZ)
			{
				break;
			}

			// Jump to next quadrant
			if (tMaxXCurr < tMaxZCurr)
			{
				tMaxPrev = tMaxXCurr;
				if (tMaxXCurr > 1f)
				{
					break;
				}
				tMaxXCurr += tDeltaX;
				quadrantX += stepX;
			}
			else
			{
				tMaxPrev = tMaxZCurr;
				if (tMaxZCurr > 1f)
				{
					break;
				}
				tMaxZCurr += tDeltaZ;
				quadrantZ += stepZ;
			}
		}

		return result;
	}
	/// <summary>
	/// The returned list is the shared PendingIds buffer, which the next query clears and refills.
	/// A box linked to several cells can appear more than once.
	/// </summary>
	public List<int> GetBoxIndicesNear (Vector3 position, float radius)
	{
		this.PendingIds.Clear();
		// With no grid built, every box index is returned.
		if (this.GroupLinks.Count == 0)
		{
			for (int i = 0; i < this.Boxes.Count; i++)
			{
				this.PendingIds.Add(i);
			}
			return this.PendingIds;
		}
		// The square around the position selects cells. For example, X 10 with radius 3 spans
		// floor(7/8) = 0 to floor(13/8) = 1.
		int minQuadrantX = (int)MathF.Floor((position.X - radius) / 8f);
		int maxQuadrantX = (int)MathF.Floor((position.X + radius) / 8f);
		int minQuadrantZ = (int)MathF.Floor((position.Z - radius) / 8f);
		int maxQuadrantZ = (int)MathF.Floor((position.Z + radius) / 8f);
		for (int x = minQuadrantX; x <= maxQuadrantX; x++)
		{
			for (int z = minQuadrantZ; z <= maxQuadrantZ; z++)
			{
				if (this.GroupLinks.TryGetValue(CellKey(x, z), out List<int>? indicesForQuadrant))
				{
					this.PendingIds.AddRange(indicesForQuadrant);
				}
			}
		}
		return this.PendingIds;
	}
	/// <returns>The Y of the top of the highest box under the footprint whose top is at most offsetHead above
	///  the position's Y, otherwise the ground height.</returns>
	public float GroundHeight (Vector3 position, float radius, float offsetHead = 0.45f)
	{
		// Without ramps the floor starts at 0; otherwise it starts at the ramp height under the
		// position.
		float searchY = this.Ramps.Count == 0 ? 0f : this.GetHeight(position.X, position.Z);

		foreach (int boxIndex in this.GetBoxIndicesNear(position, radius))
		{
			if (this.Ignored.Contains(boxIndex))
			{
				continue;
			}

			SurfacePoint box = this.Boxes[boxIndex];
			float boxTop = box.Normal.Y;
			// Only half the radius is used for the footprint. A box top up to offsetHead above the
			// feet still counts as floor: at Y 1 a top of 1.3 is accepted, but 1.5 is not.
			if (position.X + radius * 0.5f > box.Position.X && position.X - radius * 0.5f < box.Normal.X
				&& position.Z + radius * 0.5f > box.Position.Z && position.Z - radius * 0.5f < box.Normal.Z
				&& boxTop <= position.Y + offsetHead && boxTop > searchY)
			{
				searchY = boxTop;
			}
		}

		return searchY;
	}

	public Vector3 ResolvePenetration (Vector3 position, float radius, float height, float offsetCeck = 0.45f)
	{
		// The loop runs at most six passes, each resolving one blocking box.
		for (int repetitions = 0; repetitions < 6; repetitions++)
		{
			// The body spans from Y + offsetCeck up to Y + height - 0.4.
			SurfacePoint? box = FirstBlockingBox(position, radius, height, offsetCeck, 0.4f);
			if (box is null)
			{
				break;
			}

			float depthYPlus = position.X + radius - box.Value.Position.X;
			float depthYMinus = box.Value.Normal.X - (position.X - radius);
			float depthZPlus = position.Z + radius - box.Value.Position.Z;
			float depthZMinus = box.Value.Normal.Z - (position.Z - radius);

			// The four values are the overlaps on each side of the box in X and Z. The position
			// moves out along the smallest one, plus a 0.002 margin so the same box no longer
			// overlaps.
			float depthMinAxis = MathF.Min(MathF.Min(depthYPlus, depthYMinus), MathF.Min(depthZPlus, depthZMinus));
			// An overlap deeper than 0.45 on every side leaves the position unchanged.
			if (depthMinAxis > 0.45f)
			{
				break;
			}
			if (depthMinAxis == depthYPlus)
			{
				position.X -= (depthYPlus + 0.002f);
			}
			else if (depthMinAxis == depthYMinus)
			{
				position.X += (depthYMinus + 0.002f);
			}
			else if (depthMinAxis == depthZPlus)
			{
				position.Z -= (depthZPlus + 0.002f);
			}
			else
			{
				position.Z += (depthZMinus + 0.002f);
			}
		}
		return position;
	}
	public Vector3 SweepMove (Vector3 origin, Vector3 movement, float radius, float height, float offsetCeck = 0.45f)
	{
		LayoutParams parameters = default;
		parameters.Owner = this;
		parameters.Width = radius;
		parameters.Depth = height;
		parameters.Height = offsetCeck;
		Vector3 origPosition = this.ResolvePenetration(origin, parameters.Width, parameters.Depth, parameters.Height);

		// Subdivide the movement into small steps, moving along X and Z separately.
		float lengthXZ = MathHelper.Hypot(movement.X, movement.Z);
		// The move is split into steps of at most 0.12 along XZ; a length of 0.5 gives ceil(4.17)
		// = 5 steps of 0.1. Y movement is ignored.
		int segments = Math.Max(1, (int)MathF.Ceiling(lengthXZ / 0.12f));
		float deltaX = movement.X / segments;
		float deltaZ = movement.Z / segments;
		for (int repetitions = 0; repetitions < segments; repetitions++)
		{
			Vector3 offsetDeltaX = origPosition;
			offsetDeltaX.X += deltaX;
			// Each axis step is kept only when CanSeeBetween returns true for the candidate and
			// the current position. A blocked X step therefore still lets the Z step through.
			if (this.CanSeeBetween(offsetDeltaX, origPosition, ref parameters))
			{
				origPosition.X = offsetDeltaX.X;
			}

			Vector3 offsetDeltaZ = origPosition;
			offsetDeltaZ.Z += deltaZ;
			if (this.CanSeeBetween(offsetDeltaZ, origPosition, ref parameters))
			{
				origPosition.Z = offsetDeltaZ.Z;
			}
		}
		return origPosition;
	}
	/// <returns>The lowest bottom Y of the boxes over the footprint that start at or above offsetPos, otherwise null.</returns>
	public float? FindFloorAbove (Vector3 position, float radius, float offsetPos)
	{
		float? result = null;
		foreach (int boxIndex in this.GetBoxIndicesNear(position, radius))
		{
			if (this.Ignored.Contains(boxIndex))
			{
				continue;
			}

			SurfacePoint box = this.Boxes[boxIndex];
			// The full radius is used here, unlike GroundHeight. Among boxes whose bottom is at or
			// above offsetPos, the lowest bottom wins.
			if (position.X + radius > box.Position.X && position.X - radius < box.Normal.X
				&& position.Z + radius > box.Position.Z && position.Z - radius < box.Normal.Z
				&& box.Position.Y >= offsetPos)
			{
				if (!result.HasValue || box.Position.Y < result.Value)
				{
					result = box.Position.Y;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the sum of each overlapping box's smallest horizontal overlap, together with the set
	/// of those box indices. The top of the body is lowered by a fixed 0.4.
	/// </summary>
	private (float, HashSet<int>) MeasureOverlap (Vector3 position, float radius, float offsetHead, float offsetFeet = 0.45f)
	{
		float sumDepth = 0f;
		HashSet<int> result = [];

		foreach (int boxIndex in this.GetBoxIndicesNear(position, radius))
		{
			if (this.Ignored.Contains(boxIndex))
			{
				continue;
			}

			SurfacePoint box = this.Boxes[boxIndex];
			if (position.X + radius > box.Position.X && position.X - radius < box.Normal.X
				&& position.Z + radius > box.Position.Z && position.Z - radius < box.Normal.Z
				&& position.Y + offsetHead - 0.4f > box.Position.Y && position.Y + offsetFeet < box.Normal.Y)
			{
				if (result.Add(boxIndex))
				{
					sumDepth += MathF.Min(
						MathF.Min(position.X + radius - box.Position.X, box.Normal.X - (position.X - radius)),
						MathF.Min(position.Z + radius - box.Position.Z, box.Normal.Z - (position.Z - radius))
					);
				}
			}
		}

		return (sumDepth, result);
	}

	/// <summary>
	/// Returns the first overlapping box in candidate order, not the deepest or nearest one. The
	/// body spans from Y + offsetFeet to Y + offsetHead - offsetBoxToSurface.
	/// </summary>
	public SurfacePoint? FirstBlockingBox (Vector3 position, float radius, float offsetHead, float offsetFeet = 0.45f, float offsetBoxToSurface = 0f)
	{
		foreach (int boxIndex in this.GetBoxIndicesNear(position, radius))
		{
			if (this.Ignored.Contains(boxIndex))
			{
				continue;
			}

			SurfacePoint box = this.Boxes[boxIndex];
			if (position.X + radius > box.Position.X && position.X - radius < box.Normal.X
				&& position.Z + radius > box.Position.Z && position.Z - radius < box.Normal.Z
				&& position.Y + offsetHead - offsetBoxToSurface > box.Position.Y && position.Y + offsetFeet < box.Normal.Y)
			{
				return box;
			}
		}

		return null;
	}
}
