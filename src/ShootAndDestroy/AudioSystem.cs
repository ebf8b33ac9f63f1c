/*
 * Synthesizes every game sound at start-up into in-memory 16-bit stereo WAV streams, then plays
 * them through mixer buses, one per sound category. BuildSounds fills a map from clip key to a
 * list of variants by calling DrumKit generators and AddClip, which converts the float samples
 * through CreateStream. BuildExtraSounds appends more clips at the end of the same call.
 * Initialize must run first: it builds the sounds once, creates or reuses one bus per Bus value,
 * attaches a fixed pool of players to each bus, applies volumes from the game settings and starts
 * the looping ambience. PlayClip then picks a random variant and the next player in that bus's
 * round-robin pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Godot;

namespace ShootAndDestroy;

public partial class AudioSystem : Node
{
    /// <summary>
    /// Maps each clip key to all of its variants. Repeated AddClip calls with one key grow the
    /// list, and PlayClip picks among the variants at random.
    /// </summary>
    private readonly Dictionary<string, List<AudioStreamWav>> sounds = new();
    /// <summary>
    /// Players for each bus, filled once by Initialize. The pool size fixes how many sounds of a
    /// category can overlap before the least recently started one is cut off.
    /// </summary>
    private readonly Dictionary<Bus, List<AudioStreamPlayer>> pools = new();
    /// <summary>
    /// Next round-robin slot for each bus. PlayClip takes it modulo the pool size, so the counter
    /// itself only ever grows.
    /// </summary>
    private readonly Dictionary<Bus, int> counters = new();
    /// <summary>
    /// Full bus names (prefix plus enum name), recorded by Initialize.
    /// </summary>
    private readonly Dictionary<Bus, string> buses = new();
    public static AudioSystem Instance;
    /// <summary>
    /// Set at the end of the pool setup in Initialize. PlayClip does nothing while it is false, and
    /// a second Initialize call returns at once.
    /// </summary>
    public bool initialized;

    /// <summary>
    /// False until BuildSounds has added at least one variant under the key.
    /// </summary>
    public bool HasClip(string name) => sounds.ContainsKey(name);

    /// <summary>
    /// Converts float samples to 16-bit interleaved stereo. Each value is clamped to [-1, 1] and
    /// scaled by 32767, so 0.5 becomes 16383 after truncation and -1 becomes -32767. With no right
    /// channel the left one is used for both. A shorter right array is padded with silence, and a
    /// longer one is cut to the left array's length. Loops cover the whole clip, with LoopEnd
    /// counting frames, not bytes.
    /// </summary>
    private static AudioStreamWav CreateStream(float[] left, float[] right = null, bool loop = false)
    {
        right ??= left;
        // Four bytes per frame: two channels of two bytes each.
        var count = left.Length; var data = new byte[count * 4];
        for (var i = 0; i < count; i++)
        {
            var l = (short)(Math.Clamp(left[i], -1, 1) * 32767);
            var r = (short)(Math.Clamp(i < right.Length ? right[i] : 0, -1, 1) * 32767);
            // Low byte first, as little-endian 16-bit WAV data expects, with left then right in
            // each frame.
            data[i * 4] = (byte)(l & 0xFF); data[i * 4 + 1] = (byte)((l >> 8) & 0xFF);
            data[i * 4 + 2] = (byte)(r & 0xFF); data[i * 4 + 3] = (byte)((r >> 8) & 0xFF);
        }
        // The 44100 rate matches the 44100f divisor that the code below uses to turn sample
        // indices into seconds.
        var wav = new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, Stereo = true, MixRate = 44100, Data = data };
        if (loop) { wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward; wav.LoopBegin = 0; wav.LoopEnd = count; }
        return wav;
    }

    private void AddClip(string name, float[] left, float[] right = null, bool loop = false)
    {
        // Creates the list on the first variant of a key; later calls only append to it.
        if (!sounds.TryGetValue(name, out var list)) sounds[name] = list = new List<AudioStreamWav>();
        list.Add(CreateStream(left, right, loop));
    }

    /// <summary>
    /// Fills the clip table once. The Count check makes later calls return without rebuilding, and
    /// Initialize relies on that. Every variant is rendered into arrays here, so the whole cost
    /// falls on the first call.
    /// </summary>
    public void BuildSounds()
    {
        if (sounds.Count > 0) return;
        (string, DrumKit.KickParams)[] kicks = {
            (AppHost.StringTable.d(), new DrumKit.KickParams(62, 0.11f, 0.006f, 2600, 0.045f, 0.9f, 1300, 2.4f, 0.25f)),
            (AppHost.StringTable.E(), new DrumKit.KickParams(50, 0.15f, 0.007f, 1800, 0.06f, 1.1f, 1000, 2.8f, 0.30f)),
            (AppHost.StringTable.e(), new DrumKit.KickParams(78, 0.07f, 0.005f, 3400, 0.03f, 0.6f, 1700, 2.0f, 0.45f)),
            (AppHost.StringTable.F(), new DrumKit.KickParams(42, 0.24f, 0.009f, 1500, 0.08f, 1.8f, 800, 3.2f, 0.00f))
        };
        // One seed runs through all kick renders without being reset, stepping by 97 each time.
        // The first kick gets 1, 98 and 195, the second starts at 292, and the last of the twelve
        // renders uses 1068. Reordering the kicks therefore changes every kick's sound.
        var seed = 1UL;
        foreach (var (name, kick) in kicks)
        {
            // Three renders per kick, all stored under the same concatenated key so that PlayClip
            // chooses among them.
            for (var variant = 0; variant < 3; variant++)
            {
                var rendered = DrumKit.RenderKick(kick, seed);
                // Kicks are the only clips stored with separate left and right arrays. Every other
                // clip passes one array, which CreateStream copies to both channels.
                var left = rendered.Item1; var right = rendered.Item2;
                seed += 97;
                AddClip(AppHost.StringTable.f() + name, left, right);
            }
        }
        // These arrays are reused as building blocks in several of the MixEvents clips below.
        var hatShort = DrumKit.GenerateHat(DrumKit.ToSamples(0.06f), 2400, 0.01f, 5, 0.5f);
        var hatMid = DrumKit.GenerateHat(DrumKit.ToSamples(0.08f), 1500, 0.018f, 6, 0.8f);
        var hatLong = DrumKit.GenerateHat(DrumKit.ToSamples(0.10f), 2000, 0.022f, 7, 1);
        var burst = DrumKit.GenerateBurst(0.12f, 2800, 8);
        var hatTiny = DrumKit.GenerateHat(DrumKit.ToSamples(0.05f), 4200, 0.008f, 9, 1);
        AddClip(AppHost.StringTable.G(), DrumKit.MixEvents(2.3f, (0.12f, hatShort, 0.7f), (0.2f, DrumKit.GenerateBurst(0.18f, 1800, 10), 0.6f), (1.05f, hatMid, 1), (1.12f, hatTiny, 0.5f), (1.6f, burst, 0.7f), (1.68f, hatShort, 0.7f), (1.86f, hatLong, 1)));
        AddClip(AppHost.StringTable.g(), DrumKit.MixEvents(2.5f, (0.15f, hatShort, 0.8f), (0.28f, DrumKit.GenerateBurst(0.15f, 1400, 11), 0.7f), (1.1f, hatMid, 1), (1.18f, hatLong, 0.6f), (1.75f, burst, 0.8f), (1.8f, hatShort, 0.6f), (2.0f, hatLong, 1)));
        AddClip(AppHost.StringTable.H(), DrumKit.MixEvents(1.6f, (0.1f, hatShort, 0.8f), (0.18f, DrumKit.GenerateBurst(0.12f, 2000, 12), 0.5f), (0.8f, hatMid, 1), (1.2f, hatLong, 1)));
        // Built as a list because five of its events come from a loop.
        var sequence = new List<(float, float[], float)> { (0.1f, hatShort, 0.8f), (0.25f, burst, 0.6f) };
        // Five fresh hats with seeds 20 to 24 and first tuple values 0.6, 0.96, 1.32, 1.68 and
        // 2.04. Each repeat differs slightly instead of reusing one array.
        for (var k = 0; k < 5; k++) sequence.Add((0.6f + k * 0.36f, DrumKit.GenerateHat(DrumKit.ToSamples(0.06f), 2600, 0.012f, (ulong)(20 + k), 0.7f), 0.8f));
        sequence.Add((2.6f, burst, 0.6f)); sequence.Add((2.75f, hatLong, 1));
        AddClip(AppHost.StringTable.h(), DrumKit.MixEvents(3.1f, sequence.ToArray()));
        AddClip(AppHost.StringTable.I(), DrumKit.MixEvents(0.9f, (0.12f, hatShort, 0.8f), (0.2f, burst, 0.8f), (0.42f, DrumKit.GenerateBurst(0.1f, 2200, 31), 0.7f), (0.55f, hatLong, 1)));
        AddClip(AppHost.StringTable.i(), DrumKit.MixEvents(0.4f, (0f, hatShort, 0.9f), (0.06f, DrumKit.GenerateBurst(0.16f, 1700, 51), 0.5f)));
        AddClip(AppHost.StringTable.J(), DrumKit.MixEvents(0.4f, (0f, DrumKit.GenerateBurst(0.08f, 1600, 52), 0.4f), (0.08f, hatMid, 0.9f), (0.12f, hatLong, 0.5f)));
        AddClip(AppHost.StringTable.j(), DrumKit.MixEvents(0.6f, (0f, burst, 0.8f), (0.14f, DrumKit.GenerateBurst(0.08f, 2400, 53), 0.6f), (0.24f, hatLong, 1)));
        AddClip(AppHost.StringTable.K(), DrumKit.MixEvents(0.15f, (0f, DrumKit.GenerateHat(DrumKit.ToSamples(0.05f), 3000, 0.006f, 40, 0.5f), 1)));
        AddClip(AppHost.StringTable.k(), DrumKit.MixEvents(0.5f, (0f, DrumKit.GenerateBurst(0.25f, 900, 41), 0.5f), (0.3f, hatMid, 0.6f)));
        // Four variants. Each tone is raised by 3 percent per variant, so the 5200 layer reaches
        // 5200 × 1.09 = 5668 at k = 3.
        for (var k = 0; k < 4; k++)
        {
            var ring = new float[DrumKit.ToSamples(0.30f)];
            foreach (var (tone, gain) in new[] { (5200f, 0.5f), (7400f, 0.35f), (9800f, 0.2f) })
            {
                DrumKit.MixInto(ring, DrumKit.GenerateSweep(DrumKit.ToSamples(0.3f), tone * (1 + k * 0.03f), tone * (1 + k * 0.03f), 1, 0.05f, 0.0005f), 0, gain);
                // A second, quieter copy of each tone at 1.01 times the value starts 0.09 s later,
                // at 40 percent of the layer's gain.
                DrumKit.MixInto(ring, DrumKit.GenerateSweep(DrumKit.ToSamples(0.2f), tone * 1.01f, tone * 1.01f, 1, 0.03f, 0.0005f), DrumKit.ToSamples(0.09f), gain * 0.4f);
            }
            DrumKit.Normalize(ring, 0.4f);
            AddClip(AppHost.StringTable.L(), ring);
        }
        // The four variants differ in seeds (50–53 for the body, 60–63 for the snap) and in the
        // band-pass centre, 500 + 120k: 500, 620, 740 and 860.
        for (var k = 0; k < 4; k++)
        {
            var impact = DrumKit.GenerateSweep(DrumKit.ToSamples(0.25f), 180, 70, 0.02f, 0.06f, 0.0005f);
            var body = DrumKit.FilteredNoise(DrumKit.ToSamples(0.20f), (ulong)(50 + k), new[] { BiquadFilter.BandPass(500 + k * 120, 0.9f) });
            DrumKit.ApplyEnvelope(body, 0.001f, 0.035f, 0f);
            DrumKit.MixInto(impact, body, 0, 1.4f);
            var snap = DrumKit.FilteredNoise(DrumKit.ToSamples(0.05f), (ulong)(60 + k), new[] { BiquadFilter.HighPass(2000, 0.707f) });
            DrumKit.ApplyEnvelope(snap, 0.0002f, 0.006f, 0f);
            DrumKit.MixInto(impact, snap, 0, 0.5f);
            DrumKit.Normalize(impact, 0.85f);
            AddClip(AppHost.StringTable.l(), impact);
        }
        for (var k = 0; k < 3; k++)
        {
            var shatter = new float[DrumKit.ToSamples(0.30f)];
            // Five shards with rising centres from 1800 to 3400, each starting 6 ms after the
            // previous one, so the last begins at 24 ms.
            for (var n = 0; n < 5; n++)
            {
                // Seeds are 70 + 10k + n, so the k = 0 shards use 70–74 and the k = 2 shards use
                // 90–94.
                var shard = DrumKit.GenerateHat(DrumKit.ToSamples(0.03f), (float)(1800 + n * 400), 0.004f, (ulong)(70 + k * 10 + n), 0.2f);
                DrumKit.MixInto(shatter, shard, DrumKit.ToSamples(n * 0.006f), 0.8f);
            }
            var knock = DrumKit.GenerateSweep(DrumKit.ToSamples(0.25f), 220, 80, 0.015f, 0.05f, 0.0005f);
            var knockNoise = DrumKit.FilteredNoise(DrumKit.ToSamples(0.15f), (ulong)(80 + k), new[] { BiquadFilter.BandPass(700, 1f) });
            // Exponential decay with a 30 ms time constant. The factor is about 0.37 at 30 ms and
            // about 0.0067 at the buffer's 150 ms end.
            for (var n = 0; n < knockNoise.Length; n++) knockNoise[n] *= MathF.Exp(-n / 44100f / 0.03f);
            DrumKit.MixInto(knock, knockNoise, 0, 1f);
            DrumKit.MixInto(shatter, knock, 0, 1f);
            DrumKit.Normalize(shatter, 0.9f);
            AddClip(AppHost.StringTable.M(), shatter);
        }
        { var beep = DrumKit.GenerateSweep(DrumKit.ToSamples(0.06f), 2100, 2100, 1f, 0.012f, 0.0005f); DrumKit.Normalize(beep, 0.35f); AddClip(AppHost.StringTable.m(), beep); }
        { var blip = DrumKit.GenerateSweep(DrumKit.ToSamples(0.18f), 1300, 900, 0.05f, 0.05f, 0.0005f); DrumKit.MixInto(blip, DrumKit.GenerateSweep(DrumKit.ToSamples(0.18f), 1950, 1950, 1, 0.04f, 0.0005f), DrumKit.ToSamples(0.03f), 0.5f); DrumKit.Normalize(blip, 0.40f); AddClip(AppHost.StringTable.N(), blip); }
        var thud = DrumKit.GenerateSweep(DrumKit.ToSamples(0.4f), 110, 45, 0.03f, 0.09f, 0.0005f);
        { var thump = DrumKit.FilteredNoise(DrumKit.ToSamples(0.35f), 91UL, new[] { BiquadFilter.LowPass(900, 0.707f) }); DrumKit.ApplyEnvelope(thump, 0.002f, 0.06f, 0f); DrumKit.MixInto(thud, thump, 0, 1.5f); }
        DrumKit.Normalize(thud, 0.8f);
        AddClip(AppHost.StringTable.n(), thud);
        for (var k = 0; k < 4; k++)
        {
            var scrape = DrumKit.FilteredNoise(DrumKit.ToSamples(0.25f), (ulong)(100 + k), new[] { BiquadFilter.BandPass(2600, 0.8f) });
            DrumKit.ApplyEnvelope(scrape, 0.0002f, 0.018f, 0f);
            var grit = DrumKit.FilteredNoise(DrumKit.ToSamples(0.25f), (ulong)(110 + k), new[] { BiquadFilter.HighPass(3000, 0.707f) });
            // Each grit sample keeps full weight only where MathHelper.Chance(0.02f) returns true
            // and drops to 0.1 otherwise. It is then faded with a 70 ms time constant, giving
            // sparse spikes over a quiet bed.
            for (var n = 0; n < grit.Length; n++) { var time = n / 44100f; grit[n] *= (MathHelper.Chance(0.02f) ? 1f : 0.1f) * MathF.Exp(-time / 0.07f); }
            DrumKit.MixInto(scrape, grit, DrumKit.ToSamples(0.01f), 0.6f);
            DrumKit.Normalize(scrape, 0.7f);
            AddClip(AppHost.StringTable.O(), scrape);
        }
        for (var k = 0; k < 3; k++)
        {
            var clang = new float[DrumKit.ToSamples(0.50f)];
            foreach (var (tone, gain) in new[] { (1900f, 0.5f), (2750f, 0.4f), (4100f, 0.3f), (5300f, 0.2f) }) DrumKit.MixInto(clang, DrumKit.GenerateSweep(DrumKit.ToSamples(0.5f), tone * (1 + k * 0.05f), tone * (1 + k * 0.05f), 1, 0.12f, 0.0005f), 0, gain);
            var strike = DrumKit.FilteredNoise(DrumKit.ToSamples(0.05f), (ulong)(120 + k), new[] { BiquadFilter.HighPass(2500, 0.707f) });
            DrumKit.ApplyEnvelope(strike, 0.0001f, 0.005f, 0f); DrumKit.MixInto(clang, strike, 0, 1f);
            DrumKit.Normalize(clang, 0.6f);
            AddClip(AppHost.StringTable.o(), clang);
        }
        for (var k = 0; k < 3; k++)
        {
            var hit = DrumKit.FilteredNoise(DrumKit.ToSamples(0.2f), (ulong)(130 + k), new[] { BiquadFilter.BandPass(900, 1.2f) });
            DrumKit.ApplyEnvelope(hit, 0.0003f, 0.03f, 0f);
            DrumKit.MixInto(hit, DrumKit.GenerateSweep(DrumKit.ToSamples(0.15f), 320, 180, 0.02f, 0.03f, 0.0005f), 0, 0.6f);
            DrumKit.Normalize(hit, 0.6f);
            AddClip(AppHost.StringTable.P(), hit);
        }
        for (var k = 0; k < 3; k++)
        {
            var muffled = DrumKit.FilteredNoise(DrumKit.ToSamples(0.3f), (ulong)(140 + k), new[] { BiquadFilter.LowPass(1200, 0.707f) });
            DrumKit.ApplyEnvelope(muffled, 0.001f, 0.05f, 0f);
            DrumKit.Normalize(muffled, 0.55f);
            AddClip(AppHost.StringTable.p(), muffled);
        }
        for (var k = 0; k < 2; k++)
        {
            var whine = DrumKit.GenerateSweep(DrumKit.ToSamples(0.6f), (float)(3400 + k * 500), 1500f, 0.25f, 0.2f, 0.0005f);
            // Tremolo at 28 cycles per second, with the factor swinging between 0.2 and 1.0.
            for (var n = 0; n < whine.Length; n++) whine[n] *= 0.6f + 0.4f * MathF.Sin(n / 44100f * 2 * MathF.PI * 28);
            DrumKit.Normalize(whine, 0.35f);
            AddClip(AppHost.StringTable.Q(), whine);
        }
        // Eight footstep variants, each with its own seeds so that consecutive steps rarely
        // repeat.
        for (var k = 0; k < 8; k++)
        {
            var step = new float[DrumKit.ToSamples(0.22f)];
            var heel = DrumKit.FilteredNoise(DrumKit.ToSamples(0.08f), (ulong)(200 + k), new[] { BiquadFilter.LowPass(520, 0.707f), BiquadFilter.HighPass(70, 0.707f) });
            DrumKit.ApplyEnvelope(heel, 0.003f, 0.018f, 0f); DrumKit.MixInto(step, heel, 0, 0.55f);
            var noise = new NoiseGenerator((ulong)(900 + k * 13));
            // The grain count grows with the variant, from 26 for k = 0 up to 40 for k = 7.
            for (var n = 0; n < 26 + k * 2; n++)
            {
                // Each grain draws four values from noise in a fixed order: start offset, filter
                // seed, high-pass frequency and gain. Adding or moving a draw changes every later
                // grain.
                var offset = MathF.Abs(noise.NextSample()) * 0.11f;
                var grain = DrumKit.FilteredNoise(DrumKit.ToSamples(0.004f), (ulong)(MathF.Abs(noise.NextSample()) * 100000), new[] { BiquadFilter.HighPass(1800 + MathF.Abs(noise.NextSample()) * 2500, 0.707f) });
                DrumKit.ApplyEnvelope(grain, 0.0001f, 0.0008f, 0f);
                // Grains start 8 ms plus their offset into the step. Their gain is damped by
                // exp(-14 × offset), so a grain at a 50 ms offset gets about half the weight of
                // one at the start.
                DrumKit.MixInto(step, grain, DrumKit.ToSamples(0.008f + offset), (0.25f + MathF.Abs(noise.NextSample()) * 0.5f) * MathF.Exp(-offset * 14));
            }
            var rustle = DrumKit.FilteredNoise(DrumKit.ToSamples(0.15f), (ulong)(260 + k), new[] { BiquadFilter.BandPass(2600, 0.7f) });
            DrumKit.ApplyEnvelope(rustle, 0.01f, 0.035f, 0f);
            DrumKit.MixInto(step, rustle, DrumKit.ToSamples(0.01f), 0.22f); DrumKit.Normalize(step, 0.5f);
            AddClip(AppHost.StringTable.q(), step);
        }
        {
            var landing = DrumKit.FilteredNoise(DrumKit.ToSamples(0.3f), 220UL, new[] { BiquadFilter.LowPass(700, 0.707f) });
            DrumKit.ApplyEnvelope(landing, 0.002f, 0.06f, 0f);
            DrumKit.MixInto(landing, DrumKit.GenerateSweep(DrumKit.ToSamples(0.3f), 100, 50, 0.03f, 0.07f, 0.0005f), 0, 1f);
            DrumKit.Normalize(landing, 0.7f);
            AddClip(AppHost.StringTable.R(), landing);

            for (var k = 0; k < 4; k++)
            {
                // The buffer length grows by 50 ms per variant, from 0.95 s to 1.10 s. The exhale,
                // placed at 0.42 s and lasting 0.5 s, ends at 0.92 s, inside even the shortest
                // buffer.
                var breath = new float[DrumKit.ToSamples(0.95f + k * 0.05f)];
                var inhale = DrumKit.FilteredNoise(DrumKit.ToSamples(0.36f), (ulong)(300 + k), new[] { BiquadFilter.BandPass(2300, 1.1f), BiquadFilter.LowPass(4500, 0.707f) });
                // Inhale envelope: a sine hump raised to the power 1.5 for a softer start and end,
                // tilted up toward the end by the 0.6 + 0.4·pos factor.
                for (var n = 0; n < inhale.Length; n++) { var pos = (float)n / inhale.Length; inhale[n] *= MathF.Pow(MathF.Sin(pos * MathF.PI), 1.5f) * (0.6f + 0.4f * pos); }
                var exhale = DrumKit.FilteredNoise(DrumKit.ToSamples(0.5f), (ulong)(310 + k), new[] { BiquadFilter.BandPass(1150, 0.9f), BiquadFilter.LowPass(3000, 0.707f) });
                var voice = DrumKit.GenerateSweep(DrumKit.ToSamples(0.5f), 135 + k * 6, 120, 0.3f, 0.3f, 0.03f);
                // voice and exhale both span ToSamples(0.5), so indexing voice by the exhale
                // position stays in bounds. The voiced part is mixed in at 6 percent before the
                // envelope, which falls to half strength by the end.
                for (var n = 0; n < exhale.Length; n++) { var pos = (float)n / exhale.Length; exhale[n] = (exhale[n] + voice[n] * 0.06f) * MathF.Pow(MathF.Sin(pos * MathF.PI), 0.9f) * (1 - pos * 0.5f); }
                DrumKit.MixInto(breath, inhale, 0, 0.7f);
                DrumKit.MixInto(breath, exhale, DrumKit.ToSamples(0.42f), 1f);
                DrumKit.Normalize(breath, 0.7f);
                AddClip(AppHost.StringTable.r(), breath);
            }
        }
        {
            var ambientLength = DrumKit.ToSamples(12f);
            // One second longer than the loop, so the extra tail can be faded into the loop's
            // start.
            var bed = DrumKit.FilteredNoise(ambientLength + DrumKit.ToSamples(1f), 400UL, new[] { BiquadFilter.LowPass(380, 0.707f), BiquadFilter.LowPass(600, 0.707f) });
            // A slow swell from two sines with 12 s and 4 s periods. The factor stays between 0.2
            // and 1.0, and both periods divide the 12 s loop evenly.
            for (var n = 0; n < bed.Length; n++) { var time = n / 44100f; bed[n] *= 0.6f + 0.25f * MathF.Sin(time * 2f * MathF.PI / 12f) + 0.15f * MathF.Sin(time * 2f * MathF.PI / 4f); }
            var fadeLength = DrumKit.ToSamples(1f);
            var loop = bed.Take(ambientLength).ToArray();
            // Crossfade: at n = 0 the loop's first sample is replaced by the sample right after
            // the loop's end, shifting back to the loop's own content by 1 s. Wrapping from the
            // last sample to the first therefore continues the noise without a click.
            for (var n = 0; n < fadeLength; n++) { var mix = (float)n / fadeLength; loop[n] = loop[n] * mix + bed[ambientLength + n] * (1 - mix); }
            var chirps = new float[ambientLength];
            for (var n = 0; n < 5; n++)
            {
                // Five chirp groups start at 0.6, 2.9, 5.2, 7.5 and 9.8 s, with three chirps 0.15
                // s apart in each. The last group ends near 10.2 s, well inside the 12 s loop.
                var start = DrumKit.ToSamples(n * 2.3f + 0.6f);
                for (var c = 0; c < 3; c++)
                {
                    var chirp = DrumKit.GenerateSweep(DrumKit.ToSamples(0.12f), 4200 + n * 200, 3200, 0.04f, 0.04f, 0.01f);
                    DrumKit.MixInto(chirps, chirp, start + DrumKit.ToSamples(c * 0.15f), 0.04f);
                }
            }
            DrumKit.MixInto(loop, chirps, 0, 1f);
            DrumKit.Normalize(loop, 0.5f);
            // The only clip created with looping. Initialize starts its first variant on the
            // Ambient pool.
            AddClip(AppHost.StringTable.S(), loop, null, true);
            var whoosh = DrumKit.FilteredNoise(DrumKit.ToSamples(0.75f), 690UL, new[] { BiquadFilter.BandPass(900, 0.5f), BiquadFilter.LowPass(3200, 0.707f) });
            // The envelope reaches full level at 4 percent of the length (pos × 25 = 1) and then
            // falls with the square of the remaining time.
            for (var n = 0; n < whoosh.Length; n++) { var pos = (float)n / whoosh.Length; whoosh[n] *= MathF.Min(1, pos * 25) * (1 - pos) * (1 - pos); }
            DrumKit.MixInto(whoosh, DrumKit.GenerateSweep(DrumKit.ToSamples(0.25f), 90, 45, 0.05f, 0.08f, 0.0005f), 0, 0.5f);
            DrumKit.Normalize(whoosh, 0.6f); AddClip(AppHost.StringTable.s(), whoosh);
            var stomp = DrumKit.GenerateSweep(DrumKit.ToSamples(0.6f), 75, 45, 0.03f, 0.05f, 0.0005f);
            DrumKit.MixInto(stomp, DrumKit.GenerateSweep(DrumKit.ToSamples(0.4f), 65, 40, 0.03f, 0.05f, 0.0005f), DrumKit.ToSamples(0.26f), 0.7f);
            DrumKit.Normalize(stomp, 0.8f);
            AddClip(AppHost.StringTable.T(), stomp);
            // Two variants, with seeds 600, 610, 620 and 630 plus n.
            for (var n = 0; n < 2; n++)
            {
                var blast = new float[DrumKit.ToSamples(3.2f)];
                DrumKit.MixInto(blast, DrumKit.GenerateSweep(DrumKit.ToSamples(1.5f), 120, 38, 0.05f, 0.55f, 0.0005f), 0, 1.6f);
                var boom = DrumKit.FilteredNoise(DrumKit.ToSamples(2.5f), (ulong)(600 + n), new[] { BiquadFilter.LowPass(700, 0.707f), BiquadFilter.HighPass(30, 0.707f) });
                DrumKit.ApplyEnvelope(boom, 0.002f, 0.45f, 0f);
                DrumKit.MixInto(blast, boom, 0, 1.8f);
                var crack = DrumKit.FilteredNoise(DrumKit.ToSamples(0.2f), (ulong)(610 + n), new[] { BiquadFilter.HighPass(1500, 0.707f) });
                DrumKit.ApplyEnvelope(crack, 0.0001f, 0.015f, 0f);
                DrumKit.MixInto(blast, crack, 0, 1.2f);
                var debris = DrumKit.FilteredNoise(DrumKit.ToSamples(2.5f), (ulong)(620 + n), new[] { BiquadFilter.BandPass(2500, 0.8f) });
                // System.Random with a fixed seed, so the debris gating pattern is the same on
                // every build.
                var random = new Random(620 + n);
                // About 1 percent of debris samples stay loud and the rest drop to 0.05. The whole
                // layer fades in over 150 ms and decays with a 0.9 s time constant.
                for (var s = 0; s < debris.Length; s++) { var time = s / 44100f; debris[s] *= (random.NextDouble() < 0.01 ? 1f : 0.05f) * MathF.Exp(-time / 0.9f) * MathF.Min(1, time / 0.15f); }
                DrumKit.MixInto(blast, debris, DrumKit.ToSamples(0.1f), 0.5f);
                // The 3 s tail starts at 0.05 s and ends at 3.05 s, inside the 3.2 s buffer.
                var tail = DrumKit.FilteredNoise(DrumKit.ToSamples(3f), (ulong)(630 + n), new[] { BiquadFilter.LowPass(400, 0.707f) });
                DrumKit.ApplyEnvelope(tail, 0.05f, 1f, 0f);
                DrumKit.MixInto(blast, tail, DrumKit.ToSamples(0.05f), 0.6f);
                // Soft clipping runs before Normalize, so the summed layers, which can exceed 1,
                // are shaped first and then scaled to the final level.
                DrumKit.SoftClip(blast, 2.5f);
                DrumKit.Normalize(blast, 0.95f);
                AddClip(AppHost.StringTable.t(), blast);
            }
            AddClip(AppHost.StringTable.U(), DrumKit.MixEvents(0.4f, (0f, DrumKit.GenerateHat(DrumKit.ToSamples(0.05f), 3500, 0.006f, 640, 1f), 1f), (0.12f, DrumKit.GenerateHat(DrumKit.ToSamples(0.08f), 5200, 0.03f, 641, 1.4f), 0.5f)));
            AddClip(AppHost.StringTable.u(), DrumKit.MixEvents(0.3f, (0f, DrumKit.GenerateHat(DrumKit.ToSamples(0.12f), 4400, 0.05f, 642, 1.6f), 1f)));
            // Three variants, with band-pass centres at 1800, 2100 and 2400.
            for (var n = 0; n < 3; n++)
            {
                var swish = DrumKit.FilteredNoise(DrumKit.ToSamples(0.3f), (ulong)(650 + n), new[] { BiquadFilter.BandPass(1800 + n * 300, 1.5f) });
                // A sine hump weighted by 0.3 + pos, so the swish peaks past the middle.
                for (var s = 0; s < swish.Length; s++) { var pos = (float)s / swish.Length; swish[s] *= MathF.Sin(pos * MathF.PI) * (0.3f + pos); }
                DrumKit.Normalize(swish, 0.55f);
                AddClip(AppHost.StringTable.V(), swish);
            }
            var bell = DrumKit.GenerateSweep(DrumKit.ToSamples(0.5f), 1560, 1560, 1f, 0.12f, 0.0005f);
            DrumKit.MixInto(bell, DrumKit.GenerateSweep(DrumKit.ToSamples(0.45f), 2340, 2340, 1f, 0.15f, 0.0005f), DrumKit.ToSamples(0.07f), 0.8f);
            DrumKit.MixInto(bell, DrumKit.GenerateSweep(DrumKit.ToSamples(0.40f), 3120, 3120, 1f, 0.12f, 0.0005f), DrumKit.ToSamples(0.14f), 0.5f);
            DrumKit.Normalize(bell, 0.5f);
            AddClip(AppHost.StringTable.v(), bell);
            AddClip(AppHost.StringTable.W(), DrumKit.MixEvents(0.4f, (0f, DrumKit.GenerateHat(DrumKit.ToSamples(0.06f), 1800, 0.015f, 660, 0.6f), 1f), (0.09f, DrumKit.GenerateHat(DrumKit.ToSamples(0.06f), 1400, 0.02f, 661, 0.8f), 1f), (0.17f, DrumKit.GenerateBurst(0.12f, 2200, 662), 0.6f)));
            AddClip(AppHost.StringTable.w(), DrumKit.MixEvents(0.5f, (0f, DrumKit.GenerateBurst(0.25f, 1500, 670), 0.8f), (0.25f, DrumKit.GenerateHat(DrumKit.ToSamples(0.06f), 2600, 0.01f, 671, 0.5f), 0.8f)));
            var twoTone = DrumKit.GenerateSweep(DrumKit.ToSamples(0.25f), 1900, 1900, 1f, 0.05f, 0.0005f);
            DrumKit.MixInto(twoTone, DrumKit.GenerateSweep(DrumKit.ToSamples(0.2f), 2500, 2500, 1f, 0.04f, 0.0005f), DrumKit.ToSamples(0.09f), 1f);
            DrumKit.Normalize(twoTone, 0.35f);
            AddClip(AppHost.StringTable.X(), twoTone);
            var tick = DrumKit.GenerateSweep(DrumKit.ToSamples(0.05f), 1400, 1100, 0.02f, 0.012f, 0.0005f);
            DrumKit.Normalize(tick, 0.3f);
            AddClip(AppHost.StringTable.x(), tick);
            // The extra clips are built inside the same guarded call, so they are also made only
            // once.
            BuildExtraSounds();
        }
    }

    public void Initialize()
    {
        // The guard makes a second call harmless. Without it, each call would add another full set
        // of players.
        if (initialized) return;
        BuildSounds();
        foreach (Bus bus in Enum.GetValues(typeof(Bus)))
        {
            // Buses are found by name, so an existing bus with this name is reused rather than
            // duplicated.
            var busName = AppHost.StringTable.Y() + bus.ToString();
            var index = AudioServer.GetBusIndex(busName);
            if (index < 0)
            {
                // AddBus(-1) appends, so the new bus takes the last index.
                AudioServer.AddBus(-1);
                index = AudioServer.BusCount - 1;
                AudioServer.SetBusName(index, busName);
                AudioServer.SetBusSend(index, AppHost.StringTable.y());
                // Reverb is attached only when the bus is created here, so a reused bus keeps
                // whatever effects it already has.
                if (bus == Bus.Gun || bus == Bus.Hit)
                {
                    var reverb = new AudioEffectReverb { RoomSize = 0.55f, Damping = 0.5f, Wet = 0.1f, Dry = 1f };
                    AudioServer.AddBusEffect(index, reverb);
                }
            }
            buses[bus] = busName;
            // Pool sizes set how many sounds of a category can overlap: 26 gun voices, 18 hit, 4
            // footstep, 2 breath, 1 ambient, and 3 for UI and any other value.
            var voices = bus switch { Bus.Gun => 26, Bus.Hit => 18, Bus.Foot => 4, Bus.Breath => 2, Bus.Ambient => 1, _ => 3 };
            var list = new List<AudioStreamPlayer>();
            for (var x = 0; x < voices; x++)
            {
                var player = new AudioStreamPlayer { Bus = busName };
                // Players become children of this node, so they live in the scene tree and are
                // freed with it.
                AddChild(player);
                list.Add(player);
            }
            pools[bus] = list;
            counters[bus] = 0;
        }
        initialized = true;
        // Runs after every bus exists, because ApplyBusVolumes skips any bus name it cannot find.
        ApplyBusVolumes();
        if (sounds.TryGetValue(AppHost.StringTable.S(), out var ambience))
        {
            // The Ambient pool has one player, so any PlayClip call on Bus.Ambient replaces this
            // looping stream.
            var p = pools[Bus.Ambient][0];
            p.Stream = ambience[0];
            p.Play(0f);
        }
    }

    /// <summary>
    /// Converts linear gain to decibels: 1 gives 0 dB and 0.5 gives about -6 dB. At 0.0001 the
    /// formula itself yields -80, so the cutoff joins the curve without a jump and avoids taking
    /// the log of zero.
    /// </summary>
    private static float ToDecibels(double volume) => volume <= 0.0001 ? -80f : (float)(20 * Math.Log10(volume));

    /// <summary>
    /// Can be called again whenever settings change. Bus 0 is the engine's master bus and takes the
    /// master volume.
    /// </summary>
    public void ApplyBusVolumes()
    {
        var settings = global::Engine.GameSettings.Instance;
        AudioServer.SetBusVolumeDb(0, ToDecibels(settings.MasterVolume));
        var dictionary = new Dictionary<Bus, double>
        {
            [Bus.Gun] = settings.GunVolume,
            [Bus.Hit] = settings.HitVolume,
            [Bus.Foot] = settings.FootstepVolume,
            [Bus.Breath] = settings.BreathVolume,
            [Bus.Ambient] = settings.AmbientVolume,
            [Bus.UI] = settings.UiVolume
        };
        foreach (var (bus, volume) in dictionary)
        {
            // Looks each bus up by name on every call instead of caching indices, so it follows
            // any reordering of buses.
            var index = AudioServer.GetBusIndex(AppHost.StringTable.Y() + bus.ToString());
            if (index >= 0) AudioServer.SetBusVolumeDb(index, ToDecibels(volume));
        }
    }

    /// <summary>
    /// Plays one random variant of a clip. Unknown keys, missing pools and calls made before
    /// Initialize are ignored without error.
    /// </summary>
    public void PlayClip(string name, Bus bus, float volume = 1f)
    {
        if (!initialized || !sounds.TryGetValue(name, out var clips) || !pools.TryGetValue(bus, out var players) || players.Count == 0) return;
        // The variant index comes from MathHelper.RandomInt called with the number of variants.
        var clip = clips[MathHelper.RandomInt(clips.Count)];
        var counter = counters[bus];
        // Round-robin voice stealing: with 26 gun players, the 27th call lands on player 0 and
        // cuts off whatever it was playing, and counter 27 maps to player 1.
        var player = players[counter % players.Count];
        counters[bus] = counter + 1;
        // Stop comes before swapping the stream so the voice restarts cleanly. The volume is
        // linear and converted, so 0.5 plays about 6 dB quieter.
        player.Stop(); player.Stream = clip; player.VolumeDb = ToDecibels(volume); player.Play(0f);
    }

    /// <summary>
    /// Builds the remaining one-shot clips, one variant each, with the same generators. It is only
    /// called from the end of BuildSounds.
    /// </summary>
    private void BuildExtraSounds()
    {
        // Used only to turn click and beep start times in seconds into sample offsets.
        var rate = 44100f;
        var zap = DrumKit.GenerateSweep(SampleCount(0.22f), 2400, 260, 0.12f, 0.09f, 0.0005f);
        MixInto(zap, DrumKit.GenerateSweep(SampleCount(0.22f), 4800, 520, 0.12f, 0.05f, 0.0005f), 0.4f);
        DrumKit.Normalize(zap, 0.7f);
        AddClip(AppHost.StringTable.Z(), zap);
        var rumble = DrumKit.FilteredNoise(SampleCount(0.60f), 41UL, new[] { BiquadFilter.LowPass(900, 0.707f), BiquadFilter.HighPass(80, 0.707f) });
        DrumKit.ApplyEnvelope(rumble, 0.02f, 0.22f, 0f);
        MixInto(rumble, DrumKit.GenerateSweep(SampleCount(0.40f), 70, 38, 0.2f, 0.16f, 0.0005f), 0.9f);
        DrumKit.Normalize(rumble, 0.75f);
        AddClip(AppHost.StringTable.z(), rumble);
        var chimeHigh = new float[SampleCount(0.7f)];
        foreach (var (tone, gain) in new[] { (2093f, 1f), (3136f, 0.7f), (4699f, 0.5f), (6272f, 0.3f) }) MixInto(chimeHigh, DrumKit.GenerateSweep(SampleCount(0.7f), tone, tone, 1, 0.22f, 0.0005f), gain);
        DrumKit.Normalize(chimeHigh, 0.45f);
        AddClip(AppHost.StringTable.aA(), chimeHigh);
        var chimeLow = new float[SampleCount(0.7f)];
        foreach (var (tone, gain) in new[] { (880f, 1f), (1397f, 0.6f), (2217f, 0.45f), (3520f, 0.25f) }) MixInto(chimeLow, DrumKit.GenerateSweep(SampleCount(0.7f), tone, tone * 0.99f, 1, 0.25f, 0.0005f), gain);
        DrumKit.Normalize(chimeLow, 0.5f);
        AddClip(AppHost.StringTable.aa(), chimeLow);
        var drop = DrumKit.GenerateSweep(SampleCount(0.55f), 140, 32, 0.35f, 0.25f, 0.0005f);
        var dropNoise = DrumKit.FilteredNoise(SampleCount(0.25f), 77UL, new[] { BiquadFilter.BandPass(1800, 2f) });
        for (var n = 0; n < dropNoise.Length; n++) dropNoise[n] *= n / (float)dropNoise.Length;
        DrumKit.MixInto(drop, dropNoise, 0, 0.5f);
        DrumKit.Normalize(drop, 0.8f);
        AddClip(AppHost.StringTable.aB(), drop);
        var hissHat = DrumKit.GenerateHat(SampleCount(0.05f), 5200, 0.006f, 51, 0.5f);
        var hissNoise = DrumKit.FilteredNoise(SampleCount(0.40f), 52UL, new[] { BiquadFilter.BandPass(7000, 3f) });
        DrumKit.ApplyEnvelope(hissNoise, 0.005f, 0.12f, 0f);
        // Sized to the longer of the two parts so neither is cut. The hat is copied in as it is,
        // then the noise is added on top.
        var hiss = new float[Math.Max(hissHat.Length, hissNoise.Length)];
        Array.Copy(hissHat, hiss, hissHat.Length);
        DrumKit.MixInto(hiss, hissNoise, 0, 0.8f);
        DrumKit.Normalize(hiss, 0.55f);
        AddClip(AppHost.StringTable.ab(), hiss);
        var clicks = new float[SampleCount(0.35f)];
        var clickRandom = new XorShiftRandom(61UL);
        // Six clicks 45 ms apart. The click for c = 5 starts at 9922 samples, about 0.225 s, and
        // each click lasts 60 ms, inside the 0.35 s buffer.
        for (var c = 0; c < 6; c++)
        {
            var pitch = clickRandom.NextRange(300f, 950f);
            DrumKit.MixInto(clicks, DrumKit.GenerateSweep(SampleCount(0.06f), pitch, pitch * 1.6f, 0.05f, 0.02f, 0.0005f), (int)(c * 0.045f * rate), 0.8f);
        }
        DrumKit.Normalize(clicks, 0.5f);
        AddClip(AppHost.StringTable.aC(), clicks);
        var crackle = DrumKit.WhiteNoise(SampleCount(0.35f), 71UL);
        var crackleRandom = new XorShiftRandom(72UL);
        var level = 1f;
        for (var s = 0; s < crackle.Length; s++)
        {
            // The level is redrawn every 220 samples, about 5 ms at 44100 Hz. It is 1 when the
            // draw exceeds 0.55 and 0.1 otherwise, which chops the noise into bursts.
            if (s % 220 == 0) level = crackleRandom.NextFloat() > 0.55f ? 1f : 0.1f;
            crackle[s] *= level;
        }
        DrumKit.ApplyEnvelope(crackle, 0.001f, 0.1f, 0f);
        MixInto(crackle, DrumKit.FilteredNoise(SampleCount(0.35f), 73UL, new[] { BiquadFilter.LowPass(160, 0.707f) }), 1.2f);
        DrumKit.Normalize(crackle, 0.65f);
        AddClip(AppHost.StringTable.ac(), crackle);
        var tap = DrumKit.GenerateHat(SampleCount(0.06f), 3200, 0.01f, 81, 0.6f);
        DrumKit.Normalize(tap, 0.4f);
        AddClip(AppHost.StringTable.aD(), tap);
        var dualTone = DrumKit.GenerateSweep(SampleCount(0.50f), 1568, 1568, 1f, 0.15f, 0.0005f);
        DrumKit.MixInto(dualTone, DrumKit.GenerateSweep(SampleCount(0.40f), 2349, 2349, 1, 0.12f, 0.0005f), SampleCount(0.07f), 0.7f);
        DrumKit.Normalize(dualTone, 0.4f);
        AddClip(AppHost.StringTable.ad(), dualTone);
        var buzz = DrumKit.GenerateSweep(SampleCount(0.12f), 1760, 440, 0.08f, 0.05f, 0.0005f);
        // A gain of 4 followed by a hard clip at ±0.6; zero samples stay zero.
        for (var s = 0; s < buzz.Length; s++) buzz[s] = buzz[s] > 0 ? MathF.Min(buzz[s] * 4, 0.6f) : MathF.Max(buzz[s] * 4, -0.6f);
        DrumKit.Normalize(buzz, 0.35f);
        AddClip(AppHost.StringTable.aE(), buzz);
        var growl = new float[SampleCount(0.30f)];
        // Six layers with the second and third arguments scaled by the harmonic number and gain
        // 1/harmonic. The third layer uses 255 and 210 at one third strength.
        for (var harmonic = 1; harmonic <= 6; harmonic++) MixInto(growl, DrumKit.GenerateSweep(SampleCount(0.3f), 85 * harmonic, 70 * harmonic, 0.25f, 0.1f, 0.0005f), 1f / harmonic);
        DrumKit.SoftClip(growl, 2.5f);
        DrumKit.Normalize(growl, 0.55f);
        AddClip(AppHost.StringTable.ae(), growl);
        var descend = DrumKit.GenerateSweep(SampleCount(0.18f), 3200, 900, 0.06f, 0.05f, 0.0005f);
        // Four short blips at 25 ms spacing, using 5200 − 600c: 5200, 4600, 4000 and 3400.
        for (var c = 0; c < 4; c++) DrumKit.MixInto(descend, DrumKit.GenerateSweep(SampleCount(0.03f), 5200 - c * 600, 5200 - c * 600, 1, 0.012f, 0.0005f), SampleCount(0.025f * c), 0.35f);
        DrumKit.Normalize(descend, 0.5f);
        AddClip(AppHost.StringTable.aF(), descend);
        var sparkle = new float[SampleCount(0.8f)];
        foreach (var (tone, gain) in new[] { (1319f, 1f), (1976f, 0.7f), (2637f, 0.5f), (3951f, 0.35f), (5274f, 0.2f) }) MixInto(sparkle, DrumKit.GenerateSweep(SampleCount(0.8f), tone, tone * 1.003f, 1, 0.3f, 0.0005f), gain);
        DrumKit.Normalize(sparkle, 0.42f);
        AddClip(AppHost.StringTable.af(), sparkle);
        var rise = DrumKit.GenerateSweep(SampleCount(0.4f), 180, 1400, 0.25f, 0.14f, 0.0005f);
        var riseNoise = DrumKit.FilteredNoise(SampleCount(0.4f), 91UL, new[] { BiquadFilter.BandPass(4200, 4f) });
        DrumKit.ApplyEnvelope(riseNoise, 0.01f, 0.1f, 0f);
        DrumKit.MixInto(rise, riseNoise, 0, 0.6f);
        DrumKit.Normalize(rise, 0.55f);
        AddClip(AppHost.StringTable.aG(), rise);
        var ding = new float[SampleCount(0.9f)];
        foreach (var (tone, gain) in new[] { (523f, 1f), (1046f, 0.5f), (1567f, 0.35f), (2637f, 0.2f) }) MixInto(ding, DrumKit.GenerateSweep(SampleCount(0.9f), tone, tone, 1, 0.34f, 0.0005f), gain);
        MixInto(ding, DrumKit.GenerateHat(SampleCount(0.05f), 2600, 0.008f, 93, 0.5f), 0.5f);
        DrumKit.Normalize(ding, 0.48f);
        AddClip(AppHost.StringTable.ag(), ding);
        var beeps = new float[SampleCount(0.25f)];
        var beepRandom = new XorShiftRandom(95UL);
        // Seven blips every 32 ms. The last starts at 8467 samples, about 0.192 s, and ends near
        // 0.222 s, inside the 0.25 s buffer.
        for (var c = 0; c < 7; c++)
        {
            var pitch = beepRandom.NextRange(400f, 3000f);
            var beep = DrumKit.GenerateSweep(SampleCount(0.03f), pitch, pitch, 1, 0.02f, 0.0005f);
            // Squared off to ±0.5. Zero samples fall to -0.5, since only positive values map to
            // +0.5.
            for (var s = 0; s < beep.Length; s++) beep[s] = beep[s] > 0 ? 0.5f : -0.5f;
            DrumKit.MixInto(beeps, beep, (int)(c * 0.032f * rate), 0.7f);
        }
        DrumKit.Normalize(beeps, 0.35f);
        AddClip(AppHost.StringTable.aH(), beeps);
        var powerDown = DrumKit.GenerateSweep(SampleCount(0.45f), 900, 120, 0.3f, 0.15f, 0.0005f);
        var hum = DrumKit.WhiteNoise(SampleCount(0.45f), 97UL);
        // Amplitude-modulated at 120 cycles per second, with the factor swinging between 0 and 1.
        for (var s = 0; s < hum.Length; s++) hum[s] *= 0.5f + 0.5f * MathF.Sin(s / rate * 2f * MathF.PI * 120f);
        DrumKit.ApplyEnvelope(hum, 0.005f, 0.12f, 0f);
        DrumKit.MixInto(powerDown, hum, 0, 0.5f);
        DrumKit.Normalize(powerDown, 0.6f);
        AddClip(AppHost.StringTable.ah(), powerDown);
    }

    /// <summary>
    /// Shared helper, so callers outside this class use the same conversion from seconds to
    /// samples.
    /// </summary>
    internal static int SampleCount(float seconds) => DrumKit.ToSamples(seconds);

    /// <summary>
    /// Mixes from the first sample of target by calling DrumKit.MixInto with a start offset of 0.
    /// </summary>
    internal static void MixInto(float[] target, float[] source, float gain) => DrumKit.MixInto(target, source, 0, gain);
}
