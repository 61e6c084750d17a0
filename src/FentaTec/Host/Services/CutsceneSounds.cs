/*
 * Starts and stops cutscene sounds through the audio output's sound set, keeping per-task voices
 * apart from simple one-shots. Set handles one event: it prunes finished one-shots, stops the
 * task's previous voice for non-simple sounds, then plays the new sound if the event is playing.
 * StopAll stops every tracked voice and clears both collections.
 */
using FentaTec.Audio;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Host.Services;

/// <summary>
/// Plays the sounds queued by the cutscene bytecode and stops them with
/// their tasks.
/// </summary>
internal sealed class CutsceneSounds : IHostService, IDisposable
{
    private readonly AudioOutput _audio;
    /// <summary>
    /// One voice per task; a new non-simple event for the same task stops and replaces the old one.
    /// </summary>
    private readonly Dictionary<GameTask, AudioVoiceHandle> _voices;
    private readonly HashSet<AudioVoiceHandle> _oneShots;

    public CutsceneSounds(AudioOutput audio)
    {
        _audio = audio;
        _voices = new Dictionary<GameTask, AudioVoiceHandle>();
        _oneShots = new HashSet<AudioVoiceHandle>();
    }

    public string Name => "Cutscene sounds";

    public void Set(CutsceneSoundEvent sound)
    {
        var sounds = _audio.Sounds;
        if (sounds is null || string.IsNullOrWhiteSpace(sound.Name))
        {
            return;
        }

        // Pruning on each event keeps sounds that already ended out of the set.
        _oneShots.RemoveWhere(voice => !sounds.IsPlaying(voice));

        // An event with Playing false still reaches this stop, so it silences the task's current
        // voice.
        if (!sound.Simple && _voices.Remove(sound.Task, out var previous) && previous.IsValidHandle)
        {
            sounds.Stop(previous);
        }

        if (!sound.Playing)
        {
            return;
        }

        var handle = sounds.PlayDefinition(
            sound.Name,
            sound.Position,
            1f,
            320,
            1f,
            sound.Simple ? false : null);
        if (!sound.Simple && handle.IsValidHandle)
        {
            _voices[sound.Task] = handle;
        }
        else if (sound.Simple && handle.IsValidHandle)
        {
            // A simple sound stops only with its cutscene.
            _oneShots.Add(handle);
        }
    }

    public void StopAll()
    {
        var sounds = _audio.Sounds;
        if (sounds is not null)
        {
            foreach (var voice in _voices.Values)
            {
                if (voice.IsValidHandle)
                {
                    sounds.Stop(voice);
                }
            }

            foreach (var voice in _oneShots)
            {
                if (voice.IsValidHandle)
                {
                    sounds.Stop(voice);
                }
            }
        }

        // Clearing also runs when no sound set exists, so old handles are dropped either way.
        _voices.Clear();
        _oneShots.Clear();
    }

    public void Dispose()
    {
    }
}
