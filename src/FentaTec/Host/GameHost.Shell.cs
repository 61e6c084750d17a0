using FentaTec.Core.Content;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Frontend;
using FentaTec.Host.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Input;
using FentaTec.Rendering;

namespace FentaTec.Host;

/// <summary>
/// What the shell asks of the session through its <see cref="Menu.ShellHost"/>: missions started,
/// resumed, restarted and abandoned, the conditions and the quick-command keys set, saves given a
/// thumbnail.
/// </summary>
public sealed partial class GameHost
{
    /// <summary>The width a save's thumbnail is scaled down to, in pixels; a smaller window keeps its own.</summary>
    private const int ThumbnailWidth = 320;

    /// <summary>
    /// Whether the next ask for the running mission resumes it where the campaign stands rather
    /// than loading it afresh. A restart clears it for that one ask; every ask sets it again.
    /// </summary>
    private bool _resumeCampaignLocation = true;

    /// <summary>
    /// Asks for mission <paramref name="id"/> from the menus over it. The running mission is
    /// resumed where it stands while <see cref="_resumeCampaignLocation"/> holds: the menus close
    /// over it. Any other mission, or the running one after a restart cleared the flag, is loaded
    /// afresh. Without a mission there is nothing to ask for.
    /// </summary>
    private void RequestMission(int? id)
    {
        bool resume = _resumeCampaignLocation;
        _resumeCampaignLocation = true;
        if (id is not { } missionId)
        {
            return;
        }

        _menuFlow.MenuMode = false;
        _menuFlow.PauseMenu = false;
        _session.FailedMenu = false;
        _window.CursorLocked = true;
        if (resume && _session.Mission?.Id == missionId)
        {
            _logger.Information("Menu", "Resumed.");
            return;
        }

        StartMissionWhenReadable(missionId);
    }

    /// <summary>
    /// The shell's start of a mission at a difficulty: the player's life is set for it (a run's
    /// own difficulty option still wins, as at start-up), then the mission is gone into from the
    /// menus.
    /// </summary>
    private void StartNewMission(FrameLoopState state, int missionId, int difficulty)
    {
        _mission.ResetPlayerLife((int?)_options.Difficulty ?? Math.Clamp(difficulty, 0, 2));
        _resumeCampaignLocation = true;
        GoIntoMission(state, missionId);
    }

    /// <summary>The conditions the shell chose replace the session's: their hour and weather apply at once.</summary>
    private void SetMissionConditions(MissionConditions conditions)
    {
        _conditions = conditions;
        ExposureCVars.TimeOfDay.Value = conditions.StartHour;
        ApplyWeatherSettings();
    }

    /// <summary>Writes every profile back to the configuration file, unless this run writes no user files.</summary>
    private void SaveProfiles()
    {
        if (_options.SavesUserFiles) HostConfiguration.Save(_configuration, _logger);
    }

    /// <summary>
    /// Abandons the running mission for the main menu: the mission is let go, the shell opens on
    /// its main menu and the showcase is owed behind it.
    /// </summary>
    private void ExitShellToMenu(FrameLoopState state)
    {
        _logger.Information("Menu", "Abandoned the mission for the main menu.");
        ReleasePlayedMission();
        _session.FailedMenu = false;
        state.Shell?.Open();
        _menuFlow.MenuMode = true;
        _menuFlow.PauseMenu = false;
        _menuFlow.ShowcasePending = true;
        _window.CursorLocked = false;
        _window.CursorVisible = true;
    }

    /// <summary>
    /// The last frame scaled down to <see cref="ThumbnailWidth"/> across, for a save; null while
    /// no level has been drawn.
    /// </summary>
    private Bgra32[]? CaptureSaveThumbnail(out int width, out int height)
    {
        width = 0;
        height = 0;
        int frameWidth = _window.Width;
        int frameHeight = _window.Height;
        if (_scene is null || frameWidth <= 0 || frameHeight <= 0)
        {
            return null;
        }

        Bgra32[] frame = new Bgra32[frameWidth * frameHeight];
        _device.CaptureFrame(frameWidth, frameHeight, frame);
        // The aspect is kept; each thumbnail pixel takes the frame pixel it falls on.
        width = Math.Min(ThumbnailWidth, frameWidth);
        height = Math.Max(1, frameHeight * width / frameWidth);
        Bgra32[] thumbnail = new Bgra32[width * height];
        for (int y = 0; y < height; y++)
        {
            int row = y * frameHeight / height * frameWidth;
            for (int x = 0; x < width; x++)
            {
                thumbnail[y * width + x] = frame[row + x * frameWidth / width];
            }
        }

        return thumbnail;
    }

    /// <summary>
    /// The quick commands the bindings screen lists: each shipped default bind's statement under
    /// the key it is bound to now, no key when the player unbound it.
    /// </summary>
    private static IReadOnlyList<CommandKey> CurrentCommands(FrameLoopState state)
    {
        IReadOnlyDictionary<string, string> binds = state.Console.System.Binds;
        List<CommandKey> commands = new(DefaultBinds.All.Count);
        foreach ((_, string statement) in DefaultBinds.All)
        {
            // An unbound statement, or a key name that parses to nothing, lists as KeyCode.None.
            BindKeyNames.TryParse(DefaultBinds.KeyOf(binds, statement) ?? string.Empty, out KeyCode key);
            commands.Add(new CommandKey(statement, statement, key));
        }

        return commands;
    }

    /// <summary>The mods this run plays with, in load order: what a save records it was made with.</summary>
    private IReadOnlyList<ModReference> AddOnEntries() => _titleRuntime.Mods;
}
