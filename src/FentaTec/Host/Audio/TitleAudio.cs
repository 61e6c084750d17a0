using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Game.Player;
using FentaTec.Host.Services;

namespace FentaTec.Host.Audio;

/// <summary>
/// The host's face of <see cref="ITitleAudio"/>: the title's screen presentation and consoles
/// described and heard by names, so <c>Game</c> never names the bank layout, a bank key, or a
/// resource kind.
/// </summary>
internal sealed class TitleAudio(
    SoundSystem sounds,
    SoundBank bank,
    Func<SoundSystem>? borrowFrom = null) : ITitleAudio
{
    /// <summary>
    /// Mounts each listed directory the bank does not already hold, compared without case, so
    /// calling this again with the same list mounts nothing twice; the definitions are swapped in
    /// only after every mount has run.
    /// </summary>
    public void UseDefinitions(ISoundDefinitionLookup definitions, IReadOnlyList<string> bankDirectories)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(bankDirectories);
        foreach (var directory in bankDirectories)
        {
            if (!bank.Mounted.Contains(directory, StringComparer.OrdinalIgnoreCase))
            {
                bank.MountDirectory(directory);
            }
        }

        sounds.Definitions = definitions;
    }

    /// <summary>
    /// Plays at unit gain with pitch 1; null looping leaves looping to the definition. Returns null
    /// when neither this system nor the borrowed one yields a voice.
    /// </summary>
    public ITitleVoice? Play(string definition, FentaTec.Core.Numerics.Vector3d positionInUnits, bool? looping = null)
    {
        if (sounds.PlayDefinition(definition, positionInUnits, 1, 0, 1, looping) is var voice
                && voice != FentaTec.Audio.AudioVoiceHandle.None)
        {
            return new Voice(sounds, definition, voice, looping) { Position = positionInUnits };
        }

        // When the own system cannot play the definition, the borrowed one is tried.
        var borrowed = borrowFrom?.Invoke();
        // The borrowed system is skipped when it is this same instance, so a definition that just
        // failed is not played a second time.
        if (borrowed is not null && !ReferenceEquals(borrowed, sounds)
            && borrowed.PlayDefinition(definition, positionInUnits, 1, 0, 1, looping) is var far
            && far != FentaTec.Audio.AudioVoiceHandle.None)
        {
            return new Voice(borrowed, definition, far, looping) { Position = positionInUnits };
        }

        return null;
    }

    /// <summary>
    /// A definition played as a set of driven voices, like a vehicle's engine; null when it does
    /// not resolve.
    /// </summary>
    public ITitleSoundSet? PlaySet(string definition)
    {
        // Resolves first so that an unknown name gives null rather than an empty set that would
        // tick and never sound.
        if (sounds.Definitions?.TryResolve(definition, out _) != true)
        {
            return null;
        }

        return new SoundSet(sounds, VehicleEngineSound.Create(sounds, definition));
    }

    /// <summary>Whether the borrowed system, when it is another one, resolves the definition.</summary>
    public bool CanBorrow(string definition)
        => borrowFrom?.Invoke() is { } borrowed
            && borrowed.Definitions is { } lookup
            && !ReferenceEquals(borrowed, sounds)
            && lookup.TryResolve(definition, out _);

    /// <summary>The length of a bank entry's sample, zero when the bank lacks it.</summary>
    public double SampleSeconds(string bankKey)
        => bank.TryGet(bankKey, out var entry) ? entry.SampleSeconds : 0;

    /// <summary>
    /// A set of voices ticked with the caller's parameters, placed against the listener.
    /// </summary>
    private sealed class SoundSet(SoundSystem sounds, VehicleEngineSound @set) : ITitleSoundSet
    {
        /// <summary>
        /// Copies the caller's list onto the stack because the engine sound takes a span; the stack
        /// buffer grows with the parameter count.
        /// </summary>
        public void Tick(FentaTec.Core.Numerics.Vector3d positionInUnits, IReadOnlyList<float> parameters)
        {
            Span<float> values = stackalloc float[parameters.Count];
            for (var index = 0; index < values.Length; index++)
            {
                values[index] = parameters[index];
            }

            // The listener's position is scaled by 4096 to match the unit space of
            // positionInUnits.
            @set.Tick(sounds, values, positionInUnits, sounds.Listener.Position * 4096d);
        }

        public void Silence() => @set.Stop(sounds);
    }

    /// <summary>
    /// A live voice the title's screen actions move and silence.
    /// </summary>
    private sealed class Voice(SoundSystem sounds, string definition, FentaTec.Audio.AudioVoiceHandle voice, bool? looping) : ITitleVoice
    {
        private float _gain = 1;

        public FentaTec.Core.Numerics.Vector3d Position { get; set; }

        public bool IsPlaying => sounds.IsPlaying(voice);

        public void MoveTo(FentaTec.Core.Numerics.Vector3d positionInUnits)
        {
            Position = positionInUnits;
            // Voice parameters are sent whole, so the kept gain goes out with a move and the kept
            // position with a gain change.
            sounds.SetDefinitionVoicePosition(definition, voice, positionInUnits, _gain, 0, 1, looping);
        }

        public void SetGain(float gain)
        {
            _gain = gain;
            sounds.SetDefinitionVoicePosition(definition, voice, Position, _gain, 0, 1, looping);
        }

        public void Silence() => sounds.Stop(voice);
    }
}
