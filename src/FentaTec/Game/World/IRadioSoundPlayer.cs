/*
 * Plays a sound at a unit position and returns a voice handle for later playing checks and
 * silencing.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public interface IRadioSoundPlayer
{
    object? Play(string sound, Vector3d positionUnits);
    bool IsPlaying(object? voice);
    void Silence(object? voice);
}
