/*
 * The death track's pieces: the keyframe DeathKey (a time, the pose reached then, and the ease of the
 * segment that ends at it), the four kinds of death Humanoid.Die picks from, and the eases.
 */
namespace App.Avatars;

/// <summary>One key of a death track: a time in seconds, the pose reached then, and the ease
/// that shapes the segment ending at this key.</summary>
public struct DeathKey
{
    /// <summary>Seconds since death.</summary>
    public float Time;
    /// <summary>The pose reached at Time.</summary>
    public ViewPose Pose;
    /// <summary>Ease of the segment from the previous key to this one.</summary>
    public EaseKind Ease;
}

/// <summary>How a body falls; picked from the hit zone and a roll.</summary>
public enum DeathKind { KneeCollapse, FallBack, Crumple, Faceplant }

/// <summary>Easing of one death-track segment: linear, quadratic in, quadratic out, or both.</summary>
public enum EaseKind { Linear, InQ, OutQ, InOut }
