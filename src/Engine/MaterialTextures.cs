/*
 * Generates every surface and decal texture once, inside the constructor, by handing a per-pixel
 * function of (u, v) for each texture to a TextureFactory bake and storing what comes back in the
 * public fields. Surface functions return a SurfaceSample of colour, height and roughness; the
 * decal and effect functions return a colour paired with an alpha. The quality index selects the
 * base resolution, and many stages use half or a quarter of it. Four shared noise fields feed most
 * stages, while each variant loop builds its own fields from seeds derived from the loop index.
 * After most stages a numbered progress step is reported along with a label.
 */
using System;
using System.Collections.Generic;
using Godot;
using App.Avatars;
namespace Engine;
/// <summary>Builds the procedural surface and decal textures at the chosen quality.</summary>
public sealed class MaterialTextures
{
    public static MaterialTextures? Instance;
    /// <summary>
    /// Side length chosen from quality: 512, 1024 or 2048.
    /// </summary>
    public readonly int Resolution;
    public TextureSet Bedrock, Soil, Sand, Brickwork, Tiles, Weave, Moss, Lichen, Clay, Foliage, Ash;
    /// <summary>
    /// Five entries in the order of the colors array, each a ribbed painted surface in that tint
    /// with a rust overlay.
    /// </summary>
    public List<TextureSet> BrickLayers = new();
    public TextureSet Flecks, Grime, Granite, Plaster;
    public ImageTexture GrainMap = null!;
    /// <summary>
    /// Four entries in the order of the tones array.
    /// </summary>
    public List<TextureSet> TilePanels = new();
    public TextureSet Marble, Slate, Concrete, Mortar, Mosaic, Wood, Grass, Soot, Ice, Obsidian, Rust, Copper, Meadow;
    /// <summary>
    /// These fields hold colour-plus-alpha results rather than SurfaceSample results.
    /// </summary>
    public ImageTexture Vignette = null!, Flare = null!, Pale = null!, SoftGlow = null!, Glow = null!, Ember = null!, Swirl = null!;
    /// <summary>
    /// Four entries, each with its own random droplet layout, so they differ between runs.
    /// </summary>
    public List<ImageTexture> PebbleMaps = new();
    static Vector3 Rgb(float r, float g, float b) => new(r, g, b);
    /// <summary>
    /// progress may be null, and then nothing is reported; any quality value is accepted because it
    /// is clamped before use.
    /// </summary>
    public MaterialTextures(int quality, Action<float, string>? progress)
    {
        int[] sizes = new[] { 512, 1024, 2048 };
        // Clamping keeps the index inside the array: quality 1 gives 1024, quality 5 gives 2048,
        // and -1 gives 512.
        int size = sizes[Math.Clamp(quality, 0, 2)]; Resolution = size;
        // half never drops below 256: sizes 512, 1024 and 2048 give 256, 512 and 1024, and the
        // half / 2 stages then get 128, 256 and 512.
        int half = Math.Max(256, size / 2); float step = 0;
        // These four fields are shared by most stages below; the loops build their own fields from
        // seeds computed from the loop index.
        var noiseA = new NoiseField(11u); var noiseB = new NoiseField(23u); var noiseC = new NoiseField(37u); var noiseD = new NoiseField(51u);
        // step is incremented before the callback, so the first call reports 1/29; each label
        // comes from the call made at that point.
        void Report(string label) { step++; progress?.Invoke(step / 29f, label); }

        Report(AppHost.StringTable.Mg());
        // Bedrock mixes three octave layers with cellular cracks and thin veins; the cracks and
        // veins both darken the tone and cut into the height.
        Bedrock = TextureFactory.BakeSurface(size, 1.4f, (u, v) =>
        {
            float broad = noiseA.SampleOctaves(u, v, 4, 6, 0.5f);
            float fine = noiseB.SampleOctaves(u, v, 32, 3, 0.5f);
            float patches = noiseC.SampleOctaves(u, v, 2, 5, 0.5f);
            float cell = noiseB.SampleCellular(u, v, 46).Item1;
            // cracks is 1 where the cellular distance is below 0.05 and 0 above 0.13, giving thin
            // dark lines along the cell borders.
            float cracks = 1f - MathHelper.SmoothStep(0.05f, 0.13f, cell);
            // ridge peaks at 1 where the noise equals 0.5, so the 0.975 to 0.995 window below
            // keeps only thin lines: noise 0.5 gives ridge 1 and full veins, while noise 0.49
            // gives ridge 0.98 and only a partial vein.
            float ridge = 1f - MathF.Abs(noiseD.SampleOctaves(u, v, 2, 6, 0.5f) * 2f - 1f);
            float veins = MathHelper.SmoothStep(0.975f, 0.995f, ridge);
            float tone = 0.58f + (broad - 0.5f) * 0.24f + (fine - 0.5f) * 0.08f - MathHelper.SmoothStep(0.5f, 0.82f, patches) * 0.16f;
            tone -= cracks * 0.16f + veins * 0.1f;
            Vector3 color = Rgb(tone, tone * 0.985f, tone * 0.95f);
            float height = broad * 0.4f + fine * 0.25f - cracks * 0.5f - veins * 0.7f;
            // The clamp keeps roughness between 0.4 and 1 even where fine noise is low and a patch
            // is present.
            float roughness = MathHelper.Clamp(0.86f + (fine - 0.5f) * 0.12f - MathHelper.SmoothStep(0.55f, 0.85f, patches) * 0.12f, 0.4f, 1f);
            return new SurfaceSample(color, height, roughness);
        });

        Report(AppHost.StringTable.MI());
        Soil = TextureFactory.BakeSurface(size, 1.6f, (u, v) =>
        {
            // cell is the cellular distance and edge a second cellular value, which shades the
            // stones below.
            var (cell, edge) = noiseA.SampleCellular(u, v, 120);
            float stones = 1f - MathHelper.SmoothStep(0.22f, 0.42f, cell);
            // The factor stones * 0.85 means stones never fully replace the dark base tone, which
            // runs from about 0.085 to 0.135.
            float tone = MathHelper.Lerp(0.085f + noiseB.SampleOctaves(u, v, 8, 4, 0.5f) * 0.05f, 0.16f + edge * 0.24f, stones * 0.85f);
            float grain = noiseC.SampleOctaves(u, v, 3, 4, 0.5f);
            tone += (grain - 0.5f) * 0.07f;
            float damp = MathHelper.SmoothStep(0.64f, 0.74f, noiseD.SampleOctaves(u, v, 2, 4, 0.5f));
            // Damp areas darken by up to 35% and also lower roughness by up to 0.45 further down;
            // the roughness clamp floor of 0.25 bounds that drop.
            tone *= 1f - damp * 0.35f;
            // Same ridge trick as the bedrock veins, applied here to thin streaks that darken the
            // tone and sink the height.
            float streaks = MathHelper.SmoothStep(0.955f, 0.99f, 1f - MathF.Abs(noiseD.SampleOctaves(u, v, 3, 5, 0.5f) * 2f - 1f));
            tone -= streaks * 0.05f;
            Vector3 color = Rgb(tone, tone, tone * 1.03f);
            float height = stones * (1f - cell) * 0.8f + noiseB.SampleOctaves(u, v, 64, 2, 0.5f) * 0.2f - streaks * 0.6f;
            float roughness = MathHelper.Clamp(0.9f - stones * 0.12f - damp * 0.45f, 0.25f, 1f);
            return new SurfaceSample(color, height, roughness);
        });

        Report(AppHost.StringTable.Mj());
        Sand = TextureFactory.BakeSurface(size, 1.2f, (u, v) =>
        {
            // Two cellular layers at different frequencies give large shell pieces at 52 and small
            // pebbles at 140.
            var (shellCell, shellShade) = noiseA.SampleCellular(u, v, 52);
            var (pebbleCell, pebbleShade) = noiseB.SampleCellular(u, v, 140);
            float shells = 1f - MathHelper.SmoothStep(0.28f, 0.5f, shellCell);
            float pebbles = 1f - MathHelper.SmoothStep(0.25f, 0.45f, pebbleCell);
            float shade = noiseC.SampleOctaves(u, v, 6, 5, 0.5f);
            Vector3 sand = Rgb(0.42f, 0.35f, 0.26f) * (0.78f + shade * 0.45f);
            Vector3 shell = Rgb(0.52f, 0.5f, 0.46f) * (0.55f + shellShade * 0.6f) + Rgb(0.05f, 0.02f, 0f) * pebbleShade;
            Vector3 pebble = Rgb(0.47f, 0.44f, 0.4f) * (0.6f + pebbleShade * 0.5f);
            // Pebbles are blended over sand at no more than 85%, and shells are blended last at
            // full weight, so shells cover pebbles wherever they overlap.
            Vector3 color = MathHelper.LerpVector(MathHelper.LerpVector(sand, pebble, pebbles * 0.85f), shell, shells);
            // Worked example: a shellCell of 0.2 gives shells = 1 and a shell term of (1 - 0.32) *
            // 1.2 = 0.816; once shellCell passes 0.5 the shells weight is 0, so the negative part
            // of that factor adds nothing.
            float height = shells * (1f - shellCell * 1.6f) * 1.2f + pebbles * (1f - pebbleCell * 1.8f) * 0.5f + shade * 0.25f;
            return new SurfaceSample(color, height, 0.94f - shells * 0.12f);
        });

        Report(AppHost.StringTable.ML());
        // The lambda lays out 13 courses of 4 bricks per tile, with every odd row shifted by half
        // a brick.
        Brickwork = TextureFactory.BakeSurface(size, 2f, (u, v) =>
        {
            float rows = 13f;
            float columns = 4f;
            float rowPos = v * rows;
            float row = MathF.Floor(rowPos);
            float rowFrac = rowPos - row;
            // The running-bond offset: even rows are 0 and odd rows are 0.5.
            float offset = (int)row % 2 == 0 ? 0f : 0.5f;
            float columnPos = u * columns + offset;
            float column = MathF.Floor(columnPos);
            float columnFrac = columnPos - column;
            // Dividing by the column and row counts turns the in-cell fraction into uv distance to
            // the nearest joint; a columnFrac of 0.01 becomes 0.0025, which is the width where
            // mortar reaches full strength.
            float edge = MathF.Min(MathF.Min(columnFrac, 1f - columnFrac) / columns, MathF.Min(rowFrac, 1f - rowFrac) / rows);
            float mortar = 1f - MathHelper.SmoothStep(0.0025f, 0.0055f, edge);
            // For offset rows columnPos reaches 4.5, so column can be 4; the value is passed
            // through Hash.PositiveModulo with the column count before being hashed along with the
            // row.
            float variation = Hash.HashUnit(Hash.PositiveModulo((int)column, (int)columns), (int)row, 5u);
            float grain = noiseA.SampleOctaves(u, v, 16, 4, 0.5f);
            Vector3 brick = Rgb(0.56f, 0.26f, 0.18f) * (0.72f + variation * 0.45f) * (0.88f + grain * 0.25f);
            // Bricks whose variation value exceeds 0.86 are darkened to 70% on top of their normal
            // shading.
            if (variation > 0.86f)
            {
                brick *= 0.7f;
            }
            Vector3 joint = Rgb(0.6f, 0.58f, 0.54f) * (0.85f + grain * 0.2f);
            Vector3 color = MathHelper.LerpVector(brick, joint, mortar);
            float height = (1f - mortar) * 0.8f + grain * 0.25f;
            return new SurfaceSample(color, height, 0.88f + grain * 0.08f);
        });

        Report(AppHost.StringTable.Mm());
        // Tiles is built at half resolution with a 0.1 border on each side, a diagonal strip, and
        // five horizontal rows inside.
        Tiles = TextureFactory.BakeSurface(half, 1.6f, (u, v) =>
        {
            float border = 0.1f;
            bool edgeU = u < border || u > 1f - border;
            bool edgeV = v < border || v > 1f - border;
            // The diagonal covers points where u and v differ by less than 0.06, and only away
            // from both borders.
            bool diagonal = MathF.Abs(u - v) < 0.06f && !edgeU && !edgeV;
            float rows = 5f;
            float rowPos = v * rows;
            float row = MathF.Floor(rowPos);
            float rowFrac = rowPos - row;
            // seam is 1 on each row boundary and fades out within 0.035 of a row's height.
            float seam = 1f - MathHelper.SmoothStep(0f, 0.035f, MathF.Min(rowFrac, 1f - rowFrac));
            float shade = 0.78f + Hash.HashUnit((int)row, 3, 9u) * 0.3f;
            // Shifting v by row * 0.37 makes each row sample a different stretch of the grain.
            float grain = noiseA.SampleTiled(u, v + row * 0.37f, 2, 40, 4, 0.5f);
            float raise = 0f;
            // The branch order matters: edgeU is tested first, so the corners take the U-border
            // styling, and the diagonal applies only when neither border does.
            if (edgeU)
            {
                grain = noiseB.SampleTiled(u + 0.3f, v, 40, 2, 4, 0.5f);
                shade = 0.7f;
                seam = 0f;
                raise = 0.5f;
            }
            else if (edgeV)
            {
                grain = noiseA.SampleTiled(u, v + 0.5f, 2, 40, 4, 0.5f);
                shade = 0.72f;
                seam = 0f;
                raise = 0.5f;
            }
            else if (diagonal)
            {
                grain = noiseC.SampleTiled(u + v, u - v, 3, 30, 4, 0.5f);
                shade = 0.74f;
                seam = 0f;
                raise = 0.35f;
            }
            // The sine of the grain turns the smooth noise into repeating light and dark rings.
            float rings = 0.5f + 0.5f * MathF.Sin(grain * 40f);
            Vector3 color = Rgb(0.66f, 0.5f, 0.32f) * shade * (0.82f + rings * 0.25f) * (1f - seam * 0.7f);
            float dirt = noiseD.SampleOctaves(u, v, 3, 4, 0.5f);
            color *= 0.85f + dirt * 0.25f;
            float height = raise + rings * 0.12f - seam * 0.8f;
            return new SurfaceSample(color, height, 0.78f);
        });

        Report(AppHost.StringTable.MO());
        // Four vertical strips per tile; gap is 1 at the strip edges and lowers both the colour
        // and the height.
        Weave = TextureFactory.BakeSurface(half, 1.2f, (u, v) =>
        {
            float strips = 4f;
            float stripPos = u * strips;
            float strip = MathF.Floor(stripPos);
            float stripFrac = stripPos - strip;
            float gap = 1f - MathHelper.SmoothStep(0f, 0.03f, MathF.Min(stripFrac, 1f - stripFrac));
            float grain = noiseA.SampleTiled(u + strip * 0.21f, v, 30, 2, 4, 0.5f);
            float rings = 0.5f + 0.5f * MathF.Sin(grain * 36f);
            // The height is rings * 0.15 - gap, so a gap sinks by up to 1 below the strip surface.
            return new SurfaceSample(Rgb(0.55f, 0.42f, 0.28f) * (0.8f + Hash.HashUnit((int)strip, 1, 2u) * 0.3f) * (0.8f + rings * 0.25f) * (1f - gap * 0.75f), rings * 0.15f - gap, 0.8f);
        });

        Report(AppHost.StringTable.Mp());
        Moss = TextureFactory.BakeSurface(half, 1.4f, (u, v) =>
        {
            float waveU = MathF.Sin(u * MathF.PI * 2f * 70f) * 0.5f + 0.5f;
            float waveV = MathF.Sin(v * MathF.PI * 2f * 70f) * 0.5f + 0.5f;
            // The < comparisons bind before ==, so the two bools are compared: cells where u and v
            // fall in the same half of their 70-per-tile period use waveU, and all others use
            // waveV, which forms a checker.
            float weave = MathHelper.Fract(u * 70f) < 0.5f == MathHelper.Fract(v * 70f) < 0.5f ? waveU : waveV;
            float tone = noiseA.SampleOctaves(u, v, 4, 5, 0.5f);
            // stain blends toward a darker brown at up to 60% where the noise passes roughly 0.5
            // to 0.75.
            float stain = MathHelper.SmoothStep(0.5f, 0.75f, noiseB.SampleOctaves(u, v, 3, 4, 0.5f));
            return new SurfaceSample(MathHelper.LerpVector(Rgb(0.6f, 0.52f, 0.38f) * (0.8f + tone * 0.35f) * (0.9f + weave * 0.14f), Rgb(0.36f, 0.3f, 0.22f), stain * 0.6f), weave * 0.4f + tone * 0.4f, 0.96f);
        });

        Report(AppHost.StringTable.MR());
        Lichen = TextureFactory.BakeSurface(half, 1f, (u, v) =>
        {
            float grain = noiseA.SampleOctaves(u, v, 24, 3, 0.5f);
            // Each of the 24 bands across u rises between 0.4 and 0.5 and falls between 0.8 and
            // 0.9, leaving a raised plateau from 0.5 to 0.8.
            float ridges = MathHelper.SmoothStep(0.4f, 0.5f, MathHelper.Fract(u * 24f)) - MathHelper.SmoothStep(0.8f, 0.9f, MathHelper.Fract(u * 24f));
            float tone = 0.035f + grain * 0.03f;
            return new SurfaceSample(Rgb(tone, tone, tone), ridges * 0.8f + grain * 0.2f, 0.88f);
        });

        Report(AppHost.StringTable.Ms());
        Clay = TextureFactory.BakeSurface(size, 1.2f, (u, v) =>
        {
            float patches = noiseA.SampleOctaves(u, v, 6, 6, 0.5f);
            float dry = noiseB.SampleOctaves(u, v, 3, 5, 0.5f);
            float grain = noiseC.SampleOctaves(u, v, 128, 2, 0.5f);
            Vector3 green = Rgb(0.27f, 0.32f, 0.15f) * (0.75f + grain * 0.5f);
            Vector3 straw = Rgb(0.5f, 0.45f, 0.28f) * (0.8f + grain * 0.35f);
            Vector3 earth = Rgb(0.38f, 0.3f, 0.22f) * (0.8f + patches * 0.3f);
            // The green-to-straw blend is chosen first by dry, and then earth patches are laid
            // over it where patches passes 0.6 to 0.72.
            return new SurfaceSample(MathHelper.LerpVector(MathHelper.LerpVector(green, straw, MathHelper.SmoothStep(0.45f, 0.65f, dry)), earth, MathHelper.SmoothStep(0.6f, 0.72f, patches)), grain * 0.5f + patches * 0.3f, 0.95f);
        });

        Report(AppHost.StringTable.MU());
        Foliage = TextureFactory.BakeSurface(half, 2.5f, (u, v) =>
        {
            float leaves = noiseA.SampleTiled(u, v, 40, 8, 3, 0.5f);
            float shade = noiseB.SampleOctaves(u, v, 6, 4, 0.5f);
            return new SurfaceSample(Rgb(0.1f, 0.18f, 0.09f) * (0.6f + leaves * 0.8f) * (0.8f + shade * 0.4f), leaves, 0.9f);
        });
        // Ash has no Report call of its own, so its work falls under the previous label.
        Ash = TextureFactory.BakeSurface(half / 2, 3f, (u, v) =>
        {
            float streaks = noiseA.SampleTiled(u, v, 6, 1, 5, 0.5f);
            return new SurfaceSample(Rgb(0.3f, 0.22f, 0.16f) * (0.6f + streaks * 0.7f), streaks, 0.95f);
        });

        // brickSize caps these panels at 1024, so the highest quality does not build them at 2048.
        Vector3[] colors = { Rgb(0.48f, 0.13f, 0.08f), Rgb(0.1f, 0.22f, 0.42f), Rgb(0.17f, 0.32f, 0.22f), Rgb(0.62f, 0.32f, 0.1f), Rgb(0.72f, 0.72f, 0.69f) }; int brickSize = Math.Min(size, 1024);
        for (int i = 0; i < colors.Length; i++)
        {
            Report(AppHost.StringTable.Mv());
            Vector3 tint = colors[i];
            // Seeds come out as 100, 117, 134, 151 and 168, and the grain field uses each plus 3.
            uint baseSeed = (uint)(100 + i * 17);
            var detail = new NoiseField(baseSeed);
            var grain = new NoiseField(baseSeed + 3u);
            // tint, detail and grain are declared inside the loop body, so each lambda captures
            // the values for its own iteration.
            BrickLayers.Add(TextureFactory.BakeSurface(brickSize, 1.3f, (u, v) =>
            {
                float course = MathHelper.Fract(u * 5f);
                // Five ribs per tile across u, each raised from about 0.2 to 0.52 of its period.
                float ridge = MathHelper.SmoothStep(0.06f, 0.2f, course) - MathHelper.SmoothStep(0.52f, 0.66f, course);
                float rust = detail.SampleOctaves(u, v, 5, 6, 0.5f);
                // Adding (v - 0.5) * 0.28 biases rust toward v = 1 by up to +0.14 and away from v
                // = 0 by the same amount.
                float rustMask = MathHelper.SmoothStep(0.62f, 0.76f, rust + (v - 0.5f) * 0.28f);
                float grime = grain.SampleTiled(u, v, 40, 2, 3, 0.5f);
                float scratches = MathHelper.SmoothStep(0.9f, 0.97f, grain.SampleTiled(u, v, 3, 60, 2, 0.5f));
                // Paint is the tint, shaded by grain and darkened up to 25% by grime, and then
                // lightened toward grey by up to 40% along the scratches.
                Vector3 paint = MathHelper.LerpVector(tint * (0.86f + (grain.SampleOctaves(u, v, 8, 4, 0.5f) - 0.5f) * 0.3f) * (1f - MathHelper.SmoothStep(0.55f, 0.85f, grime) * 0.25f), Rgb(0.6f, 0.58f, 0.55f), scratches * 0.4f);
                Vector3 rustColor = Rgb(0.36f, 0.17f, 0.07f) * (0.65f + rust * 0.7f);
                Vector3 color = MathHelper.LerpVector(paint, rustColor, rustMask);
                float height = ridge * 2.2f + rustMask * rust * 0.25f;
                // The clamp keeps roughness inside 0 to 1.
                float roughness = MathHelper.Clamp(0.5f + rustMask * 0.4f + grime * 0.08f, 0f, 1f);
                return new SurfaceSample(color, height, roughness);
            }));
        }

        Report(AppHost.StringTable.MX());
        Flecks = TextureFactory.BakeSurface(brickSize, 1.1f, (u, v) =>
        {
            float band = MathHelper.Fract(u * 6f);
            // Six sine ripples per tile across u drive the height at 1.6 times their value.
            float ripple = 0.5f + 0.5f * MathF.Sin(band * MathF.PI * 2f);
            float tone = noiseC.SampleOctaves(u, v, 4, 5, 0.5f);
            float wear = noiseB.SampleTiled(u, v, 30, 2, 3, 0.5f);
            Vector3 metal = Rgb(0.6f, 0.63f, 0.65f) * (0.85f + tone * 0.2f) * (1f - MathHelper.SmoothStep(0.6f, 0.9f, wear) * 0.25f);
            // Adding v * 0.2 makes rust more likely toward v = 1.
            float rust = MathHelper.SmoothStep(0.7f, 0.8f, tone + v * 0.2f);
            return new SurfaceSample(MathHelper.LerpVector(metal, Rgb(0.4f, 0.25f, 0.15f), rust * 0.8f), ripple * 1.6f, 0.45f + rust * 0.4f);
        });

        Report(AppHost.StringTable.My());
        Grime = TextureFactory.BakeSurface(brickSize, 1.1f, (u, v) =>
        {
            float band = MathHelper.Fract(u * 8f);
            // Eight bands per tile, with a raised plateau from about 0.25 to 0.45 of each.
            float ridge = MathHelper.SmoothStep(0.1f, 0.25f, band) - MathHelper.SmoothStep(0.45f, 0.6f, band);
            float tone = noiseA.SampleOctaves(u, v, 4, 5, 0.5f);
            return new SurfaceSample(Rgb(0.45f, 0.47f, 0.48f) * (0.8f + tone * 0.3f), ridge * 1.8f, 0.5f + tone * 0.2f);
        });

        Vector3[] tones = { Rgb(0.08f, 0.2f, 0.45f), Rgb(0.55f, 0.08f, 0.05f), Rgb(0.2f, 0.28f, 0.15f), Rgb(0.7f, 0.5f, 0.06f) };
        for (int i = 0; i < tones.Length; i++)
        {
            Report(AppHost.StringTable.mA());
            Vector3 tone = tones[i];
            // Seeds come out as 300, 307, 314 and 321, one per tone.
            var seed = new NoiseField((uint)(300 + i * 7));
            TilePanels.Add(TextureFactory.BakeSurface(half, 1.2f, (u, v) =>
            {
                // lines drops to 0 near v = 0.33 and v = 0.66, so the (1 - lines) height term
                // raises two ribs there.
                float lines = MathHelper.SmoothStep(0f, 0.02f, MathF.Abs(v - 0.33f)) * MathHelper.SmoothStep(0f, 0.02f, MathF.Abs(v - 0.66f));
                float mottle = seed.SampleOctaves(u, v, 4, 6, 0.5f);
                // Adding |v - 0.5| * 0.3 pushes rust toward the top and bottom edges by up to
                // 0.15.
                float rust = MathHelper.SmoothStep(0.62f, 0.75f, mottle + MathF.Abs(v - 0.5f) * 0.3f);
                float scratches = MathHelper.SmoothStep(0.88f, 0.96f, seed.SampleTiled(u, v, 2, 50, 2, 0.5f));
                // Scratches lighten the tone toward grey first, and rust is blended last at full
                // weight, so rust covers the scratches.
                return new SurfaceSample(MathHelper.LerpVector(MathHelper.LerpVector(tone * (0.85f + (mottle - 0.5f) * 0.3f), Rgb(0.55f, 0.55f, 0.55f), scratches * 0.5f), Rgb(0.33f, 0.16f, 0.07f) * (0.7f + mottle * 0.6f), rust), (1f - lines) * 0.8f + rust * 0.2f, 0.45f + rust * 0.4f);
            }));
        }

        Report(AppHost.StringTable.mb());
        // Three thresholds are tested in order and each one overwrites the colour, so where
        // blotches overlap the last test that passes decides it.
        Marble = TextureFactory.BakeSurface(half, 0.9f, (u, v) =>
        {
            float blotchA = noiseA.SampleOctaves(u, v, 4, 5, 0.5f);
            float blotchB = noiseB.SampleOctaves(u, v, 6, 5, 0.5f);
            float blotchC = noiseC.SampleOctaves(u, v, 9, 4, 0.5f);
            Vector3 color = Rgb(0.6f, 0.54f, 0.42f);
            if (blotchA > 0.55f)
            {
                color = Rgb(0.44f, 0.35f, 0.24f);
            }
            if (blotchB > 0.6f)
            {
                color = Rgb(0.37f, 0.4f, 0.27f);
            }
            if (blotchC > 0.66f)
            {
                color = Rgb(0.24f, 0.2f, 0.15f);
            }
            // The product of two 200-cycle sines makes a fine crosshatch, which shades the colour
            // by up to 10% and adds to the height.
            float weave = MathF.Sin(u * MathF.PI * 2f * 200f) * MathF.Sin(v * MathF.PI * 2f * 200f) * 0.5f + 0.5f;
            color *= 0.9f + weave * 0.1f;
            return new SurfaceSample(color, weave * 0.4f + blotchA * 0.15f, 0.93f);
        });
        Slate = TextureFactory.BakeSurface(half, 0.9f, (u, v) =>
        {
            // The uv offsets here make Slate sample different regions of the same shared fields
            // than Marble does.
            float blotchA = noiseA.SampleOctaves(u + 3.1f, v, 5, 5, 0.5f);
            float blotchB = noiseB.SampleOctaves(u, v + 1.7f, 9, 4, 0.5f);
            float blotchC = noiseC.SampleOctaves(u + 0.4f, v + 2.2f, 14, 3, 0.5f);
            Vector3 color = Rgb(0.085f, 0.085f, 0.09f);
            if (blotchA > 0.52f)
            {
                color = Rgb(0.16f, 0.155f, 0.15f);
            }
            if (blotchB > 0.6f)
            {
                color = Rgb(0.035f, 0.035f, 0.04f);
            }
            if (blotchC > 0.68f)
            {
                color = Rgb(0.24f, 0.23f, 0.21f);
            }
            float weave = MathF.Sin(u * MathF.PI * 2f * 220f) * MathF.Sin(v * MathF.PI * 2f * 220f) * 0.5f + 0.5f;
            color *= 0.88f + weave * 0.14f;
            return new SurfaceSample(color, weave * 0.45f + blotchA * 0.15f, 0.9f);
        });
        Concrete = TextureFactory.BakeSurface(half, 0.9f, (u, v) =>
        {
            float blotchA = noiseA.SampleOctaves(u + 5.3f, v + 1.1f, 4, 5, 0.5f);
            float blotchB = noiseB.SampleOctaves(u + 2f, v, 7, 4, 0.5f);
            float cellU = MathF.Floor(u * 26f);
            float cellV = MathF.Floor(v * 26f);
            // dither is one pseudo-random value per cell of a 26 by 26 grid, derived from the sine
            // of the cell coordinates.
            float dither = MathHelper.Fract(MathF.Sin(cellU * 12.9898f + cellV * 78.233f) * 43758.547f);
            Vector3 color = Rgb(0.72f, 0.73f, 0.74f);
            if (blotchA > 0.54f)
            {
                color = Rgb(0.38f, 0.39f, 0.41f);
            }
            // && binds before ||: a point turns dark where blotchB exceeds 0.62, or where blotchA
            // lies just below the mid-grey threshold and the cell's dither exceeds 0.55, which
            // speckles the rim of each grey patch.
            if (blotchB > 0.62f || blotchA > 0.47f && blotchA < 0.54f && dither > 0.55f)
            {
                color = Rgb(0.1f, 0.1f, 0.11f);
            }
            float weave = MathF.Sin(u * MathF.PI * 2f * 200f) * MathF.Sin(v * MathF.PI * 2f * 200f) * 0.5f + 0.5f;
            color *= 0.9f + weave * 0.1f;
            return new SurfaceSample(color, weave * 0.4f + blotchA * 0.12f, 0.92f);
        });

        Report(AppHost.StringTable.mD());
        Mortar = TextureFactory.BakeSurface(half, 1.6f, (u, v) =>
        {
            float row = MathHelper.Fract(v * 12f);
            // Twelve rows per tile, each with a band over roughly its first 0.4.
            float band = MathHelper.SmoothStep(0f, 0.05f, row) - MathHelper.SmoothStep(0.4f, 0.45f, row);
            // slot is 0 within 0.03 of each column centre (nine per tile), which cuts the band
            // into segments.
            float slot = MathHelper.SmoothStep(0f, 0.02f, MathF.Abs(MathHelper.Fract(u * 9f) - 0.5f) - 0.03f);
            float tone = noiseA.SampleOctaves(u, v, 8, 4, 0.5f);
            float weave = MathF.Sin(u * MathF.PI * 2f * 160f) * MathF.Sin(v * MathF.PI * 2f * 160f) * 0.5f + 0.5f;
            return new SurfaceSample(Rgb(0.27f, 0.29f, 0.21f) * (0.85f + tone * 0.25f) * (0.92f + weave * 0.1f) * (0.9f + band * slot * 0.15f), band * slot * 0.8f + weave * 0.2f, 0.86f);
        });

        Report(AppHost.StringTable.me());
        // Mosaic, Wood and Grass are built at a quarter of the base size.
        Mosaic = TextureFactory.BakeSurface(half / 2, 0.6f, (u, v) =>
        {
            float tone = noiseA.SampleOctaves(u, v, 6, 5, 0.5f);
            float grain = noiseB.SampleOctaves(u, v, 64, 2, 0.5f);
            float blush = MathHelper.SmoothStep(0.55f, 0.75f, noiseC.SampleOctaves(u, v, 3, 4, 0.5f));
            return new SurfaceSample(MathHelper.LerpVector(Rgb(0.74f, 0.58f, 0.49f) * (0.9f + tone * 0.14f), Rgb(0.78f, 0.48f, 0.42f), blush * 0.4f), grain * 0.5f, 0.52f + grain * 0.1f);
        });
        Wood = TextureFactory.BakeSurface(half / 2, 1f, (u, v) =>
        {
            float grain = noiseA.SampleOctaves(u, v, 20, 3, 0.5f);
            float shade = 0.85f + grain * 0.25f;
            return new SurfaceSample(Rgb(0.44f, 0.37f, 0.27f) * shade, grain, 0.8f);
        });
        Grass = TextureFactory.BakeSurface(half / 2, 1f, (u, v) =>
        {
            float grain = noiseB.SampleOctaves(u, v, 40, 3, 0.5f);
            float tone = 0.12f + grain * 0.05f;
            return new SurfaceSample(Rgb(tone, tone * 1.02f, tone * 0.95f), grain, 0.9f);
        });

        Report(AppHost.StringTable.mG());
        Soot = TextureFactory.BakeSurface(half, 0.5f, (u, v) =>
        {
            float grain = noiseA.SampleOctaves(u, v, 16, 4, 0.5f);
            // Sparse sparks lighten the tone and lower both the height and the roughness.
            float sparks = MathHelper.SmoothStep(0.9f, 0.96f, noiseB.SampleTiled(u, v, 2, 70, 2, 0.5f));
            float tone = 0.045f + grain * 0.02f + sparks * 0.08f;
            return new SurfaceSample(Rgb(tone, tone, tone * 1.05f), grain * 0.3f - sparks * 0.3f, 0.42f + grain * 0.12f - sparks * 0.1f);
        });
        Ice = TextureFactory.BakeSurface(half, 1.5f, (u, v) =>
        {
            float cell = noiseA.SampleCellular(u, v, 140).Item1;
            float grain = noiseB.SampleOctaves(u, v, 8, 3, 0.5f);
            float tone = 0.05f + grain * 0.015f;
            return new SurfaceSample(Rgb(tone, tone, tone), (1f - cell) * 0.7f, 0.72f);
        });
        Obsidian = TextureFactory.BakeSurface(half, 0.4f, (u, v) =>
        {
            float grain = noiseC.SampleOctaves(u, v, 12, 4, 0.5f);
            float sparkle = MathHelper.SmoothStep(0.88f, 0.95f, noiseA.SampleTiled(u, v, 2, 80, 2, 0.5f));
            // The sparkle is added rather than blended, so bright points sit on top of the dark
            // base.
            return new SurfaceSample(Rgb(0.07f, 0.075f, 0.085f) * (0.85f + grain * 0.3f) + new Vector3(sparkle, sparkle, sparkle) * 0.12f, grain * 0.2f, 0.33f + grain * 0.12f);
        });

        Report(AppHost.StringTable.mh());
        Rust = TextureFactory.BakeSurface(half, 0.8f, (u, v) =>
        {
            float flow = noiseA.SampleTiled(u, v, 3, 24, 5, 0.5f);
            // Adding u * 6 to the sine phase tilts the streaks, while the flow noise bends them.
            float streaks = 0.5f + 0.5f * MathF.Sin(flow * 45f + u * 6f);
            float tone = noiseB.SampleOctaves(u, v, 6, 4, 0.5f);
            return new SurfaceSample(Rgb(0.44f, 0.2f, 0.09f) * (0.7f + streaks * 0.35f) * (0.85f + tone * 0.25f), streaks * 0.2f, 0.38f + tone * 0.1f);
        });
        Copper = TextureFactory.BakeSurface(half / 2, 0.6f, (u, v) =>
        {
            float tone = noiseA.SampleOctaves(u, v, 10, 4, 0.5f);
            return new SurfaceSample(Rgb(0.42f, 0.18f, 0.08f) * (0.8f + tone * 0.35f), tone * 0.3f, 0.45f);
        });
        Meadow = TextureFactory.BakeSurface(half / 2, 1f, (u, v) =>
        {
            float tone = noiseA.SampleOctaves(u, v, 30, 3, 0.5f);
            // Where the noise exceeds 0.62 the colour is cut to 60%, giving hard-edged dark spots.
            float dark = noiseB.SampleOctaves(u, v, 60, 2, 0.5f) > 0.62f ? 0.6f : 1f;
            return new SurfaceSample(Rgb(0.22f, 0.25f, 0.18f) * (0.85f + tone * 0.25f) * dark, tone * 0.4f, 0.75f);
        });
        // Granite is built at full size without its own Report call.
        Granite = TextureFactory.BakeSurface(size, 1.3f, (u, v) =>
        {
            float broad = noiseA.SampleOctaves(u, v, 6, 5, 0.5f);
            float fine = noiseB.SampleOctaves(u, v, 48, 3, 0.5f);
            float stains = noiseC.SampleTiled(u, v, 22, 2, 4, 0.5f);
            float patches = noiseD.SampleOctaves(u, v, 4, 6, 0.5f);
            // The narrow 0.7 to 0.72 window gives the grey patches an almost hard edge.
            float patchMask = MathHelper.SmoothStep(0.7f, 0.72f, patches);
            float veins = MathHelper.SmoothStep(0.975f, 0.993f, 1f - MathF.Abs(noiseB.SampleOctaves(u + 0.3f, v, 3, 6, 0.5f) * 2f - 1f));
            Vector3 color = MathHelper.LerpVector(Rgb(0.84f, 0.82f, 0.77f) * (0.86f + broad * 0.2f + (fine - 0.5f) * 0.06f) * (1f - MathHelper.SmoothStep(0.55f, 0.9f, stains) * 0.14f), Rgb(0.47f, 0.45f, 0.42f) * (0.8f + fine * 0.4f), patchMask) * (1f - veins * 0.18f);
            float height = (1f - patchMask) * 0.5f + fine * 0.2f - veins * 0.4f;
            return new SurfaceSample(color, height, 0.92f);
        });
        Plaster = TextureFactory.BakeSurface(half, 1.6f, (u, v) =>
        {
            float cellU = MathHelper.Fract(u * 6f);
            float cellV = MathHelper.Fract(v * 6f);
            float edge = MathF.Min(MathF.Min(cellU, 1f - cellU), MathF.Min(cellV, 1f - cellV));
            float grout = 1f - MathHelper.SmoothStep(0.02f, 0.045f, edge);
            // The integer parts of u * 6 and v * 6 pick the cell, so each of the 36 plaster cells
            // gets one hashed shade.
            float variation = Hash.HashUnit((int)(u * 6f), (int)(v * 6f), 31u);
            float grain = noiseA.SampleOctaves(u, v, 12, 4, 0.5f);
            Vector3 color = MathHelper.LerpVector(Rgb(0.62f, 0.6f, 0.56f) * (0.85f + variation * 0.2f) * (0.85f + grain * 0.25f), Rgb(0.3f, 0.29f, 0.27f), grout);
            float dirt = MathHelper.SmoothStep(0.55f, 0.8f, noiseB.SampleOctaves(u, v, 3, 5, 0.5f));
            // Grout lowers the height to 0 and raises roughness by 0.3, while dirt darkens by up
            // to 35% and raises roughness by up to 0.2.
            return new SurfaceSample(color * (1f - dirt * 0.35f), (1f - grout) * 0.6f, 0.6f + grout * 0.3f + dirt * 0.2f);
        });

        var grainSeed = new NoiseField(4711u);
        GrainMap = TextureFactory.BakeColorAlpha(256, 256, (u, v) =>
        {
            // Sixty-four blades across u, each with a hashed height from 0.35 to 0.95 and a lean
            // of up to ±0.2.
            int blade = (int)(u * 64f);
            float bladeHeight = 0.35f + Hash.HashUnit(blade, 0, 12u) * 0.6f;
            float lean = (Hash.HashUnit(blade, 1, 12u) - 0.5f) * 0.4f;
            // The lean shifts the blade sideways in proportion to 1 - v, so the tips bend while
            // the base stays put.
            float offset = MathHelper.Fract(u * 64f + (1f - v) * lean * 3f);
            // The first SmoothStep takes its edges high to low and shapes the blade across its
            // width; the second cuts it off at bladeHeight, fading over the last 0.05 — for
            // example, a hash of 0.5 gives a height of 0.65 and a fade from 0.6 to 0.65.
            float alpha = MathHelper.SmoothStep(0.5f, 0.2f, MathF.Abs(offset - 0.5f)) * (1f - MathHelper.SmoothStep(bladeHeight - 0.05f, bladeHeight, 1f - v));
            float height = 1f - v;
            // The colour runs from dark green at the base toward pale straw at the top, modulated
            // by noise along u.
            return (MathHelper.LerpVector(Rgb(0.18f, 0.24f, 0.08f), Rgb(0.55f, 0.55f, 0.25f), height * (0.6f + grainSeed.Sample(u * 20f, 3f, 1048576, 1048576) * 0.6f)), alpha);
        });

        Report(AppHost.StringTable.mJ());
        // The Random is unseeded, so the droplet layouts change on every run.
        var random = new Random();
        for (int i = 0; i < 4; i++)
        {
            var seed = new NoiseField((uint)(700 + i * 31));
            var points = new List<(Vector2, float)>();
            // Forty-four droplets per map, placed 0.38 to 0.95 from the centre; their radius of
            // 0.008 to 0.05 is scaled by 1.1 - distance * 0.6, which at distance 0.5 gives a
            // factor of 0.8.
            for (int p = 0; p < 44; p++)
            {
                float angle = (float)random.NextDouble() * MathF.PI * 2f;
                float distance = 0.38f + (float)random.NextDouble() * 0.57f;
                points.Add((new Vector2(MathF.Cos(angle) * distance, MathF.Sin(angle) * distance), (0.008f + (float)random.NextDouble() * 0.042f) * (1.1f - distance * 0.6f)));
            }
            PebbleMaps.Add(TextureFactory.BakeColorAlpha(512, 512, (u, v) =>
            {
                // offset maps the texture to -1..1 around its centre, so dist is 1 at the middle
                // of each edge.
                Vector2 offset = new Vector2(u - 0.5f, v - 0.5f) * 2f;
                float dist = offset.Length();
                float angle = MathF.Atan2(offset.Y, offset.X);
                float wobble = seed.Sample(MathF.Cos(angle) * 2.5f + 5f, MathF.Sin(angle) * 2.5f + 5f, 1048576, 1048576);
                // The core radius is about 0.26 to 0.3, pushed out by up to 0.2 by the noise
                // sampled around the angle.
                float core = 1f - MathHelper.SmoothStep(0.26f + wobble * 0.2f, 0.3f + wobble * 0.2f, dist);
                // Raising the noise to the fourth power keeps only a few strong spikes, which
                // reach up to about 0.66 further out from the core edge.
                float spike = MathF.Pow(seed.Sample(angle * 4f + 50f, 3f, 1048576, 1048576), 4f) * 1.2f;
                float spikes = (1f - MathHelper.SmoothStep(0.3f + spike * 0.55f, 0.33f + spike * 0.55f, dist)) * MathHelper.SmoothStep(0f, 0.3f, spike);
                float drops = 0f;
                foreach (var (center, radius) in points)
                {
                    float d = (offset - center).Length();
                    // Taking the maximum over all droplets means overlapping drops merge instead
                    // of adding up.
                    drops = MathF.Max(drops, 1f - MathHelper.SmoothStep(radius * 0.8f, radius, d));
                }
                float alpha = MathF.Max(core, MathF.Max(spikes, drops));
                float shade = core * (0.6f + seed.SampleUnbounded(u * 8f, v * 8f, 3) * 0.4f);
                // The core is shaded darker by noise, and the overall alpha is capped at 0.96.
                return (MathHelper.LerpVector(Rgb(0.45f, 0.03f, 0.02f), Rgb(0.22f, 0f, 0f), shade), alpha * 0.96f);
            }));
        }

        // swirlNoise is shared by Swirl and by all the decal textures that follow.
        var swirlNoise = new NoiseField(808u);
        Swirl = TextureFactory.BakeColorAlpha(512, 512, (u, v) =>
        {
            Vector2 offset = new Vector2(u - 0.5f, v - 0.5f) * 2f;
            float dist = offset.Length();
            float angle = MathF.Atan2(offset.Y, offset.X);
            float wobble = swirlNoise.Sample(MathF.Cos(angle) * 1.6f + 9f, MathF.Sin(angle) * 1.6f + 9f, 1048576, 1048576) * 0.35f + swirlNoise.Sample(MathF.Cos(angle) * 5f + 3f, MathF.Sin(angle) * 5f + 3f, 1048576, 1048576) * 0.08f;
            // Two angle-driven noise terms push the edge out from 0.6 by up to about 0.43.
            float radius = 0.6f + wobble;
            float alpha = 1f - MathHelper.SmoothStep(radius - 0.03f, radius, dist);
            // The colour brightens over the outer 0.2 before the edge, and alpha is capped at
            // 0.97.
            return (MathHelper.LerpVector(Rgb(0.16f, 0f, 0f), Rgb(0.32f, 0.01f, 0.01f), MathHelper.SmoothStep(radius - 0.2f, radius, dist)), alpha * 0.97f);
        });

        Report(AppHost.StringTable.mk());
        Vignette = TextureFactory.BakeColorAlpha(128, 128, (u, v) =>
        {
            Vector2 offset = new Vector2(u - 0.5f, v - 0.5f) * 2f;
            float dist = offset.Length();
            float noise = swirlNoise.SampleUnbounded(u * 12f + 40f, v * 12f, 3);
            // A solid dark hole of radius about 0.14 to 0.2, surrounded by a noisy scorch ring
            // whose edge sits between 0.35 and 0.8.
            float hole = 1f - MathHelper.SmoothStep(0.14f, 0.2f, dist);
            float scorch = 1f - MathHelper.SmoothStep(0.35f + noise * 0.35f, 0.45f + noise * 0.35f, dist);
            // The scorch alpha is cut to at most 0.7 and further modulated by noise; the hole
            // always shows at full alpha.
            return (MathHelper.LerpVector(Rgb(0.22f, 0.21f, 0.2f), Rgb(0.02f, 0.02f, 0.02f), hole), MathF.Max(hole, scorch * 0.7f * (0.6f + noise * 0.4f)));
        });
        Flare = TextureFactory.BakeColorAlpha(256, 256, (u, v) =>
        {
            Vector2 offset = new Vector2(u - 0.5f, v - 0.5f) * 2f;
            float dist = offset.Length();
            float angle = MathF.Atan2(offset.Y, offset.X);
            // The first term gives five narrow rays around the circle and the second gives eight
            // fainter, sharper ones offset by 0.4 radians.
            float rays = MathF.Pow(MathF.Abs(MathF.Cos(angle * 2.5f)), 12f) + MathF.Pow(MathF.Abs(MathF.Cos(angle * 4f + 0.4f)), 30f) * 0.6f;
            float flicker = swirlNoise.Sample(angle * 3f + 20f, dist * 4f, 1048576, 1048576);
            // A sharp central falloff plus rays that fade more slowly; the colour moves from
            // orange toward near white once intensity rises above 0.3.
            float intensity = MathF.Exp(-dist * 7f) * 1.4f + rays * MathF.Exp(-dist * 2.6f) * (0.6f + flicker * 0.6f);
            // The last factor fades alpha to 0 between dist 0.85 and 1, so the flare never reaches
            // the texture corners.
            return (MathHelper.LerpVector(Rgb(1f, 0.55f, 0.15f), Rgb(1f, 0.95f, 0.8f), MathHelper.Clamp(intensity - 0.3f, 0f, 1f)), intensity * (1f - MathHelper.SmoothStep(0.85f, 1f, dist)));
        });
        Glow = TextureFactory.BakeColorAlpha(64, 64, (u, v) =>
        {
            float dist = new Vector2(u - 0.5f, v - 0.5f).Length() * 2f;
            // A flat red colour, with alpha falling from full at half radius to 0 at the edge.
            return (Rgb(0.5f, 0.02f, 0.02f), 1f - MathHelper.SmoothStep(0.5f, 1f, dist));
        });
        Ember = TextureFactory.BakeColorAlpha(128, 128, (u, v) =>
        {
            float dist = new Vector2(u - 0.5f, v - 0.5f).Length() * 2f;
            float noise = swirlNoise.SampleUnbounded(u * 6f + 3f, v * 6f, 4);
            // The broad radial fade is broken up by noise, leaving at least 40% of the fade's
            // alpha.
            return (Rgb(0.45f, 0.02f, 0.02f), (1f - MathHelper.SmoothStep(0.2f, 1f, dist)) * (0.4f + noise * 0.6f));
        });
        Pale = TextureFactory.BakeColorAlpha(128, 128, (u, v) =>
        {
            float dist = new Vector2(u - 0.5f, v - 0.5f).Length() * 2f;
            float noise = swirlNoise.SampleUnbounded(u * 5f + 70f, v * 5f, 4);
            return (Rgb(0.75f, 0.72f, 0.68f), (1f - MathHelper.SmoothStep(0.1f, 1f, dist)) * (0.3f + noise * 0.7f));
        });
        SoftGlow = TextureFactory.BakeColorAlpha(32, 32, (u, v) =>
        {
            float dist = new Vector2(u - 0.5f, v - 0.5f).Length() * 2f;
            return (Rgb(1f, 0.75f, 0.35f), 1f - MathHelper.SmoothStep(0f, 1f, dist));
        });
        // This final report is made after every texture has been built.
        Report(AppHost.StringTable.mM());
    }
}
