
namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// What a weapon asks of the world while it acts — the one surface through which the shot
/// machine speaks. The machine is pure: what a shot <em>does</em> is not allowed to reach it.
///
/// The shot calls:
/// <list type="bullet">
/// <item><description><see cref="CreateProjectile"/> ← <c>CreateProjectile</c>, the machine's
/// only way to put the <em>next</em> world-state change forward in time;</description></item>
/// <item><description><see cref="SendAiEvent"/> ← <c>WeaponObject_SendAIEvent</c>, announcing
/// the shot to whoever hears it;</description></item>
/// <item><description><see cref="MuzzleFlash"/> ← <c>CWeaponObject::MuzzleFlash</c>, in the
/// frame the shot was fired.</description></item>
/// </list>
/// <para>Plus the ones that are not shots: <see cref="EjectCasing"/> (<c>EjectCartridge</c>) and
/// the sound calls. They are in the seam because the machine is the only thing that knows
/// <em>when</em> they happen; <see cref="Igi2NoWeaponEffects"/> drops them.</para>
///
/// <para>The view calls are the first-person view's surface, carried here only so one seam
/// answers for every weapon's side effects.</para>
/// </summary>
public interface IIgi2WeaponEffects
{
    /// <summary>
    /// Puts the next world-state change forward in time — a shot through its flight, or a
    /// grenade through its fuse (<c>WeaponObject_CreateProjectile</c>). Whether there is a
    /// flight is the weapon type's flags, <see cref="Igi2WeaponObjectFlags.HasProjectile"/>.
    /// </summary>
    void CreateProjectile(in Igi2ProjectileLaunch launch);

    /// <summary>
    /// Broadcasts a shot as an AI weapon event (<c>WeaponObject_SendAIEvent</c>), into the
    /// queue actors arm their head tasks from. Transient: an unheard shot dies with the frame.
    /// </summary>
    void SendAiEvent(in Igi2WeaponAiEvent aiEvent);

    /// <summary>
    /// Draws the muzzle flash for one weapon object, in the frame the shot was fired
    /// (<c>CWeaponObject::MuzzleFlash</c>).
    /// </summary>
    void MuzzleFlash(int weaponObject, string sprite, float size);

    /// <summary>
    /// Spawns the hulk a spent round leaves behind (<c>EjectCartridge</c> →
    /// <c>CreateHulk</c>). The machine is where the throw angle and the spin are decided,
    /// so it is where the call is made.
    /// </summary>
    void EjectCasing(in Igi2CasingEjection casing);

    /// <summary>
    /// Starts a weapon sound (<c>WeaponObject_PlaySound</c> →
    /// <c>CWeaponObject::PlayWeaponSound</c>). The slot names the channel
    /// (<c>CWeaponObject::eWeaponSoundSlot</c>).
    /// </summary>
    void PlaySound(int slot, string sound, bool looped);

    /// <summary>
    /// Opens a sound sequence (<c>WeaponObject_ClearSoundSequence</c>; one sequence per
    /// weapon object).
    /// </summary>
    void ClearSoundSequence();

    /// <summary>
    /// Queues one step of the sequence (<c>WeaponObject_AddSound</c>), played
    /// <paramref name="timeToPlay"/> seconds from when the sequence is maintained
    /// (<c>CWeaponObject::AddSoundCommand</c>).
    /// </summary>
    void AddSoundToSequence(string sound, float timeToPlay);

    /// <summary>
    /// Advances the sequence (<c>WeaponObject_MaintainClearSequence</c> →
    /// <c>CWeaponObject::MaintainSoundSequence</c>): the steps whose time has come play, and
    /// the finished ones fall away.
    /// </summary>
    void MaintainSoundSequence();

    /// <summary>
    /// Swaps the first-person view for the weapon's zoom overlay
    /// (<c>WeaponObject_CreateOverlay</c> → <c>ActivateOverlay</c>).
    /// </summary>
    void ShowOverlay(Igi2ZoomTask zoom);

    /// <summary>Puts the first-person view back (<c>RemoveOverlay</c>).</summary>
    void RemoveOverlay();

    /// <summary>
    /// Plays a first-person or effect sound (<c>WeaponObject_PlayViewSound</c>,
    /// <c>PlayFxSound</c>).
    /// </summary>
    void PlayViewSound(string sound);

    /// <summary>
    /// Silences the weapon's sound channels (<c>WeaponObject_StopAllSounds</c> →
    /// <c>StopSlotSound</c>), as the carrying body dies. An interface member with an empty
    /// default, so implementations need not carry it.
    /// </summary>
    void StopAllSounds()
    {
    }
}

/// <summary>
/// A seam with nothing behind it — the default for scenarios, fixtures and headless runs,
/// which want the machine's <em>state</em> traces and have no world to ask. Every side
/// effect is dropped, which is exactly what makes the machine testable.
/// </summary>
public sealed class Igi2NoWeaponEffects : IIgi2WeaponEffects
{
    /// <inheritdoc />
    public void CreateProjectile(in Igi2ProjectileLaunch launch) { }

    /// <inheritdoc />
    public void SendAiEvent(in Igi2WeaponAiEvent aiEvent) { }

    /// <inheritdoc />
    public void MuzzleFlash(int weaponObject, string sprite, float size) { }

    /// <inheritdoc />
    public void EjectCasing(in Igi2CasingEjection casing) { }

    /// <inheritdoc />
    public void PlaySound(int slot, string sound, bool looped) { }

    /// <inheritdoc />
    public void ClearSoundSequence() { }

    /// <inheritdoc />
    public void AddSoundToSequence(string sound, float timeToPlay) { }

    /// <inheritdoc />
    public void MaintainSoundSequence() { }

    /// <inheritdoc />
    public void ShowOverlay(Igi2ZoomTask zoom) { }

    /// <inheritdoc />
    public void RemoveOverlay() { }

    /// <inheritdoc />
    public void PlayViewSound(string sound) { }
}
