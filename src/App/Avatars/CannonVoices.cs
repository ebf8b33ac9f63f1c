/*
 * Builds sound effects entirely in code, as mono or stereo float sample buffers at a fixed 44100
 * Hz. A seeded noise generator feeds chains of stateful biquad filters, which produce noise
 * layers. DrumKit then shapes those layers with envelopes, places them at sample offsets, and sums
 * them with oscillator sweeps. A cannon-style kick is built from a mono core that is soft-clipped
 * before a separate decorrelated tail and echoes are added to each channel, and both channels are
 * then normalized together.
 */
using System;

namespace App.Avatars
{
	/// <summary>
	/// Holds a 64-bit linear congruential state and turns each step into a sample in the range -1
	/// to 1, so the same seed always gives the same noise.
	/// </summary>
	public struct NoiseGenerator
	{
		private ulong state;

		public NoiseGenerator(ulong seed)
		{
			// Advances the state once from the seed, so the first sample is not taken directly
			// from the raw seed.
			state = seed * 6364136223846793005uL + 1442695040888963407uL;
		}

		public float NextSample()
		{
			state = state * 6364136223846793005uL + 1442695040888963407uL;
			// Shifting right by 11 leaves 53 bits, so the cast to long is never negative. The
			// modulo gives 0..2000000, and scaling then maps that to -1..1 in steps of one
			// millionth.
			return (float)((long)(state >> 11) % 2000001L) / 1000000f - 1f;
		}
	}

	/// <summary>
	/// Second-order IIR filter with normalized coefficients and its own two-sample input and output
	/// history. Each audio stream needs its own instance because that history carries over between
	/// calls.
	/// </summary>
	public struct BiquadFilter
	{
		private float b0;

		private float b1;

		private float b2;

		private float a1;

		private float a2;

		private float x1;

		private float x2;

		private float y1;

		private float y2;

		public static BiquadFilter LowPass(float frequency, float q = 0.707f)
		{
			return Create(frequency, q, 0);
		}

		public static BiquadFilter HighPass(float frequency, float q = 0.707f)
		{
			return Create(frequency, q, 1);
		}

		public static BiquadFilter BandPass(float frequency, float q = 1f)
		{
			return Create(frequency, q, 2);
		}

		private static BiquadFilter Create(float frequency, float q, int mode)
		{
			// Clamps the frequency to 20 kHz and uses the hard-coded 44100 Hz rate. For example,
			// 1000 Hz gives omega ≈ 0.1425 rad per sample.
			float omega = 6.2831855f * Math.Min(frequency, 20000f) / 44100f;
			float alpha = MathF.Sin(omega) / (2f * q);
			float cos = MathF.Cos(omega);
			BiquadFilter filter = default(BiquadFilter);
			switch (mode)
			{
			case 0:
				filter.b0 = (1f - cos) / 2f;
				filter.b1 = 1f - cos;
				filter.b2 = (1f - cos) / 2f;
				break;
			case 1:
				filter.b0 = (1f + cos) / 2f;
				filter.b1 = -(1f + cos);
				filter.b2 = (1f + cos) / 2f;
				break;
			default:
				filter.b0 = alpha;
				filter.b1 = 0f;
				filter.b2 = 0f - alpha;
				break;
			}
			// Divides every coefficient by a0 = 1 + alpha, so Process can skip the a0 term.
			float norm = 1f + alpha;
			filter.a1 = -2f * cos;
			filter.a2 = 1f - alpha;
			filter.b0 /= norm;
			filter.b1 /= norm;
			filter.b2 /= norm;
			filter.a1 /= norm;
			filter.a2 /= norm;
			return filter;
		}

		public float Process(float input)
		{
			// Direct form I: the current input plus two past inputs, minus two past outputs.
			float result = b0 * input + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
			x2 = x1;
			x1 = input;
			y2 = y1;
			y1 = result;
			return result;
		}

