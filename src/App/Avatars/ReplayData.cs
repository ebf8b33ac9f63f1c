/*
 * Plain data holders for a recording: each Keyframe carries a timestamp, the spectated body's pose
 * and weapon, and one PlayerSnapshot per other participant.
 */
using Godot;

namespace App.Avatars;

/// <summary>One recorded moment of the match: the spectated body's pose and
/// the poses of every other participant.</summary>
public sealed class Keyframe
{
    public float Time;
    public Vector3 Position;
    public float Yaw;
    public bool Grounded;
    public int ModelIndex;
    public float Cadence;
    public Vector3 AimPoint;
    public PlayerSnapshot[] Players;
}

/// <summary>Pose of one body in a keyframe, keyed by player id. Equality
/// is structural.</summary>
public readonly record struct PlayerSnapshot(int Id, Vector3 Position, float Yaw, bool Alive, float Crouch)
{
    /// <summary>Takes the pose of a bot: its seed as id, ground position, heading, life and crouch.</summary>
    public PlayerSnapshot(Humanoid h) : this(h.Seed, h.GroundPosition, h.Heading, h.IsAlive, h.CrouchBlend) { }
}
