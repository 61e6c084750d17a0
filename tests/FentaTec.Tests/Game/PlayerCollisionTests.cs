using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Tests.Game;

/// <summary>
/// The player's body walking by its animation's root motion over level ground into a wall: the
/// wall sweep stops it short of the wall, and nothing stops it where there is no wall.
/// </summary>
public class PlayerCollisionTests
{
    /// <summary>A flat floor at height zero, for the body's ground settle.</summary>
    private sealed class Floor : IGroundHeightField
    {
        public bool TryGetGround(double x, double y, double z, double aboveUnits, out TerrainGround ground)
        {
            ground = new TerrainGround(0, 0, 0, 1);
            return z + aboveUnits >= 0;
        }

        public bool TryTraceDescent(Vector3d from, Vector3d target, out TerrainGround ground)
        {
            ground = new TerrainGround(0, 0, 0, 1);
            return target.Z <= 0;
        }
    }

    /// <summary>A wall across the way at <paramref name="x"/>, facing back toward smaller x.</summary>
    private static WorldRayCast WallAt(double x) => (Vector3d origin, Vector3d end, out WorldRayHit hit) =>
    {
        hit = default;
        if (origin.X > x == end.X > x) return false;
        double t = (x - origin.X) / (end.X - origin.X);
        var at = new Vector3d(x, origin.Y + (end.Y - origin.Y) * t, origin.Z + (end.Z - origin.Z) * t);
        double length = Math.Sqrt(Math.Pow(end.X - origin.X, 2) + Math.Pow(end.Y - origin.Y, 2) + Math.Pow(end.Z - origin.Z, 2));
        hit = new WorldRayHit(at, new Vector3f(-1, 0, 0), length * t);
        return true;
    };

    private static PlayerBody WalkEast(WorldRayCast? walls, int ticks)
    {
        var body = new PlayerBody { Position = default, Yaw = MathF.PI / 2f, Walls = walls };
        body.ComeToRest();
        var floor = new Floor();
        for (int tick = 0; tick < ticks; tick++)
        {
            // A walk step of the body animation: 120 units forward a tick.
            body.Tick(new PlayerCommand(1f, 0f, 0f, 0f, Run: false, Crouch: false, Jump: false), floor, new Vector3f(0f, 120f, 0f));
        }

        return body;
    }

    [Fact]
    public void WalkingIntoAWallStopsShortOfItWhileOpenGroundLetsTheBodyOn()
    {
        PlayerBody open = WalkEast(null, 60);
        PlayerBody blocked = WalkEast(WallAt(4096), 60);

        Assert.True(open.Position.X > 8192, $"open ground: {open.Position}");
        Assert.True(blocked.Position.X < 4096, $"walled: {blocked.Position}");
        Assert.True(blocked.Position.X > 2048, $"walled: {blocked.Position}");
        Assert.True(blocked.TouchedWall);
        Assert.True(blocked.IsGrounded);
        Assert.Equal(0, blocked.Position.Z, 3);
    }

    [Fact]
    public void AJumpAfterGettingOffALadderKeepsRising()
    {
        var body = new PlayerBody { Position = default };
        body.ComeToRest();
        var floor = new Floor();
        var stand = new PlayerCommand(0f, 0f, 0f, 0f, Run: false, Crouch: false, Jump: false);
        body.BeginLadderTraversal();
        body.EndLadderTraversal();
        // The handoff tick lands the body on the floor; the jump then leaves it.
        body.Tick(stand, floor, default);
        Assert.True(body.IsGrounded);
        body.Tick(stand with { Jump = true }, floor, default);
        double takeOff = body.Position.Z;
        body.Tick(stand, floor, default);

        Assert.True(body.Position.Z > takeOff, $"after take-off at {takeOff}: {body.Position}");
    }

    [Fact]
    public void A_charge_planted_straight_along_Y_faces_as_one_planted_just_off_that_axis()
    {
        var charge = new WorldInteraction(null!, InteractionActivateType.PlaceExplosive, default, default, Matrix3f.Identity, 0f, 0, "",
            null!, false, null!, default, default, false, default, default);

        Assert.Equal(charge.PlantPose(new Vector3d(1, 4096, 0), null).Facing, charge.PlantPose(new Vector3d(0, 4096, 0), null).Facing, 3);
    }
}
