/*
 * Checks the UI animation primitives: a Spring stepped at 60 frames per second, a Tween advanced
 * by time, and the endpoints of the Easing curves. The Spring must approach its target steadily
 * over six frames and land on it exactly after 120 more. Retargeting a Tween to the value it
 * already aims at keeps the current leg running instead of restarting it.
 */
using FentaTec.UI.Animation;

namespace FentaTec.Tests.UI;

/// <summary>The springs and tweens widgets animate with.</summary>
public class UiAnimationTests
{
    [Fact]
    public void SpringClosesOnItsTargetWithoutOvershootAndSettlesOnIt()
    {
        var spring = new Spring(0f, 0.1f) { Target = 1f };
        var previous = 0f;
        for (var frame = 0; frame < 6; frame++)
        {
            spring.Update(1f / 60f);
            // Each step must stay between the previous value and the target, so the value never
            // moves backwards or overshoots.
            Assert.InRange(spring.Value, previous, 1f);
            previous = spring.Value;
        }
        // After six frames, or 0.1 seconds, the value is past 10% of the way but short of 95%.
        Assert.InRange(spring.Value, 0.1f, 0.95f);

        for (var frame = 0; frame < 120; frame++)
            spring.Update(1f / 60f);
        // Two more seconds of updates must land it exactly on 1, not merely near it.
        Assert.Equal(1f, spring.Value);
    }

    [Fact]
    public void TweenEasesOverItsDurationAndKeepsItsLegWhenRetargetedToTheSameValue()
    {
        var tween = new Tween(0f, 1f, Ease.InQuad);
        tween.Retarget(10f);
        // Half of the one-second duration: InQuad gives 0.5² = 0.25, and 0.25 × 10 = 2.5.
        tween.Update(0.5f);
        // Half the time along an ease-in quadratic is a quarter of the way.
        Assert.Equal(2.5f, tween.Value, 4);
        Assert.False(tween.IsComplete);

        // The elapsed 0.5 seconds are kept, so a further 0.5 seconds completes the leg at exactly
        // 10.
        tween.Retarget(10f);
        tween.Update(0.5f);
        Assert.True(tween.IsComplete);
        Assert.Equal(10f, tween.Value);
    }

    [Theory]
    [InlineData(Ease.Linear)]
    [InlineData(Ease.InOutCubic)]
    [InlineData(Ease.OutQuint)]
    [InlineData(Ease.OutBack)]
    [InlineData(Ease.InExponential)]
    [InlineData(Ease.Snappy)]
    public void EveryCurveRunsFromZeroToOne(Ease ease)
    {
        // Each curve must give 0 and 1 at its ends within four decimal places.
        Assert.Equal(0f, Easing.Evaluate(ease, 0f), 4);
        Assert.Equal(1f, Easing.Evaluate(ease, 1f), 4);
        // Progress outside 0..1 is clamped.
        Assert.Equal(1f, Easing.Evaluate(ease, 3f), 4);
    }
}
