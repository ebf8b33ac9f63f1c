/*
 * Deterministic 2D noise built by hashing integer lattice corners and blending them smoothly.
 * Sample is the single-layer building block; SampleTiled and SampleUnbounded stack reseeded layers
 * of doubling frequency and shrinking weight. SampleCellular returns the distance to the nearest
 * jittered feature point and that point's random id. Nothing is cached, so equal inputs always
 * give equal outputs.
 */
using System;
using System.Runtime.CompilerServices;

namespace App.Avatars;

/// <summary>
///     Seeded, stateless continuous random fields.
/// </summary>
public readonly struct NoiseField(uint seed)
{
    public readonly uint Seed = seed;

    public float Sample(float x, float y, int periodX, int periodY)
    {
        float _x = MathF.Floor(x);
        float _y = MathF.Floor(y);
        int _ix = (int)_x;
        int _iy = (int)_y;

        float _fx = x - _x;
        float _fy = y - _y;
        // Smoothstep weights have zero slope at cell edges, so neighbouring cells join without
        // creases.
        float _ux = _fx * _fx * (3f - (2f * _fx));
        float _uy = _fy * _fy * (3f - (2f * _fy));

        // Corner indices wrap modulo the periods, so the pattern tiles every periodX by periodY
        // lattice units; periods must be positive.
        int _x0 = Hash.PositiveModulo(_ix, periodX);
        int _x1 = Hash.PositiveModulo(_ix + 1, periodX);
        int _y0 = Hash.PositiveModulo(_iy, periodY);
        int _y1 = Hash.PositiveModulo(_iy + 1, periodY);

        float _n00 = Hash.HashUnit(_x0, _y0, this.Seed);
        float _n10 = Hash.HashUnit(_x1, _y0, this.Seed);
        float _n01 = Hash.HashUnit(_x0, _y1, this.Seed);
        float _n11 = Hash.HashUnit(_x1, _y1, this.Seed);
        // Bilinear blend of the four corner values written out term by term; since each corner
        // lies in [0,1], so does the result.
        return _n00 + ((_n10 - _n00) * _ux) + ((_n01 - _n00) * _uy) + ((_n00 - _n10 - _n01 + _n11) * _ux * _uy);
    }


    public float SampleOctaves(float x, float y, int period, int octaves, float persistence = 0.5f) => this.SampleTiled(x, y, period, period, octaves, persistence);

    public float SampleTiled(float x, float y, int periodX, int periodY, int octaves, float persistence = 0.5f)
    {
        float _total = 0f;
        float _amp = 0.5f;
        float _norm = 0f;
        int _px = periodX;
        int _py = periodY;

        // Layer i samples at period times 2^i, so inputs in [0,1) tile at every octave; with
        // persistence 0.5 and two octaves the weights are 0.5 and 0.25, and dividing by their sum
        // 0.75 keeps the result in [0,1].
        for (int _i = 0; _i < octaves; _i++)
        {
            NoiseField _layer = new(this.Seed + (uint)(_i * 101));
            _total += _amp * _layer.Sample(x * _px, y * _py, _px, _py);
            _norm += _amp;
            _amp *= persistence;
            _px *= 2;
            _py *= 2;
        }

        return _total / _norm;
    }


    public float SampleUnbounded(float x, float y, int octaves)
    {
        float _total = 0f;
        float _amp = 0.5f;
        float _norm = 0f;
        float _freq = 1f;

        for (int _i = 0; _i < octaves; _i++)
        {
            NoiseField _layer = new(this.Seed + (uint)(_i * 131));
            // A very large period keeps ordinary coordinates from wrapping, so this field does not
            // visibly repeat.
            _total += _amp * _layer.Sample((x * _freq) + 1000f, (y * _freq) + 1000f, 1048576, 1048576);
            _norm += _amp;
            _amp *= 0.5f;
            _freq *= 2f;
        }

        return _total / _norm;
    }


    public (float distance, float id) SampleCellular(float x, float y, int cells)
    {
        int _period = cells;
        float _x = x * cells;
        float _y = y * cells;
        int _cellX = (int)MathF.Floor(_x);
        int _cellZ = (int)MathF.Floor(_y);

        float _best = 10f;
        float _id = 0f;

        // Only the 3x3 block of cells around the sample is searched; each feature point lies
        // inside its own cell because its jitter is in [0,1].
        for (int _dz = -1; _dz <= 1; _dz++)
        {
            for (int _dx = -1; _dx <= 1; _dx++)
            {
                int _cx = _cellX + _dx;
                int _cz = _cellZ + _dz;
                int _tx = Hash.PositiveModulo(_cx, _period);
                int _tz = Hash.PositiveModulo(_cz, _period);
                float _px = _cx + Hash.HashUnit(_tx, _tz, this.Seed);
                float _py = _cz + Hash.HashUnit(_tx, _tz, this.Seed + 7u);
                float _d = ((_px - _x) * (_px - _x)) + ((_py - _y) * (_py - _y));
                if (_d < _best)
                {
                    _best = _d;
                    _id = Hash.HashUnit(_tx, _tz, this.Seed + 13u);
                }
            }
        }

        return (MathF.Sqrt(_best), _id);
    }
}
