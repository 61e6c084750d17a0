/*
 * Each tick, Run advances the explosive and then the fuse, plays the arm sound when the fuse
 * reports arming, triggers the explosive when the fuse asks, and removes the mine from the world
 * once the explosive has exploded. The save writes the explosive state, then the trigger flag, the
 * fuse counters, timing, radius and mode flags. Loading goes through Saved.Read and Apply, which
 * restore only the explosive and the fuse.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A proximity mine that can also be set up for remote detonation.
/// </summary>
public sealed partial class Igi2Mine : IDynamicTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IWeaponHitTarget, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2Notified, ISavedState
{
    public bool Run()
    {
        // A deleted mine stops running without being removed from the world here.
        if (IsDeleted)
        {
            return false;
        }

        _explosive.Run(null);
        var step = _fuse.Run();
        if (step.ArmedNow)
        {
            _world.PlaySoundAt(ArmSound, Position);
        }

        if (step.Explode)
        {
            _explosive.Trigger();
        }

        if (_explosive.IsExploded)
        {
            // Returning false after removal ends the task in the same tick the explosion is seen.
            _world.Remove(this);
            return false;
        }

        return true;
    }

    public bool IsSavedWithParent => true;

    /// <summary>Live and not yet exploded.</summary>
    public bool IsSaved => IsDeleted == false && _explosive.IsExploded == false;

    /// <summary>True once the mine has been deleted: it no longer runs and is not saved.</summary>
    public bool IsDeleted { get; private set; }

    public void Delete()
    {
        IsDeleted = true;
    }

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _explosive.WriteState(writer);
        // The trigger flag is stored as an int and comes back as Flags, where only bit 0 is used.
        writer.Int(IsTriggered ? 1 : 0);
        writer.Int(_fuse.ArmTicks);
        writer.Int(_fuse.CountdownTicks);
        writer.Real(TimeBeforeExplode);
        writer.Real(DetectionRadius);
        writer.Bool(IsArmed);
        // The inverted remote flag is written before the real one, and Read skips it.
        writer.Bool(!IsRemote);
        writer.Bool(IsRemote);
    }

    public void ReadState(StateReader reader)
    {
        var saved = Saved.Read(reader);
        Apply(in saved);
    }

    public void Apply(in Saved saved)
    {
        _explosive.Restore(saved.IsExploded, saved.IsExplode, saved.Damage, saved.Delay);
        // Only bit 0 of Flags reaches the fuse, so a Flags value of 3 restores as true.
        _fuse.Restore(saved.ArmTicks, saved.CountdownTicks, saved.IsArmed, (saved.Flags & 1) != 0);
    }

    public readonly record struct Saved(
        Vector3d Position,
        float[] Frame,
        bool IsExploded,
        bool IsExplode,
        float Damage,
        int Delay,
        int Flags,
        int ArmTicks,
        int CountdownTicks,
        float TimeBeforeExplode,
        float DetectionRadius,
        bool IsArmed,
        bool IsRemote)
    {
        public static Saved Read(StateReader reader)
        {
            ArgumentNullException.ThrowIfNull(reader);
            // Model position and frame precede the mine fields in the stream, and the third value
            // is discarded.
            var (position, frame, _) = Igi2ModelObjState.Read(reader);
            var exploded = reader.Bool();
            var explode = reader.Bool();
            var damage = reader.Real();
            var delay = reader.Int();
            var flags = reader.Int();
            var arm = reader.Int();
            var countdown = reader.Int();
            var timeBefore = reader.Real();
            var radius = reader.Real();
            var armed = reader.Bool();
            _ = reader.Bool();
            var remote = reader.Bool();
            return new Saved(position, frame, exploded, explode, damage, delay, flags, arm, countdown, timeBefore, radius, armed, remote);
        }
    }
}
