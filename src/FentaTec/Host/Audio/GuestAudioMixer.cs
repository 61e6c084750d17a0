namespace FentaTec.Host.Audio;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Player;
using FentaTec.Host.Services;

/// <summary>
/// The host's <see cref="ITitleAudioMixer"/>: each time one is asked for, opens a fresh
/// <see cref="TitleAudio"/> over the session's shared
/// <see cref="FentaTec.Host.Services.AudioOutput"/>.
/// </summary>
internal sealed class GuestAudioMixer : ITitleAudioMixer
{
    private readonly FentaTec.Host.Services.AudioOutput _output;

    private readonly IFentaTecLogger _logger;

    public GuestAudioMixer(FentaTec.Host.Services.AudioOutput output, IFentaTecLogger logger)
    {
        _output = output;
        _logger = logger;
    }

    /// <summary>Opens a <see cref="TitleAudio"/> bound to the shared output device.</summary>
    /// <param name="files">The mounted virtual filesystem.</param>
    /// <param name="definitions">The sound definitions cues are looked up in.</param>
    /// <param name="bankDirectories">The directories searched for sound banks.</param>
    public ITitleAudio Open(VirtualFileSystem files, ISoundDefinitionLookup definitions,
        IReadOnlyList<string> bankDirectories)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(bankDirectories);

        // Each call builds its own bank and sound system; only the output device and the sound
        // list are shared.
        var provider = new SoundBank(files, _logger);
        var system = new SoundSystem(_output.Device, provider, files, _logger);
        // The sound list is read through a delegate, so the title audio sees the output's current
        // sounds, not a copy taken at opening.
        var title = new TitleAudio(system, provider, () => _output.Sounds);
        title.UseDefinitions(definitions, bankDirectories);
        return title;
    }
}
