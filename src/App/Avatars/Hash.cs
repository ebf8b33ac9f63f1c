/*
 * Integer hashing that turns a lattice coordinate pair and a seed into pseudo-random bits, unit
 * floats or wrapped indices for the noise code.
 */
using System.Runtime.CompilerServices;

namespace App.Avatars;

/// <summary>
///     Stateless integer lattice hashes.
/// </summary>
public static class Hash
{
    public static uint HashCombine(int x, int y, uint seed)
    {
        long ad = x * -1918454973L;
        int ae = (int)ad;
        int af = ae ^ y * -669632447 ^ (int)seed * -887442657;
        int _a = (af ^ (af >>> 15)) * 739982445;
        int _b = (_a ^ (_a >>> 12)) * 695872825;
        int _c = _b ^ (_b >>> 15);
        return (uint)_c;
    }

    /// <summary>
    /// Keeps the low 24 bits, giving evenly spaced values from 0 to 1 inclusive.
    /// </summary>
    public static float HashUnit(int x, int y, uint seed) => (HashCombine(x, y, seed) & 16777215u) / 16777215f;


    public static int PositiveModulo(int value, int modulus)
    {
        // The % result keeps the sign of value, so -1 mod 4 gives -1 and is raised to 3.
        int r = value % modulus;
        return r < 0 ? r + modulus : r;
    }
}
