/*
 * Drives a weapon's firing sounds from a once-per-tick call. Single-shot weapons get one voice per
 * fired tick. Burst-capable weapons keep one looping voice, which is driven either by the trigger
 * state given to Tick or by firing ticks with a quiet-tick timeout. Ending the loop stops the
 * voice and plays the weapon's loop-end sound. Every voice is resolved through the sound catalogue
 * when it has a playable row, and is placed at the position from the latest Tick.
 */
using FentaTec.Audio;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.World;

/// <summary>Holds one continuous fire loop beside the single-shot muzzle voices.</summary>
public sealed class WeaponSoundPlayer
{
    private readonly SoundSystem _sounds;
    private AudioVoiceHandle _loop;
    private WeaponType? _looping;
    private int _quietTicks;
    /// <summary>
    /// Replaced on every Tick, and read by Play and Parameters; null gives a non-positional voice.
    /// </summary>
    private Vector3d? _positionInUnits;

    public WeaponSoundPlayer(SoundSystem sounds)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        _sounds = sounds;
    }

    public void Tick(bool firedThisTick, WeaponType? weapon, Vector3d? positionInUnits = null, bool? triggerHeld = null)
    {
        // Stored before any EndLoop below, so the loop-end sound uses this tick's position.
        _positionInUnits = positionInUnits;

        // Switching weapons, or to none, ends the old loop and plays the previous weapon's end
        // sound, not the new one's.
        if (_looping is not null && !ReferenceEquals(_looping, weapon))
            EndLoop();

        if (weapon is null)
            return;

        // These weapons never hold a loop, so the quiet-tick counter is not used for them.
        if (weapon.MaximumRoundsPerBurst <= 1)
        {
            if (firedThisTick)
                Play(weapon.FireSound);

            return;
        }

        // When the trigger state is supplied, it alone controls the loop and firedThisTick is
        // ignored. If the voice fails to start, _looping stays null, so a held trigger retries on
        // the next tick.
        if (triggerHeld is bool held)
        {
            if (held && _looping is null)
            {
                _loop = Play(weapon.FireSound, looping: true);
                _looping = _loop.IsValidHandle ? weapon : null;
            }
            else if (!held && _looping is not null)
                EndLoop();

            return;
        }

        if (firedThisTick)
        {
            _quietTicks = 0;

            // The loop starts only once; later firing ticks just refresh its parameters so it
            // follows the current position.
            if (_looping is null)
            {
                _loop = Play(weapon.FireSound, looping: true);

                if (_loop.IsValidHandle)
                    _looping = weapon;
                else
                    _looping = null;
            }
            else
                _sounds.SetVoiceParameters(_loop, Parameters(weapon.FireSound, looping: true));

            return;
        }

        // The loop ends after this many consecutive quiet ticks, never fewer than 2. For example,
        // if TicksPerRound returns 5, the gap is 6.
        int gap = Math.Max(2, GunTiming.TicksPerRound(weapon.RoundsPerMinute) + 1);

        if (_looping is not null && ++_quietTicks >= gap)
            EndLoop();
    }

    /// <summary>
    /// Unlike EndLoop, this stops silently without the end sound and also drops the stored
    /// position.
    /// </summary>
    public void Reset()
    {
        if (_loop.IsValidHandle)
            _sounds.Stop(_loop);

        _loop = AudioVoiceHandle.None;
        _looping = null;
        _quietTicks = 0;
        _positionInUnits = null;
    }

    private void EndLoop()
    {
        // Captured before the fields are cleared so the end sound can still be chosen afterwards.
        WeaponType? weapon = _looping;

        if (_loop.IsValidHandle)
            _sounds.Stop(_loop);

        _loop = AudioVoiceHandle.None;
        _looping = null;
        _quietTicks = 0;

        if (weapon is not null)
            Play(weapon.FireLoopEndSound);
    }

    /// <summary>
    /// Play <paramref name="name"/>, resolving it through the sound
    /// definitions catalogue when the name has a playable row there.
    /// Positional when a position is held, otherwise a 2-D voice.
    /// Empty names play nothing.
    /// </summary>
    private AudioVoiceHandle Play(string name, bool looping = false)
    {
        if (string.IsNullOrEmpty(name))
            return AudioVoiceHandle.None;

        // Prefer the catalogue definition; fall back to the bank voice when
        // it does not start.
        if (_sounds.Definitions?.TryResolve(name, out var definition) == true
            && definition is not null
            && definition.IsPlayable)
        {
            var handle = _sounds.PlayDefinition(name, _positionInUnits, looping: looping);

            if (handle.IsValidHandle)
                return handle;
        }

        // This also covers names with no playable catalogue row and definitions whose voice did
        // not start.
        return _sounds.Play(BankKey(name), Parameters(name, looping));
    }

    // A catalogue name resolves to its definition's bank key; names the
    // catalogue has no playable row for pass through unchanged.
    private string BankKey(string name)
    {
        return _sounds.Definitions?.TryResolve(name, out var definition) == true
            && definition is not null
            && definition.IsPlayable
            ? definition.BankKey
            : name;
    }

    private VoiceParameters Parameters(string name, bool looping)
    {
        // Defaults used when the catalogue has no playable row for the name.
        float gain = 1.0f, minimumMetres = 1.0f, maximumMetres = 50.0f;

        // A catalogue row carries its own gain, falloff and looping.
        if (_sounds.Definitions?.TryResolve(name, out var definition) == true
            && definition is not null
            && definition.IsPlayable)
        {
            gain = definition.Volume;
            minimumMetres = definition.MinimumDistanceMetres;
            maximumMetres = definition.MaximumDistanceMetres;
            // OR-ed, so a looping row forces looping but a caller's looping request is never
            // switched off.
            looping |= definition.Loop;
        }

        var voice = VoiceParameters.Default with
        {
            Category = SoundCategory.Effects,
            Gain = gain,
            Looping = looping,
            Priority = 200,
        };

        // Positions are kept in world units and converted to metres for the voice's falloff range.
        return _positionInUnits is Vector3d position
            ? voice.At(SoundSystem.ToMetres(position), minimumMetres, maximumMetres)
            : voice with { IsPositional = false, Pan = 0.0f };
    }
}
