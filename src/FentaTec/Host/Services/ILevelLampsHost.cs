using FentaTec.Core.Graphics;
using FentaTec.Engine.Audio;
using FentaTec.Game.World;

namespace FentaTec.Host.Services;

/// <summary>
/// The host as the lamps subsystem consumes it: sun state, the level scene,
/// collision and sound.
/// Plain reads so the lamps class is steppable without a window.
/// </summary>
internal interface ILevelLampsHost
{
    GlobalIllumination Gi { get; }
    Camera3D Eye { get; }
    ObjectCollisionIndex Solids { get; }
    /// <summary>
    /// Nullable, so the lamps code has to run without effect walls as well as with them.
    /// </summary>
    WorldRayCast? EffectWalls { get; }
    /// <summary>
    /// Also nullable. A level without a shelter field must still light its lamps.
    /// </summary>
    ShelterHeightField? Shelter { get; }
    bool SunPinned { get; }
    TimeOfDayLighting TimeOfDay { get; }
    SoundSystem Sounds { get; }
    bool HasScene { get; }
}
