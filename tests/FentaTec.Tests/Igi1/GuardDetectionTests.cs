using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A guard's brain as the soldier simulation ticks it: it sweeps the player with its view cone,
/// and one it sees it takes as its target and goes into the fight with.
/// </summary>
public sealed class GuardDetectionTests
{
    private const double Metre = 4096.0;

    private static Igi1HumanAi Guard()
    {
        var guard = new Igi1HumanAi(graph: null, position: default, facing: 0f, phase: 0, seed: 7);
        // A 90° wide, 60° tall cone reaching 40 m, as a guard script sets it.
        guard.Vision.Primary = AiViewCone.DefaultPrimary
            .WithAlphaInDegrees(45).WithGammaInDegrees(30).WithLengthInMetres(40);
        return guard;
    }

    /// <summary>A point <paramref name="metres"/> along the guard's eye axis (negative: behind him).</summary>
    private static Vector3d Along(Igi1HumanAi guard, double metres)
    {
        Vector3d eye = guard.EyePosition();
        // The eye axis is the orientation's second column (+Y at zero yaw), as the vision sweep reads it.
        Vector3f axis = guard.CurrentEyeOrientation.Column2;
        return new Vector3d(eye.X + axis.X * metres * Metre, eye.Y + axis.Y * metres * Metre, eye.Z + axis.Z * metres * Metre);
    }

    private static void Run(Igi1HumanAi guard, Vector3d player, int ticks)
    {
        for (int tick = 1; tick <= ticks; tick++)
            guard.Tick(tick, player, 0);
    }

    [Fact]
    public void A_player_in_front_of_the_guard_is_seen_and_fought()
    {
        var guard = Guard();
        Run(guard, Along(guard, 15), 12);

        Assert.True(guard.SeesPlayer);
        Assert.True(guard.HasCombatRecord);
        Assert.Equal(AiSoldierActivity.Engaging, guard.Activity);
        Assert.True(guard.TargetIsPlayer);
    }

    [Theory]
    [InlineData(-15.0)] // behind him
    [InlineData(60.0)]  // in front, past the cone's reach
    public void A_player_outside_the_cone_goes_unseen(double metres)
    {
        var guard = Guard();
        Run(guard, Along(guard, metres), 12);

        Assert.False(guard.SeesPlayer);
        Assert.False(guard.HasCombatRecord);
        Assert.NotEqual(AiSoldierActivity.Engaging, guard.Activity);
    }

    [Fact]
    public void A_wall_between_them_hides_the_player()
    {
        var guard = Guard();
        // The sight line the soldier simulation hands in: every probe meets a wall.
        guard.SetLineOfSight((_, _, _) => false);
        Run(guard, Along(guard, 15), 12);

        Assert.False(guard.SeesPlayer);
        Assert.False(guard.HasCombatRecord);
    }

    [Fact]
    public void A_see_through_surface_between_them_leaves_the_sight_clear()
    {
        // One surface of global material 2, which does not block sight, stands 5 m along a 10 m line.
        bool Cast(Vector3d from, Vector3d to, out WorldRayHit hit)
        {
            hit = new WorldRayHit(new Vector3d(0, 5 * Metre, 0), new Vector3f(0, -1, 0), 5 * Metre - from.Y, Material: 2);
            return from.Y < 5 * Metre;
        }

        Assert.True(SoldierSightQueries.HasLineOfSight(Cast, default, new Vector3d(0, 10 * Metre, 0)));
    }
}
