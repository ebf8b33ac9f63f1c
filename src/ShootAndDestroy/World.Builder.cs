/*
 * Holds the level's world bounds and answers blocking and visibility queries against collision
 * boxes, while the nested WorldBuilder turns the owner's texture sets into surface materials and
 * gathers geometry into one MeshBuilder per material. Callers add boxes, meshes and quads while
 * building, and solid boxes also register a collider on the owning World. Nothing reaches the
 * scene until FlushBatches and FlushShadowBatches build each non-empty batch into a MeshInstance3D
 * under PropRoot and empty the batches. SplitWallSegments is a standalone helper that returns the
 * solid rectangles of a wall left around its openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using App.Avatars;
using Engine;
using static App.Avatars.MaterialFactory;

namespace ShootAndDestroy;

public sealed partial class World : Node3D
{
	public static readonly string[] DefaultNames = [AppHost.StringTable.Br(), AppHost.StringTable.BS(), AppHost.StringTable.Bs()];
	public static Vector2 BoundsMin = new Vector2(0f, -30f);
	public static Vector2 BoundsMax = new Vector2(40f, 80f);

	/// <summary>
	/// Each of these three probes a box of fixed dimensions at the spot, raised 0.05 on Y, and
	/// reports whether FirstBlockingBox finds anything there.
	/// </summary>
	bool IsBlockedAt((Vector3 p, float y) spot) => FirstBlockingBox(spot.p + MakeVector(0f, 0.05f, 0f), 0.35f, 1.7f, 0.45f, 0f).HasValue;
	bool IsBlockedNear((Vector3 p, float y) spot) => FirstBlockingBox(spot.p + MakeVector(0f, 0.05f, 0f), 0.35f, 1.7f, 0.45f, 0f).HasValue;
	bool IsBlockedAbove((Vector3 p, float y) spot) => FirstBlockingBox(spot.p + MakeVector(0f, 0.05f, 0f), 0.35f, 1.7f, 0.45f, 0f).HasValue;

	/// <summary>
	/// A source spot that is not inside any blocking box is always visible. Otherwise the target
	/// must be at least as deep in cover. For example, a source overlap of 0.3 in boxes {2} against
	/// a target overlap of 0.5 in {2, 5} returns true. A source in {3} returns false, however small
	/// its overlap.
	/// </summary>
	bool CanSeeBetween(Vector3 from, Vector3 to, ref World.LayoutParams size)
	{
		if (!FirstBlockingBox(from, size.Width, size.Depth, size.Height, 0.4f).HasValue) return true;
		(float targetOverlap, HashSet<int> targetBoxes) = MeasureOverlap(to, size.Width, size.Depth, size.Height);
		if (targetOverlap <= 0f) return false;
		(float sourceOverlap, HashSet<int> sourceBoxes) = MeasureOverlap(from, size.Width, size.Depth, size.Height);
		// The 0.0001 tolerance lets equal overlaps pass despite float rounding.
		return sourceBoxes.IsSubsetOf(targetBoxes) && sourceOverlap <= targetOverlap + 0.0001f;
	}

	private static readonly NoiseField rng = new NoiseField(2024u);

	public sealed partial class WorldBuilder
	{
		private readonly World Owner;
		private readonly MaterialTextures layout;
		/// <summary>
		/// Batches in this map cast shadows when flushed, while those in shadowBatches are built
		/// with shadow casting off.
		/// </summary>
		private readonly Dictionary<Godot.Material, MeshBuilder> materialBatches = new Dictionary<Godot.Material, MeshBuilder>();
		private readonly Dictionary<Godot.Material, MeshBuilder> shadowBatches = new Dictionary<Godot.Material, MeshBuilder>();
		private readonly MeshBuilder meshTool = new MeshBuilder();
		private readonly StandardMaterial3D defaultMaterial;
		private readonly StandardMaterial3D accentMaterial;
		private readonly StandardMaterial3D concreteMaterial;
		private readonly StandardMaterial3D dirtMaterial;
		private readonly StandardMaterial3D sandMaterial;
		private readonly List<StandardMaterial3D> palette = new List<StandardMaterial3D>();
		public readonly List<StandardMaterial3D> PropMaterials = new List<StandardMaterial3D>();
		private readonly StandardMaterial3D rockMaterial;
		private readonly StandardMaterial3D grassMaterial;
		private readonly StandardMaterial3D darkMaterial;
		private readonly StandardMaterial3D lampMaterial;
		public XorShiftRandom Random = new XorShiftRandom(20261128ul);
		/// <summary>
		/// Static, so the counter keeps running across every builder and drives the per-box size
		/// jitter in AddBox.
		/// </summary>
		private static uint batchCounter;
		private readonly StandardMaterial3D concreteMaterial2;
		private readonly StandardMaterial3D bulbMaterial;
		private readonly List<(string Label, Color Tint)> colorTags;
		public StandardMaterial3D AccentMaterial, BaseMaterial, MetalMaterial, ClothMaterial, BrickMaterial, Outline;
		private static MaterialSet cachedOffice;
		public WorldBuilder(World owner)
		{
			Owner = owner;
			layout = owner.Palette;
			Color[] tints = [CreateRgbColor(0.95f, 0.9f, 0.78f, 1f), CreateRgbColor(0.8f, 0.86f, 0.9f, 1f), CreateRgbColor(0.96f, 0.8f, 0.72f, 1f), CreateGrayColor(0.97f), CreateRgbColor(0.82f, 0.88f, 0.78f, 1f)];
			// Five granite materials that differ only by tint.
			foreach (Color tint in tints) palette.Add(CreateTexturedMaterial(layout.Granite, tint, 0.8f, 0f, 1f, 1f, true));
			defaultMaterial = CreateTexturedMaterial(layout.Brickwork, null, 0.8f, 0f, 1f, 1f, true);
			accentMaterial = CreateTexturedMaterial(layout.Granite, CreateGrayColor(0.9f), 0.8f, 0f, 1f, 1f, true);
			concreteMaterial = CreateTexturedMaterial(layout.Plaster, null, 0.8f, 0f, 1f, 1f, true);
			dirtMaterial = CreateTexturedMaterial(layout.Bedrock, null, 0.8f, 0f, 1f, 1f, true);
			sandMaterial = CreateTexturedMaterial(layout.Weave, null, 0.8f, 0f, 1f, 1f, true);
			foreach (TextureSet set in layout.BrickLayers) PropMaterials.Add(CreateTexturedMaterial(set, CreateGrayColor(0.78f), 0.8f, 0.35f, 1f, 1f, true));
			rockMaterial = CreateTexturedMaterial(layout.Moss, CreateRgbColor(0.6f, 0.55f, 0.5f, 1f), 0.8f, 0f, 1f, 1f, true);
			grassMaterial = CreateColorMaterial(CreateGrayColor(0.03f), 0.25f, 0f, null);
			darkMaterial = CreateTexturedMaterial(layout.Ash, CreateGrayColor(0.8f), 0.8f, 0f, 2f, 1f, true);
			lampMaterial = CreateColorMaterial(CreateGrayColor(0.02f), 0.6f, 0f, null);
			colorTags = [(AppHost.StringTable.GN(), CreateRgbColor(0.8f, 0.1f, 0.1f, 0.85f)), (AppHost.StringTable.Gn(), CreateRgbColor(0.95f, 0.95f, 0.9f, 0.8f)), (AppHost.StringTable.aDX(), CreateRgbColor(0.2f, 0.35f, 0.85f, 0.8f)), (AppHost.StringTable.Go(), CreateRgbColor(0.95f, 0.75f, 0.1f, 0.85f)), (AppHost.StringTable.aDx(), CreateRgbColor(0.05f, 0.05f, 0.05f, 0.8f)), (AppHost.StringTable.aDY(), CreateRgbColor(0.1f, 0.6f, 0.3f, 0.85f))];
			var grain = new StandardMaterial3D();
			grain.AlbedoTexture = layout.GrainMap;
			grain.Roughness = 0.9f;
			// Alpha scissor at 0.5 cuts texels fully in or out, and disabled culling draws both
			// faces.
			grain.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
			grain.AlphaScissorThreshold = 0.5f;
			grain.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
			grain.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
			concreteMaterial2 = grain;
			bulbMaterial = CreateColorMaterial(CreateRgbColor(0.85f, 0.68f, 0.08f, 0.55f), 0.6f, 0f, null);
			// Godot ignores the tint's 0.55 alpha unless transparency is enabled, so this line
			// makes the bulb translucent.
			bulbMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
			AccentMaterial = CreateColorMaterial(CreateGrayColor(0.05f), 0.7f, 0f, null);
			BaseMaterial = CreateColorMaterial(CreateGrayColor(0.55f), 0.35f, 0.9f, null);
			MetalMaterial = CreateColorMaterial(CreateGrayColor(0.9f), 0.1f, 0f, CreateGrayColor(0.4f));
			ClothMaterial = CreateColorMaterial(CreateGrayColor(0.9f), 0.1f, 0f, CreateGrayColor(0.05f));
			BrickMaterial = CreateColorMaterial(CreateRgbColor(0.5f, 0.02f, 0.02f, 1f), 0.2f, 0f, CreateRgbColor(0.15f, 0f, 0f, 1f));
			Outline = CreateColorMaterial(CreateGrayColor(0.85f), 0.5f, 0f, null);
		}
		private static Vector3 MakeVector(float x, float y, float z) => new Vector3(x, y, z);
		private MeshBuilder GetBatch(Godot.Material material) { if (!materialBatches.TryGetValue(material, out MeshBuilder batch)) materialBatches[material] = batch = new MeshBuilder(); return batch; }
		private MeshBuilder GetShadowBatch(Godot.Material material) { if (!shadowBatches.TryGetValue(material, out MeshBuilder batch)) shadowBatches[material] = batch = new MeshBuilder(); return batch; }
		public void AddBox(Vector3 size, Vector3 position, Godot.Material material, Surface surface, float uvScale = 1.50f, bool solid = true, float angle = 0)
		{
			batchCounter++;
			// The uint product wraps, then % 5 gives a step from 0 to 4, so the jitter is 0 to
			// 0.0032. Counter 1 gives step 1 (0.0008) and counter 3 gives step 2 (0.0016).
			float jitter = (batchCounter * 2654435761u % 5u) * 0.0008f;
			// Only dimensions over 0.05 grow, and Y grows by 70 percent of the jitter, so boxes
			// whose faces coincide are not exactly flush.
			size = MakeVector(size.X + (size.X > 0.05f ? jitter : 0), size.Y + (size.Y > 0.05f ? jitter * 0.7f : 0), size.Z + (size.Z > 0.05f ? jitter : 0));
			Transform3D transform = new Transform3D(angle != 0 ? new Basis(Vector3.Up, angle) : Basis.Identity, position);
			PrimitiveMeshes.AppendBox(GetBatch(material), size.X, size.Y, size.Z, uvScale, transform, false);
			// The collider is axis-aligned, so it takes the bounds of the box rotated about Y. At
			// 90 degrees the extent is (Z, Y, X), and a 2 by 1 footprint at 45 degrees becomes
			// about 2.12 on both axes.
			if (solid) { float cos = MathF.Abs(MathF.Cos(angle)), sin = MathF.Abs(MathF.Sin(angle)); Vector3 extent = MakeVector(size.X * cos + size.Z * sin, size.Y, size.X * sin + size.Z * cos); Owner.AddCollider(position, extent, surface); }
		}
		public void AddMesh(Godot.Mesh mesh, Transform3D transform, Godot.Material material) { PrimitiveMeshes.AppendMesh(GetBatch(material), mesh, transform); }
		private void AddScaledMesh(Vector3 size, Transform3D transform, Godot.Material material, float uvScale = 1f) { PrimitiveMeshes.AppendBox(GetBatch(material), size.X, size.Y, size.Z, uvScale, transform, false); }
		public void AddMeshAt(Vector3 size, Transform3D transform, Godot.Material material) { PrimitiveMeshes.AppendBox(GetBatch(material), size.X, size.Y, size.Z, 1f, transform, false); }
		public void FlushBatches()
		{
			// Build runs once per material, and the batch map is then cleared, so geometry added
			// afterwards starts new batches and needs another flush.
			foreach (var (material, batch) in materialBatches) if (batch.Vertices.Count > 0) Owner.PropRoot.AddChild(new MeshInstance3D { Mesh = batch.Build(material, true) });
			materialBatches.Clear();
		}
		public void FlushShadowBatches()
		{
			foreach (var (material, batch) in shadowBatches) if (batch.Vertices.Count > 0) Owner.PropRoot.AddChild(new MeshInstance3D { Mesh = batch.Build(material, true), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
			shadowBatches.Clear();
			// meshTool is a reused readonly field, so its four lists are cleared by hand once its
			// instance is added to PropRoot and Anchors.
			if (meshTool.Vertices.Count > 0) { var instance = new MeshInstance3D { Mesh = meshTool.Build(concreteMaterial2, false), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off }; Owner.PropRoot.AddChild(instance); Owner.Anchors.Add(instance); meshTool.Vertices.Clear(); meshTool.Normals.Clear(); meshTool.Uvs.Clear(); meshTool.Indices.Clear(); }
		}
		/// <summary>
		/// The quad is not rotated and goes into a batch without shadows, using the translucent
		/// bulb material when none is given.
		/// </summary>
		public void AddQuad(float width, float height, Vector3 position, Godot.Material? material = null) => PrimitiveMeshes.AppendMesh(GetShadowBatch(material ?? bulbMaterial), PrimitiveMeshes.CreateQuad(width, height, 1f, null), new Transform3D(Basis.Identity, position));
		/// <summary>
		/// Coordinates run from -length/2 to length/2 along the wall. Each tuple is (start, end,
		/// bottom, top). Each opening gives its centre in X, its span in Y, the top of the solid
		/// band below it in Width and its top in Height. With no openings the result is one
		/// full-height segment.
		/// </summary>
		public static List<(float a, float b, float c, float d)> SplitWallSegments(float length, float height, List<BoundsRect> openings)
		{
			List<(float a, float b, float c, float d)> segments = new List<(float a, float b, float c, float d)>();
			float cursor = -length / 2f;
			foreach (var opening in openings.OrderBy(x => x.X))
			{
				// Openings are clamped to stay 0.25 inside each end, and any opening left empty is
				// skipped. For length 10 with X=1 and Y=2, start is 0 and end is 2.
				float start = MathF.Max(-length / 2f + 0.25f, opening.X - opening.Y / 2f), end = MathF.Min(length / 2f - 0.25f, opening.X + opening.Y / 2f);
				if (end <= start) continue;
				// In that example the steps give (-5,0,0,3), then a lower band (0,2,0,0.9) for
				// Width 0.9, then (0,2,2.1,3) above a Height of 2.1, and finally a tail (2,5,0,3).
				if (start > cursor + 0.01f) segments.Add((cursor, start, 0f, height));
				if (opening.Width > 0.01f) segments.Add((start, end, 0f, opening.Width));
				if (opening.Height < height - 0.01f) segments.Add((start, end, opening.Height, height));
				cursor = end;
			}
			// Fills from the last opening's end to the far end of the wall, unless less than 0.01
			// remains.
			if (cursor < length / 2f - 0.01f) segments.Add((cursor, length / 2f, 0f, height));
			return segments;
		}
	}
}
