/*
 * The death track's pieces: the keyframe G (a time, the pose reached then, and the ease of the
 * segment that ends at it), the four kinds of death Humanoid.Die picks from, and the eases.
 */
namespace App.Avatars;

/// <summary>One key of a death track: time A in seconds, pose atk, and the ease atl that shapes
/// the segment ending at this key.</summary>
public struct G
{
    /// <summary>Seconds since death.</summary>
    public float A;
    /// <summary>The pose reached at time A.</summary>
    public ViewPose atk;
    /// <summary>Ease of the segment from the previous key to this one.</summary>
    public EaseKind atl;
}

/// <summary>How a body falls; picked from the hit zone and a roll.</summary>
public enum DeathKind { KneeCollapse, FallBack, Crumple, Faceplant }

/// <summary>Easing of one death-track segment: linear, quadratic in, quadratic out, or both.</summary>
public enum EaseKind { Linear, InQ, OutQ, InOut }
