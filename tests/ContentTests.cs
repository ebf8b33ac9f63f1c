// Procedural content: meshing signed distances, the sky colour, sound synthesis, weapon presets and the primitives they rest on.
using System;
using System.Linq;
using App.Avatars;
using Engine;
using Godot;
using Xunit;

namespace ShootAndDestroy.Tests;

/// <summary>
/// Each test calls the static builders directly and checks their output against values worked out
/// by hand, so no scene or running engine is needed.
/// </summary>
public class ContentTests
{
    [Fact]
    public void SurfaceNetsMeshesASphereOnItsSurfaceFacingOutward()
    {
        // The vertex tolerance below is half of this cell size, so a finer cell tightens the check
        // too.
        const float cell = 0.05f;
        // A sphere of radius 0.5 inside a box reaching 0.8 each way lies wholly within the grid,
        // and with a single group every triangle goes to group 0.
        var data = SurfaceNets.Generate(new Vector3(-0.8f, -0.8f, -0.8f), new Vector3(0.8f, 0.8f, 0.8f), cell, 1, 1f, 1f,
            p => SdfShapes.SphereDistance(p, Vector3.Zero, 0.5f), _ => 0, (_, _) => Vector3.One);

        // This runs first so that the loops below cannot pass on an empty mesh.
        Assert.NotEmpty(data.Positions);
        for (int i = 0; i < data.Positions.Length; i++)
        {
            // Each vertex lies within 0.025 of the radius 0.5.
            Assert.True(MathF.Abs(data.Positions[i].Length() - 0.5f) < cell * 0.5f);
            // Each normal is within about 8 degrees of the outward radial direction, since the
            // cosine of 8 degrees is about 0.99.
            Assert.True(data.SurfaceNormals[i].Dot(data.Positions[i].Normalized()) > 0.99f);
        }
        var tris = data.IndexGroups[0];
        // An index list of whole triangles has a length that is a positive multiple of three.
        Assert.True(tris.Count > 0 && tris.Count % 3 == 0);
        // Every triangle winds counter-clockwise seen from outside (ToMesh flips it for Godot).
        for (int t = 0; t < tris.Count; t += 3)
        {
            Vector3 a = data.Positions[tris[t]], b = data.Positions[tris[t + 1]], c = data.Positions[tris[t + 2]];
            // a + b + c is three times the centroid, so a positive dot with the edge cross product
            // means the face normal points away from the sphere's centre at the origin.
            Assert.True((b - a).Cross(c - a).Dot(a + b + c) > 0f);
        }
    }

    [Fact]
    public void SurfaceNetsGridReachesPastMaxAndClampsGroups()
    {
        // 1.05 / 0.1 rounds up to 11 cells, so the grid ends at 1.1 and finds a plane at 1.08.
        var data = SurfaceNets.Generate(Vector3.Zero, new Vector3(1.05f, 1.05f, 1.05f), 0.1f, 2, 1f, 0f,
            p => p.X - 1.08f, p => p.Y > 0.5f ? 9 : -4, (_, _) => Vector3.One);

        Assert.NotEmpty(data.Positions);
        // Only the cell between 1.0 and 1.1 straddles the plane, so every vertex lies in it.
        Assert.All(data.Positions, p => Assert.InRange(p.X, 1.0f, 1.1f));
        // Out-of-range group numbers land in the first and last group.
        Assert.All(data.IndexGroups[1], i => Assert.True(data.Positions[i].Y > 0.35f));
        // The plane crosses the whole Y range, so the cells below and above Y = 0.5 both make
        // triangles and neither group stays empty.
        Assert.NotEmpty(data.IndexGroups[0]);
        Assert.NotEmpty(data.IndexGroups[1]);
    }

    [Fact]
    public void SkinWeightsFollowTheThreeNearestBodyCapsules()
    {
        // Above the head, then inside the pelvis capsule (its distance floors at 0.006).
        var (weights, indices) = AvatarMeshCache.ComputeWeights(new[] { new Vector3(0f, 1.95f, 0f), new Vector3(0f, 0.9f, 0f) });

        // There are four slots per vertex, and the first vertex takes capsule 3 as nearest and
        // capsule 2 next.
        Assert.Equal(new[] { 3, 2 }, indices[..2]);
        // Slot 4 is the second vertex's first slot, and its nearest capsule is 0.
        Assert.Equal(0, indices[4]);
        for (int v = 0; v < 2; v++)
        {
            // The three used weights of each vertex sum to 1 to five decimals.
            Assert.Equal(1f, weights[v * 4] + weights[v * 4 + 1] + weights[v * 4 + 2], 5);
            // Weights are ordered nearest first, so they never increase along the slots.
            Assert.True(weights[v * 4] >= weights[v * 4 + 1] && weights[v * 4 + 1] >= weights[v * 4 + 2]);
            // Only three capsules are used, so the fourth slot stays zero.
            Assert.Equal(0f, weights[v * 4 + 3]);
        }
    }