		public void ProcessBlock(float[] buffer)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				buffer[i] = Process(buffer[i]);
			}
		}
	}

	public static class DrumKit
	{
		public record struct KickParams(float BoomHz, float BoomDecay, float CrackDecay, float BodyLP, float BodyDecay, float Tail, float TailLP, float Drive, float Mech);

		public const float SampleRate = 44100f;

		/// <summary>
		/// Truncates toward zero, so 0.05 s becomes 2205 samples.
		/// </summary>
		public static int ToSamples(float seconds)
		{
			return (int)(seconds * 44100f);
		}

		public static float[] WhiteNoise(int length, ulong seed)
		{
			NoiseGenerator generator = new NoiseGenerator(seed);
			float[] buffer = new float[length];
			for (int i = 0; i < length; i++)
			{
				buffer[i] = generator.NextSample();
			}
			return buffer;
		}

		/// <summary>
		/// Each filter runs over the whole buffer in array order, so the filters act as a series
		/// chain.
		/// </summary>
		public static float[] FilteredNoise(int length, ulong seed, params BiquadFilter[] filters)
		{
			float[] buffer = WhiteNoise(length, seed);
			foreach (BiquadFilter filter in filters)
			{
				filter.ProcessBlock(buffer);
			}
			return buffer;
		}

		/// <summary>
		/// Adds the source starting at the given offset and silently drops any sample that would
		/// land outside the target, so overruns and negative offsets are clipped instead of
		/// throwing.
		/// </summary>
		public static void MixInto(float[] target, float[] source, int offset, float gain = 1f)
		{
			for (int i = 0; i < source.Length; i++)
			{
				int index = i + offset;
				if (index >= 0 && index < target.Length)
				{
					target[index] += source[i] * gain;
				}
			}
		}

		/// <summary>
		/// Silences everything before the delay. After that it applies a linear rise over the
		/// attack time multiplied by an exponential decay. With an attack of 0.0002 s, the rise
		/// reaches full level after about 9 samples.
		/// </summary>
		public static void ApplyEnvelope(float[] buffer, float attack, float decay, float delay = 0f)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				float time = (float)i / 44100f - delay;
				if (time < 0f)
				{
					buffer[i] = 0f;
					continue;
				}
				float rise = ((attack > 0f) ? Math.Min(1f, time / attack) : 1f);
				buffer[i] *= rise * MathF.Exp(-time / decay);
			}
		}

		public static float[] GenerateSweep(int length, float startHz, float endHz, float sweepTime, float decay, float attack = 0.0005f)
		{
			float[] buffer = new float[length];
			float phase = 0f;
			for (int i = 0; i < length; i++)
			{
				float time = (float)i / 44100f;
				// Glides exponentially from startHz toward endHz with time constant sweepTime. The
				// phase is accumulated rather than computed from time, so the waveform has no
				// jumps as the frequency changes.
				float frequency = endHz + (startHz - endHz) * MathF.Exp(-time / sweepTime);
				phase += 6.2831855f * frequency / 44100f;
				buffer[i] = MathF.Sin(phase) * Math.Min(1f, time / attack) * MathF.Exp(-time / decay);
			}
			return buffer;
		}

		public static void Normalize(float[] buffer, float peak = 0.95f)
		{
			float max = 0f;
			foreach (float sample in buffer)
			{
				max = Math.Max(max, Math.Abs(sample));
			}
			// An all-zero buffer is left unchanged, which avoids dividing by zero.
			if (max > 0f)
			{
				for (int i = 0; i < buffer.Length; i++)
				{
					buffer[i] *= peak / max;
				}
			}
		}

		public static void SoftClip(float[] buffer, float drive)
		{
			float scale = MathF.Tanh(drive);
			for (int i = 0; i < buffer.Length; i++)
			{
				// Dividing by tanh(drive) keeps an input of ±1 at exactly ±1 while compressing
				// smaller values toward it.
				buffer[i] = MathF.Tanh(buffer[i] * drive) / scale;
			}
		}

		public static (float[], float[]) RenderKick(KickParams kick, ulong seed)
		{
			// Sizes the output to fit the longest layer, the tail of Tail*2 seconds, plus room for
			// the echoes. With Tail = 1, the output is 2.6 s, or 114660 samples.
			int length = ToSamples(kick.Tail * 2.2f + 0.4f);
			float[] mix = new float[length];
			float[] crack = FilteredNoise(ToSamples(0.05f), seed, BiquadFilter.HighPass(1800f), BiquadFilter.HighPass(1200f));
			ApplyEnvelope(crack, 0.0002f, kick.CrackDecay);
			MixInto(mix, crack, 0);
			float[] body = FilteredNoise(ToSamples(0.4f), seed + 1, BiquadFilter.LowPass(kick.BodyLP), BiquadFilter.HighPass(120f));
			ApplyEnvelope(body, 0.0006f, kick.BodyDecay);
			MixInto(mix, body, 0, 1.6f);
			// A sine that falls from three times BoomHz to BoomHz. After 12 ms it is at about 1.74
			// × BoomHz.
			float[] boom = GenerateSweep(ToSamples(0.6f), kick.BoomHz * 3f, kick.BoomHz, 0.012f, kick.BoomDecay);
			MixInto(mix, boom, 0, 1.3f);
			if (kick.Mech > 0f)
			{
				float[] mech = FilteredNoise(ToSamples(0.05f), seed + 2, BiquadFilter.BandPass(3200f, 4f));
				ApplyEnvelope(mech, 0.0003f, 0.008f);
				// The mechanical click starts 45 ms in, after the crack has mostly died away.
				MixInto(mix, mech, ToSamples(0.045f), kick.Mech);
			}
			// Only the mono core is clipped. The tail and echoes added later are left undistorted.
			SoftClip(mix, kick.Drive);
			float[] left = (float[])mix.Clone();
			float[] right = (float[])mix.Clone();
			for (int channel = 0; channel < 2; channel++)
			{
				// Uses a different seed for each layer and channel, so the left and right tails
				// are uncorrelated noise and the sound has stereo width.
				float[] tail = FilteredNoise(ToSamples(kick.Tail * 2f), seed + 10 + (ulong)channel, BiquadFilter.LowPass(kick.TailLP), BiquadFilter.HighPass(90f));
				ApplyEnvelope(tail, 0.03f, kick.Tail * 0.45f, 0.012f);
				float[] echo = FilteredNoise(ToSamples(0.25f), seed + 20 + (ulong)channel, BiquadFilter.LowPass(kick.BodyLP * 0.7f));
				ApplyEnvelope(echo, 0.001f, 0.05f);
				// The echo times differ slightly between channels, which spreads the echoes across
				// the stereo field.
				float[] echoTimes = ((channel == 0) ? new float[4] { 0.11f, 0.24f, 0.43f, 0.7f } : new float[4] { 0.13f, 0.27f, 0.39f, 0.76f });
				float[] echoGains = new float[4] { 0.32f, 0.2f, 0.12f, 0.07f };
				float[] target = ((channel == 0) ? left : right);
				MixInto(target, tail, 0, 0.35f);
				for (int j = 0; j < 4; j++)
				{
					MixInto(target, echo, ToSamples(echoTimes[j]), echoGains[j]);
				}
			}
			// Both channels share one peak, so normalizing to 0.95 keeps their relative balance.
			float peak = 0f;
			for (int i = 0; i < length; i++)
			{
				peak = Math.Max(peak, Math.Max(Math.Abs(left[i]), Math.Abs(right[i])));
			}
			if (peak > 0f)
			{
				for (int i = 0; i < length; i++)
				{
					left[i] *= 0.95f / peak;
					right[i] *= 0.95f / peak;
				}
			}
			return (left, right);
		}

		public static float[] GenerateHat(int length, float frequency, float decay, ulong seed, float tone = 0.5f)
		{
			float[] buffer = FilteredNoise(length, seed, BiquadFilter.BandPass(frequency, 2.5f));
			ApplyEnvelope(buffer, 0.0002f, decay);
			// With the start and end frequency equal, the sweep becomes a steady sine at 1.3 ×
			// frequency. It lasts twice as long as the noise, and tone sets its level.
			float[] ring = GenerateSweep(length, frequency * 1.3f, frequency * 1.3f, 1f, decay * 2f);
			MixInto(buffer, ring, 0, tone * 0.3f);
			return buffer;
		}

		public static float[] GenerateBurst(float duration, float frequency, ulong seed)
		{
			float[] buffer = FilteredNoise(ToSamples(duration), seed, BiquadFilter.BandPass(frequency, 1.2f));
			for (int i = 0; i < buffer.Length; i++)
			{
				float position = (float)i / (float)buffer.Length;
				// The half-sine window starts and ends at zero, so the burst has no clicks. It
				// also halves the peak level.
				buffer[i] *= MathF.Sin(position * 3.1415927f) * 0.5f;
			}
			return buffer;
		}

		/// <summary>
		/// Each event is a tuple of start time in seconds, samples and gain. The summed result is
		/// then normalized to a peak of 0.8.
		/// </summary>
		public static float[] MixEvents(float duration, params (float, float[], float)[] events)
		{
			float[] buffer = new float[ToSamples(duration)];
			foreach (var (time, samples, weight) in events)
			{
				MixInto(buffer, samples, ToSamples(time), weight);
			}
			Normalize(buffer, 0.8f);
			return buffer;
		}
	}
}
