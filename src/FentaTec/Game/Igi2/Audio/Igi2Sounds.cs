using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.Audio;

/// <summary>Sv3DS sound compatibility</summary>
/// <remarks>
/// New searches definitions before the loaded pack's resources.
/// </remarks>
public sealed class Igi2Sounds(Igi2SoundDefinitions definitions, ITitleAudio? audio)
{
    ITitleAudio? _audio = audio;

    /// <summary>The game's timer rate</summary>
    public const int Frequency = 30;

    readonly List<Igi2Sound> _playing = [];

    public Igi2SoundDefinitions Definitions { get; } = definitions
        ?? throw new ArgumentNullException(nameof(definitions));

    /// <summary>Sounds currently playing and not yet deleted</summary>
    public IReadOnlyList<Igi2Sound> Playing => _playing;

    /// <summary>The lip-sync state, if any</summary>
    public Igi2LipSync? LipSync { get; set; }

    /// <summary>Starts a sound, following a moving source if one is given</summary>
    /// <remarks>
    /// A `sounds.qvm` record is looked up first; a name without one is
    /// borrowed from the loaded packs when the audio host allows it.
    /// </remarks>
    public Igi2Sound? New(
        string name,
        Vector3d position,
        Func<Vector3d>? follow = null,
        bool? looping = null,
        Func<IReadOnlyList<float>>? parameters = null)
    {
        // An unresolved name never reaches the definition path; it plays only if the audio host
        // allows borrowing it and a voice is produced, and otherwise returns null.
        if (!Definitions.TryResolve(name, out var definition))
        {
            if (_audio is not null && _audio.CanBorrow(name))
                if (_audio.Play(name, position, looping) is { } voice)
                {
                    var borrowed = new Igi2Sound(this, name, voice, follow);
                    _playing.Add(borrowed);
                    return borrowed;
                }
            return null;
        }
        // A definition that is not directly playable is driven as a set, with no voice; the set is
        // then ticked each frame with the start position and the live parameters.
        var playback = definition is not null && !definition.IsPlayable
            ? new Igi2Sound(
                this,
                name,
                voice: null,
                follow,
                set: _audio?.PlaySet(name),
                position,
                parameters,
                isSet: true)
            : new Igi2Sound(
                this,
                name,
                _audio?.Play(name, position, looping),
                follow,
                set: null);
        // A sound is tracked even when no voice or set was created, and Run drops it on the next
        // frame once it is no longer alive.
        _playing.Add(playback);
        return playback;
    }

    /// <summary>
    /// A definition's length in timer ticks; for a group, its longest member's
    /// </summary>
    public int LengthTicks(string name)
    {
        if (!Definitions.TryResolve(name, out var definition) || definition is null)
            return 0;
        return LengthTicks(definition, 0);
    }

    /// <summary>Advances and reaps the playing sounds, once a frame</summary>
    public void Run()
    {
        // The loop runs backwards so RemoveAt does not skip the entry that moves into the freed
        // slot.
        for (var index = _playing.Count - 1; index >= 0; index--)
        {
            var sound = _playing[index];
            if (!sound.IsAlive)
            {
                _playing.RemoveAt(index);
                continue;
            }
            // A sound deleted during another sound's Tick can only remove entries already passed
            // by the backwards walk, so the index stays valid.
            sound.Tick();
        }
    }

    /// <summary>
    /// Groups recurse into their members and keep the running maximum, so a group's length equals
    /// its longest leaf.
    /// </summary>
    int LengthTicks(SoundDefinition definition, int longest)
    {
        if (definition.Kind == SoundDefinitionKind.Group)
        {
            foreach (var member in definition.Children)
                longest = LengthTicks(member, longest);
            return longest;
        }
        var seconds = (float)(_audio?.SampleSeconds(definition.BankKey) ?? 0f);
        // At 30 ticks a second, a 2.5 second sample gives 75 ticks.
        var ticks = X87Single.ToInt32((X87Single)(double)Frequency * (X87Single)seconds);
        return ticks > longest ? ticks : longest;
    }

    internal void Forget(Igi2Sound sound) => _playing.Remove(sound);
}

/// <summary>One sound a script started</summary>
/// <remarks>
/// Deletion stops both the voice and the set.
/// </remarks>
public sealed class Igi2Sound : IIgi2SoundInstance
{
    const float TickSeconds = 1f / Igi2Sounds.Frequency;

    readonly Igi2Sounds _owner;
    readonly ITitleVoice? _voice;
    readonly Func<Vector3d>? _follow;
    readonly ITitleSoundSet? _set;
    readonly Func<IReadOnlyList<float>>? _parameters;
    readonly Vector3d _made;

    // only a graph has a set member to stop and no follower at all
    readonly bool _isSet;

    bool _deleted;

    internal Igi2Sound(
        Igi2Sounds owner,
        string name,
        ITitleVoice? voice,
        Func<Vector3d>? follow,
        ITitleSoundSet? set = null,
        Vector3d made = default,
        Func<IReadOnlyList<float>>? parameters = null,
        bool isSet = false)
    {
        _isSet = isSet;
        _owner = owner;
        Name = name;
        _voice = voice;
        _follow = follow;
        _set = set;
        _made = made;
        _parameters = parameters;
    }

    /// <summary>The sound's own volume, which the Volume call sets</summary>
    public float BaseVolume { get; private set; } = 1f;

    /// <summary>The stackable multiplier the Relative call sets</summary>
    public float RelativeVolume { get; private set; } = 1f;

    /// <summary>The name used to start the sound</summary>
    public string Name { get; }

    /// <summary>Seconds since the sound started</summary>
    public float Seconds { get; private set; }

    /// <summary>The original's two-value call, applying them together</summary>
    public void SetVolumes(float baseVolume, float relativeVolume)
    {
        if (baseVolume >= 0f)
            BaseVolume = baseVolume;
        RelativeVolume = relativeVolume;
        // The gain always gets the product of the two volumes; a negative base volume leaves the
        // current base volume unchanged.
        _voice?.SetGain(BaseVolume * RelativeVolume);
    }

    /// <summary>Whether the buffer still exists to play</summary>
    /// <remarks>
    /// A set stays alive until it is deleted.
    /// </remarks>
    public bool IsAlive => !_deleted && (_isSet || _voice is { IsPlaying: true });

    /// <summary>Retargets at the following human</summary>
    public void MoveToHuman()
    {
        if (_follow is null)
            return;
        _voice?.MoveTo(_follow.Invoke());
    }

    /// <summary>Stops the sound now, ahead of its length</summary>
    public void Delete()
    {
        // A second Delete does nothing, so the voice and set are silenced and the sound is
        // forgotten only once.
        if (_deleted)
            return;
        _deleted = true;
        _voice?.Silence();
        _set?.Silence();
        _owner.Forget(this);
    }

    /// <summary>One game frame of this sound</summary>
    internal void Tick()
    {
        MoveToHuman();
        _set?.Tick(
            _follow?.Invoke() ?? _made,
            _parameters?.Invoke() ?? []);
        // Seconds grows by one thirtieth of a second per frame, regardless of real frame time.
        Seconds += TickSeconds;
    }
}
