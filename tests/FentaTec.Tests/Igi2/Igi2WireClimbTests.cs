using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;

namespace FentaTec.Tests.Igi2;

/// <summary>The title-2 player on a wire: Forward climbs it a step and starts the wire's drag sound.</summary>
public sealed class Igi2WireClimbTests
{
    [Fact]
    public void APlayerOnAWireClimbsAStepAndStartsItsDragSound()
    {
        var surroundings = new Igi2ExplosionTests.QuietSurroundings();
        var player = new Igi2HumanPlayer(new Igi2NoWeaponControl(),
            new Igi2HumanAnimation(null, null, Igi2PlayerStateAnimations.Table, () => []), surroundings);
        // The state a grabbed wire puts the player in.
        player.Locomotion.Enter((int)Igi2ClimbLocomotionState.ClimbWire, player);
        Vector3d before = player.Position;

        float[] forward = new float[Igi2HumanChannels.Count];
        forward[(int)Igi2HumanChannel.MoveForwards] = 1f;
        player.Channels.Accept(forward);
        player.Locomotion.Tick(player);

        Assert.Equal(["wire_drag_1"], surroundings.Started);
        Assert.NotEqual(before, player.Position);
    }
}
