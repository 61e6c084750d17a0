/*
 * Runs one remote player for each delayed tick, either by replaying its queued input frames or by
 * following a state the server replicated. RunDelayed picks the path. The input path fills the
 * shared 63-float frame from the command buffer and passes it to the human's update. The puppet
 * path clears that frame, brings the locomotion state in line with the target, updates the human,
 * and then overwrites position, speed and angles from the target before rebuilding the body.
 */
using System;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;

namespace FentaTec.Game.Igi2.Multiplayer;

public sealed class Igi2NetworkHuman
{
    /// <summary>
    /// One buffer is reused every tick and is also exposed through Frame. Its size of 63 matches
    /// the first argument the command buffer is built with.
    /// </summary>
    private readonly float[] _frame = new float[63];

    public UserCommandBuffer Commands { get; } = new(63, 64);

    internal Igi2NetworkHuman(
        Igi2HumanPlayer human,
        Igi2PlayerWeapons? weapons,
        Igi2CollisionWorld world)
    {
        this.Human = human;
        this.Weapons = weapons;
        this.World = world;
    }

    public Igi2HumanPlayer Human { get; }
    public Igi2PlayerWeapons? Weapons { get; }
    public ReadOnlySpan<float> Frame => this._frame;
    internal Igi2CollisionWorld World { get; }

    /// <summary>
    ///     The replicated state this puppet follows.  Null - the normal case -
    ///     leaves its queued input frames to play out.
    /// </summary>
    public ReplicatedHuman? PuppetTarget { get; set; }

    internal void RunDelayed(long tick)
    {
        // A set target takes priority, so queued commands are left in the buffer while the player
        // is a puppet.
        if (this.PuppetTarget is { } target)
        {
            this.RunPuppet(tick, target);
            return;
        }

        // Fills the frame in place before Update reads it.
        this.Commands.TakeOrRepeat(this._frame);
        this.Human.View.RunZoom();
        // The tick is truncated to int, so values above int.MaxValue wrap.
        this.Human.Ticks = (int)tick;
        this.Human.Update(this._frame);
        this.Human.RunDelayed();
    }

    /// <summary>
    ///     Steps this player to the latest state the server replicated about it.
    /// </summary>
    private void RunPuppet(long tick, in ReplicatedHuman target)
    {
        // Cleared so Update sees an all-zero input frame rather than whatever the last command
        // left in it.
        Array.Clear(this._frame);
        // The state is entered only when it differs, so a steady state is not re-entered on every
        // tick.
        if (this.Human.Locomotion.CurrentState != target.State)
        {
            this.Human.Locomotion.Enter((int)target.State, this.Human);
        }

        this.Human.Ticks = (int)tick;
        this.Human.Update(this._frame);

        // These writes come after Update, so the replicated values replace anything the update
        // moved this tick.
        this.Human.Position = target.Position.ToVector();
        this.Human.Speed = target.Velocity;
        this.Human.Gamma = Quantize.AngleFromBits(target.Yaw);
        this.Human.IdealGamma = this.Human.Gamma;
        this.Human.View.Pitch = Quantize.AngleFromBits(target.Pitch);
        // The body and view body are rebuilt from the pose just written, with view animation left
        // unchanged.
        this.Human.UpdateBody();
        this.Human.UpdateViewBody(updateAnimation: false);
    }
}
