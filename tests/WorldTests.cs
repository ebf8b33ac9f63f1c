// The round's engine-free parts: death tracks, hit zones of a bot's body parts, and wall splitting around openings.
using System.Collections.Generic;
using App.Avatars;
using Godot;
using Xunit;
using Strings = AppHost.StringTable;

namespace ShootAndDestroy.Tests;

public class WorldTests
{
    [Fact]
    public void DeathTrackStartsAtPoseLandsLinearAndMirrorsBySide()
    {
        var start = ViewPose.Default;
        List<DeathKey> right = Humanoid.BuildDeathTrack(DeathKind.FallBack, start, 1f, false);
        List<DeathKey> left = Humanoid.BuildDeathTrack(DeathKind.FallBack, start, -1f, true);

        Assert.Equal(0f, right[0].Time);
        Assert.Equal(start.HeadPosition, right[0].Pose.HeadPosition);
        // Landing key (third from the end) is Linear at 0.8 s; the track settles with InOut at 1.12 s.
        Assert.Equal(0.8f, right[right.Count - 3].Time);
        Assert.Equal(EaseKind.Linear, right[right.Count - 3].Ease);
        Assert.Equal(EaseKind.InOut, right[^1].Ease);
        Assert.Equal(1.12f, right[^1].Time);
        // Keys only change what they list, so the settle key keeps the earlier keys' other values.
        Assert.Equal(right[^2].Pose.LeftHandOffset, right[^1].Pose.LeftHandOffset);
        // side mirrors the fall; heavy stretches the first backward reach by 1.5.
        Assert.Equal(0.7f, right[^1].Pose.RightHandPosition.Y, 5);
        Assert.Equal(-0.7f, left[^1].Pose.RightHandPosition.Y, 5);
        Assert.Equal(-0.45f, right[1].Pose.LeftHandPosition.X, 5);
        Assert.Equal(-0.675f, left[1].Pose.LeftHandPosition.X, 5);

        List<DeathKey> crumple = Humanoid.BuildDeathTrack(DeathKind.Crumple, start, 1f, false);
        Assert.Equal(0.76f, crumple[crumple.Count - 3].Time);
        Assert.Equal(1.38f, crumple[^1].Pose.BodyPosition.Z, 5);
    }

    [Fact]
    public void BodyPartNamesMapToHitZones()
    {
        Assert.Equal(Zone.Head, Humanoid.ZoneForBone(Strings.aR()));
        Assert.Equal(Zone.Head, Humanoid.ZoneForBone(Strings.aq()));
        Assert.Equal(Zone.Torso, Humanoid.ZoneForBone(Strings.aQ()));
        Assert.Equal(Zone.Torso, Humanoid.ZoneForBone(Strings.aP()));
        Assert.Equal(Zone.Limb, Humanoid.ZoneForBone(Strings.aS()));
        Assert.Equal(Zone.Limb, Humanoid.ZoneForBone(Strings.@as()));
    }

    [Fact]
    public void WallSplitsAroundDoorAndWindowBands()
    {
        var segments = World.WorldBuilder.SplitWallSegments(10f, 3f, new List<BoundsRect> { new(1f, 2f, 0.9f, 2.1f) });
        Assert.Equal(new List<(float, float, float, float)> { (-5f, 0f, 0f, 3f), (0f, 2f, 0f, 0.9f), (0f, 2f, 2.1f, 3f), (2f, 5f, 0f, 3f) }, segments);

        // An opening past the end is clamped 0.25 inside it; a door reaching the top leaves no band above.
        segments = World.WorldBuilder.SplitWallSegments(10f, 3f, new List<BoundsRect> { new(5f, 2f, 0f, 3f) });
        Assert.Equal(new List<(float, float, float, float)> { (-5f, 4f, 0f, 3f), (4.75f, 5f, 0f, 3f) }, segments);

        Assert.Equal(new List<(float, float, float, float)> { (-2f, 2f, 0f, 3f) }, World.WorldBuilder.SplitWallSegments(4f, 3f, new List<BoundsRect>()));
    }
}
