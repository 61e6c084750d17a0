/*
 * Saves and restores a security camera's lens as one fixed-length record. WriteState puts the
 * model pose, turning angles and delay, damage, track timeout and explode flag in a set order,
 * filling further slots with constants. ReadState reads the same slots in the same order, keeping
 * only the orientation from the pose and discarding the constant slots. Both methods must change
 * together, since a slot added, dropped or moved on one side shifts every later value on the
 * other.
 */
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// A placed security camera with a stand and a turning lens; it can be
/// detected, hit and blown up.
/// </summary>
public sealed partial class Igi2SecurityCameraTask : Igi2Task,
    ISavedState,
    IIgi2PlacedTask,
    IAiDetectable,
    IIgi2WeaponHitTarget,
    IWeaponHitTarget,
    IIgi2ExplosionTarget,
    IExplosionHitTarget,
    IIgi2PartMover
{
    /// <summary>Saved state of the lens: pose, turning, damage and
    /// tracking, padded with the fixed values of the retail layout.</summary>
    private sealed class LensState : ISavedState
    {
        private readonly Lens _lens;

        public LensState(Lens lens) => _lens = lens;

        public void WriteState(StateWriter writer)
        {
            Igi2ModelObjState.Write(writer, _lens.Position, _lens.Frame, true);
            writer.Real(_lens.Alpha);
            writer.Real(_lens.Gamma);
            writer.Real(_lens.IdealGamma);
            writer.Int(_lens.GammaDelay);
            writer.Int(_lens.RotateDirection);
            writer.Real(_lens.Damage);
            writer.Real(_lens.MaxDamage);
            // A constant slot, read back and dropped in ReadState.
            writer.Int(1);
            writer.Int(_lens.TrackTimeout);
            writer.Bool(_lens.IsExplode);
            // Five constant slots close the record and are read and dropped the same way.
            writer.Int(0);
            writer.Int(0);
            writer.Bool(false);
            writer.Bool(false);
            writer.Int(0);
        }

        public void ReadState(StateReader reader)
        {
            // Only the orientation is applied; the saved position is read past but not restored.
            _lens.Frame = Igi2ModelObjState.Read(reader).Orientation;
            _lens.Alpha = reader.Real();
            _lens.Gamma = reader.Real();
            _lens.IdealGamma = reader.Real();
            _lens.GammaDelay = reader.Int();
            _lens.RotateDirection = reader.Int();
            _lens.Damage = reader.Real();
            _lens.MaxDamage = reader.Real();
            reader.Int();
            _lens.TrackTimeout = reader.Int();
            _lens.IsExplode = reader.Bool();
            reader.Int();
            reader.Int();
            reader.Bool();
            reader.Bool();
            reader.Int();
        }
    }
}