    [Fact]
    public void SkyGoesFromZenithToGroundWithCloudsAboveAndStarsOnlyAtNight()
    {
        // The sun colour is zero, so the sun adds nothing and the presets below differ only in
        // IsNight or CloudCover.
        LightingPreset Preset(bool night, float cover = 0f) => new()
        {
            ZenithColor = new Vector3(0.1f, 0.2f, 0.5f), HorizonColor = new Vector3(0.6f, 0.7f, 0.8f),
            GroundColor = new Vector3(0.3f, 0.25f, 0.2f), SunColor = Vector3.Zero, SunDirection = Vector3.Up,
            SunGlow = 1f, IsNight = night, CloudCover = cover, CloudColor = Vector3.One,
        };
        var day = Preset(false);
        var night = Preset(true);
        var cloudy = Preset(false, 1f);
        Assert.True(day.ZenithColor.IsEqualApprox(SkyTextureBuilder.SampleSky(Vector3.Up, day)));
        // Vector3.Forward is horizontal, so it samples exactly the horizon colour.
        Assert.True(day.HorizonColor.IsEqualApprox(SkyTextureBuilder.SampleSky(Vector3.Forward, day)));
        // Below the horizon the ground colour is reached within 0.12 of downward tilt.
        Assert.True(day.GroundColor.IsEqualApprox(SkyTextureBuilder.SampleSky(new Vector3(0f, -0.13f, 1f), day)));

        int stars = 0, samples = 0, clouds = 0;
        // 80 rows by 400 columns give 32000 directions, with latitudes from -π/2 up to 39/80 of π.
        for (int row = -40; row < 40; row++)
            for (int col = 0; col < 400; col++)
            {
                float lat = row / 80f * MathF.PI, lon = col / 400f * MathF.Tau;
                var dir = new Vector3(MathF.Cos(lat) * MathF.Sin(lon), MathF.Sin(lat), MathF.Cos(lat) * MathF.Cos(lon));
                // The presets differ only in IsNight, so the test counts any change in red as a
                // star.
                float extra = (SkyTextureBuilder.SampleSky(dir, night) - SkyTextureBuilder.SampleSky(dir, day)).X;
                samples++;
                // Clouds cover only the sky above the horizon.
                if (!SkyTextureBuilder.SampleSky(dir, cloudy).IsEqualApprox(SkyTextureBuilder.SampleSky(dir, day)))
                {
                    clouds++;
                    Assert.True(dir.Y > 0.01f);
                }
                if (extra == 0f) continue;
                stars++;
                // Stars appear only above the horizon and only brighten the sky, by at most 0.75.
                Assert.True(dir.Y > 0f && extra > 0f && extra <= 0.75f);
            }
        // This allows at least one star and at most 1% of the samples, which is 320 of 32000.
        Assert.InRange(stars, 1, samples / 100);
        // Full cover must change more than 5% of the samples, which is over 1600 of 32000.
        Assert.True(clouds > samples / 20);
    }

    [Fact]
    public void KickIsSizedByItsTailAndNormalisedToOnePeak()
    {
        var kick = new DrumKit.KickParams(62, 0.11f, 0.006f, 2600, 0.045f, 0.9f, 1300, 2.4f, 0.25f);
        var (left, right) = DrumKit.RenderKick(kick, 1);

        // The length comes from the sixth parameter alone: 0.9 × 2.2 + 0.4 = 2.38 seconds,
        // converted by ToSamples.
        Assert.Equal(DrumKit.ToSamples(0.9f * 2.2f + 0.4f), left.Length);
        Assert.Equal(left.Length, right.Length);
        float peak = left.Concat(right).Max(MathF.Abs);
        // The louder channel's peak is scaled to 0.95, to four decimals.
        Assert.Equal(0.95f, peak, 4);
        // The tails and echoes are decorrelated per channel.
        Assert.False(left.SequenceEqual(right));
    }

    [Fact]
    public void BiquadFiltersPassTheirBandAndCutTheRest()
    {
        // This runs one second of a sine at 44100 Hz and keeps the peak of the second half only,
        // so the filter's start-up transient is not counted.
        float Gain(BiquadFilter filter, float hz)
        {
            float peak = 0f;
            for (int i = 0; i < 44100; i++)
            {
                float y = filter.Process(MathF.Sin(MathF.Tau * hz * i / 44100f));
                if (i > 22050) peak = MathF.Max(peak, MathF.Abs(y));
            }
            return peak;
        }
        // In the passband the amplitude stays within 5% of the input's 1.
        Assert.InRange(Gain(BiquadFilter.LowPass(500f), 50f), 0.95f, 1.05f);
        Assert.True(Gain(BiquadFilter.LowPass(500f), 8000f) < 0.01f);
        Assert.InRange(Gain(BiquadFilter.HighPass(500f), 8000f), 0.95f, 1.05f);
        Assert.True(Gain(BiquadFilter.HighPass(500f), 50f) < 0.02f);
        Assert.InRange(Gain(BiquadFilter.BandPass(1000f), 1000f), 0.95f, 1.05f);
        // A tone ten times the centre frequency falls below 0.15.
        Assert.True(Gain(BiquadFilter.BandPass(1000f), 10000f) < 0.15f);
    }

