using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Tests.Formats;

public class BoneSamplerTests
{
    [Theory]
    [InlineData(80f, false)]
    [InlineData(240f, true)]
    public void RotationHalfWayBetweenKeysIsHalfTheTurn(float time, bool cyclic)
    {
        var identity = new Quaternion32(0, 0, 0, 1);
        var quarterTurn = new Quaternion32(0, 0, MathF.Sin(MathF.PI / 4), MathF.Cos(MathF.PI / 4));
        // Handles equal to their keys make the spline the plain slerp.
        BoneRotationKey[] keys = [new(identity, 0, identity, identity), new(quarterTurn, 160, quarterTurn, quarterTurn)];

        // A cyclic track takes 240 round the 160-long animation to 80.
        Quaternion32 half = BoneRotationSampler.Sample(keys, time, 160, cyclic);

        Assert.Equal(MathF.Sin(MathF.PI / 8), half.Z, 4);
        Assert.Equal(MathF.Cos(MathF.PI / 8), half.W, 4);
    }

    [Fact]
    public void TranslationFollowsTangentsAndHoldsPastTheEnds()
    {
        var velocity = new Vector3f(1, 0, 0);
        BoneTranslationKey[] keys =
        [
            new(new Vector3f(0, 0, 0), 0, velocity, velocity),
            new(new Vector3f(100, 0, 0), 100, velocity, velocity),
        ];

        // A constant velocity that matches the keys gives a straight line at even speed.
        Assert.Equal(25, BoneTrackSampler.Sample(keys, 25).X, 3);
        Assert.Equal(0, BoneTrackSampler.Sample(keys, -10).X);
        Assert.Equal(100, BoneTrackSampler.Sample(keys, 150).X);
    }
}
