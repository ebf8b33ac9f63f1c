/*
 * A deterministic xorshift generator. NextFloat maps the top 24 state bits to [0, 1), and each
 * helper uses exactly one step.
 */
using System.Collections.Generic;

namespace App.Avatars;

public sealed class XorShiftRandom
{
    public ulong State;

    /// <summary>
    /// The multiply spreads the seed, and OR 1 keeps the state non-zero, because xorshift never
    /// leaves zero.
    /// </summary>
    public XorShiftRandom(ulong seed) { State = (seed * 11400714819323198485UL) | 1UL; }

    public float NextFloat()
    {
        State ^= State << 13;
        State ^= State >> 7;
        State ^= State << 17;
        return (float)(State >> 40) / 16777216f;
    }

    public float NextRange(float min, float max) => min + (max - min) * NextFloat();

    /// <summary>
    /// Both bounds are inclusive: (0, 2) truncates NextFloat * 3 to 0, 1 or 2.
    /// </summary>
    public int NextInt(int min, int max) => min + (int)(NextFloat() * (max - min + 1)) % (max - min + 1);

    /// <summary>
    /// An empty list throws, because the modulo divides by zero.
    /// </summary>
    public T PickRandom<T>(IList<T> items) => items[(int)(NextFloat() * items.Count) % items.Count];
}