    [Fact]
    public void WeaponPresetsFollowWeaponIdOrder()
    {
        var ids = Enum.GetValues<WeaponID>();
        // Presets are indexed by (int)WeaponID, so their count and order must match the enum's.
        Assert.Equal(ids.Length, WeaponStats.Presets.Length);
        for (int i = 0; i < ids.Length; i++) Assert.Equal(ids[i], WeaponStats.Presets[i].WeaponId);

        var m4 = WeaponStats.Presets[(int)WeaponID.M4];
        // These exact values pin the M4's aim-down-sights position.
        Assert.Equal(0f, m4.AdsPos.X);
        Assert.Equal(-0.0875f, m4.AdsPos.Y, 5);
        Assert.Equal(-0.301f, m4.AdsPos.Z, 5);
    }

    [Fact]
    public void SdfPrimitivesAreNegativeInsideAndExactOnSimpleCases()
    {
        // At the centre a sphere's distance is minus its radius.
        Assert.Equal(-0.5f, SdfShapes.SphereDistance(Vector3.Zero, Vector3.Zero, 0.5f), 5);
        Assert.Equal(0.5f, SdfShapes.SphereDistance(Vector3.Right, Vector3.Zero, 0.5f), 5);
        // The face of a box with half-extents of 1 lies at x = 1, one unit from (2, 0, 0).
        Assert.Equal(1f, SdfShapes.RoundedBoxDistance(new Vector3(2, 0, 0), Vector3.Zero, Vector3.One, 0f), 5);
        Assert.Equal(-1f, SdfShapes.RoundedBoxDistance(Vector3.Zero, Vector3.Zero, Vector3.One, 0.2f), 5);
        // Equal radii make the tapered capsule a plain one: segment distance minus the radius.
        var p = new Vector3(0.3f, 0.7f, -0.2f);
        Assert.Equal(SdfShapes.PointSegmentDistance(p, Vector3.Zero, Vector3.Up) - 0.1f,
            SdfShapes.CapsuleDistance(p, Vector3.Zero, Vector3.Up, 0.1f, 0.1f), 4);
        // The point (0, 3, 0) is 2 above the segment's top end, whose radius is 0.5, so the
        // distance is 3 - 1 - 0.5 = 1.5.
        Assert.Equal(1.5f, SdfShapes.CapsuleDistance(new Vector3(0, 3, 0), Vector3.Zero, Vector3.Up, 0.2f, 0.5f), 4);
        // Equal radii make the ellipsoid a sphere of radius 0.75, and 1 - 0.75 = 0.25.
        Assert.Equal(0.25f, SdfShapes.EllipsoidDistance(new Vector3(0, 0, 1), Vector3.Zero, new Vector3(0.75f, 0.75f, 0.75f)), 4);
        // Two equal distances of 1 with a blend of 0.4 are pulled down by 0.4 / 4 = 0.1 to 0.9.
        Assert.Equal(0.9f, SdfShapes.SmoothUnion(1f, 1f, 0.4f), 5);
        // When the gap of 0.8 exceeds the blend of 0.4, the union is the plain minimum.
        Assert.Equal(0.2f, SdfShapes.SmoothUnion(0.2f, 1f, 0.4f), 5);
        Assert.Equal(1.1f, SdfShapes.SmoothIntersection(1f, 1f, 0.4f), 5);
    }

    [Fact]
    public void NoiseTilesOverItsPeriodAndStaysInUnitRange()
    {
        var noise = new NoiseField(11u);
        // This takes six samples, from u = 0.03 to 0.88 in steps of 0.17.
        for (float u = 0.03f; u < 1f; u += 0.17f)
        {
            float v = 1f - u * 0.7f;
            float n = noise.SampleOctaves(u, v, 4, 5);
            Assert.InRange(n, 0f, 1f);
            // Shifting by one unit in u and in v must leave the octave sum unchanged.
            Assert.Equal(n, noise.SampleOctaves(u + 1f, v - 1f, 4, 5), 4);
            // Sample's last two arguments, 5 and 3, match these shifts, so it wraps after 5 in x
            // and after 3 in y.
            Assert.Equal(noise.Sample(u * 5, v * 3, 5, 3), noise.Sample(u * 5 + 5, v * 3 - 3, 5, 3), 4);
            var (d0, id0) = noise.SampleCellular(u, v, 7);
            var (d1, id1) = noise.SampleCellular(u + 1f, v, 7);
            Assert.Equal(d0, d1, 4);
            // The cellular sample repeats both its distance and its cell id one unit to the right.
            Assert.Equal(id0, id1);
        }
        // A different seed must give a different field.
        Assert.NotEqual(noise.SampleOctaves(0.3f, 0.3f, 4, 5), new NoiseField(12u).SampleOctaves(0.3f, 0.3f, 4, 5));
    }
}
