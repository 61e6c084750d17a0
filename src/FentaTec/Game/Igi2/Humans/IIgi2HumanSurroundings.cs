using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The body's view of its world: the level, the sound stage, the screen and the
/// other actors. Sibling of <see cref="IIgi2HumanAnimation"/>. A shim backs seams
/// with real LevelGame/SoundStage; elsewhere the defaults hold.
/// </summary>
public interface IIgi2HumanSurroundings
{
    /// <summary>Whether the body fits lying flat where it is.</summary>
    bool FitsLyingFlat();

    /// <summary>Tells the level the body has landed.</summary>
    void SendLandingEvent();

    /// <summary>
    /// Read each frame as a property, so implementations should keep it cheap.
    /// </summary>
    bool IsOnElevator { get; }
    /// <summary>
    /// The depth is only meaningful when the method returns true.
    /// </summary>
    bool IsUnderWater(out float depth);

    /// <summary>Spawns the wake a wading body leaves, sized by how fast it is
    /// moving.</summary>
    void StirWater(bool isRunning);

    /// <summary>The level's collision query.</summary>
    IIgi2CollisionQuery? Collision { get; }

    /// <summary>The displacement a conveyor under the body's footing applies, or
    /// null when there is nothing to push it along.</summary>
    Vector3f? PushOnConveyor(IWorldCollider? ground, WorldIntersection footing);

    /// <summary>
    /// Resolves the landing-sound name for a contact material.
    /// </summary>
    string LandingSound(int material);

    /// <summary>Plays a named UI/feedback sound outside the 3D footstep pool.</summary>
    void PlaySound(string name);

    /// <summary>
    /// Shows a transient status message on the HUD.
    /// </summary>
    void ShowStatusMessage(string key);

    /// <summary>
    /// May return null when no sound can be started. Callers keep the instance and update it each
    /// frame until it stops being alive.
    /// </summary>
    IIgi2SoundInstance? StartSound(string name);

    /// <summary>Registers a body with the level's perception. No-op by default.</summary>
    void RegisterDetectable(Igi2Human body) {}

    /// <summary>Throws a grenade. False by default, where no grenade manager
    /// handles it.</summary>
    bool ThrowGrenade(in Igi2GrenadeThrow grenade) => false;

    /// <summary>The listener falloff end of the named sound. <c>null</c> means no
    /// level or table backing.</summary>
    float? SoundFalloffEnd(string name) => null;

    /// <summary>The level's human registry. Empty where no level is loaded.</summary>
    IReadOnlyList<Igi2Human> Humans => Array.Empty<Igi2Human>();

    /// <summary>
    /// The level's activatable-object query around <paramref name="centre"/>.
    /// Empty by default.
    /// </summary>
    IEnumerable<IIgi2Activatable> FindActivatables(Vector3d centre, float radius)
        => Array.Empty<IIgi2Activatable>();

    /// <summary>The level's live object at <paramref name="id"/>, or <c>null</c>.</summary>
    IIgi2Activatable? ActivatableById(int id) => null;

    /// <summary>Finds the level's impact-material entry by index; <c>null</c> when no
    /// level is loaded or the index is out of range.</summary>
    Igi2GameMaterial? Material(int row) => null;

    /// <summary>Whether the game's blood setting is on.</summary>
    bool IsBlood => true;

    /// <summary>The level's particle emitter; <c>null</c> where none is loaded.</summary>
    Igi2Particles? Particles => null;

    /// <summary>Marks a blood stain in the level. No-op by default.</summary>
    void MarkBloodStain(in Igi2BloodStain stain) {}

    /// <summary>Spawns a thrown weapon pickup from the body's hand, torqued at
    /// <paramref name="throwGamma"/>. No-op by default.</summary>
    void ThrowGunPickup(
        Igi2WeaponTypeTask weaponType,
        Vector3d position,
        IReadOnlyList<float> orientation,
        float throwGamma,
        int ammoInClip,
        IReadOnlyList<int> ammoCount,
        bool isThrowShort = true)
    {
    }

    /// <summary>Sends an AI event to the level. No-op by default.</summary>
    void SendAiEvent(in Igi2AiEvent aiEvent) {}

    /// <summary>Plays a sound at a world position. By default it is started like
    /// <see cref="StartSound(string)"/>.</summary>
    IIgi2SoundInstance? PlaySoundAt(string name, Vector3d position) => StartSound(name);
}

/// <summary>A positional sound the body owns and updates each frame.</summary>
public interface IIgi2SoundInstance
{
    /// <summary>False once the sound has been released, which the body clears on.</summary>
    bool IsAlive { get; }

    /// <summary>
    /// Moves the sound to the body's current position. It is called each frame while the sound is
    /// alive.
    /// </summary>
    void MoveToHuman();
    /// <summary>
    /// Releases the sound. After this, IsAlive is expected to read false so the body drops its
    /// reference.
    /// </summary>
    void Delete();

    /// <summary>Sets the sound's base and relative volume. No-op by default.</summary>
    void SetVolumes(float baseVolume, float relativeVolume) {}
}
