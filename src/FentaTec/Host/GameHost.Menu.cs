using System.Linq;
using FentaTec.Engine;
using FentaTec.Formats.Textures;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>The campaign order for a chooser.</summary>
    public IReadOnlyList<(int Id, string Name)> MissionList =>
        _missions is null ? [] : [.. _missions.InCampaignOrder().Select(m =>
        {
            // A mission shows an empty name when the menu strings have no distinct text for it.
            var real = _menuStrings?.Get(m.Name);
            return (m.Id, real is not null && real != m.Name ? real : string.Empty);
        })];

    /// <summary>
    /// Sets up the next-map flow for a hosted session the host plays in, and ticks it.
    /// </summary>
    private void UpdateNextMap()
    {
        // When the host is not playing in a hosted session, the flow is dropped. It is rebuilt
        // when a session comes back.
        if (TickObserver is not Multiplayer.HostedSession hosted || !hosted.IncludesHost)
        {
            _nextMap = null;
            _nextMapFor = null;
            return;
        }
        // The hooks are set only once for each session object, so each tick does not replace the
        // flow and lose the vote.
        if (!ReferenceEquals(hosted, _nextMapFor))
        {
            _nextMapFor = hosted;
            hosted.RotatesMaps = ArenaLevel.IsVersus(hosted.Mode);
            hosted.ChangeMap = (mission, mode) => GoOnTo(hosted, mission, mode);
            // No pick plays the current map again in the current mode, as the dedicated server does without a rotation.
            _nextMap = new Multiplayer.NextMapFlow(hosted, () => MapChoices,
                choice => { if (choice is null) hosted.PlayAgain(); else _voteMission = choice.Mission; });
        }
        _nextMap?.Tick();
    }

    /// <summary>
    /// The maps offered when the hosted match is decided: the current mission again, and in a
    /// versus mode the missions around it among those with an arena, as the dedicated server offers.
    /// </summary>
    private IReadOnlyList<MapChoice> MapChoices => _nextMapFor is not { } hosted ? [] : Multiplayer.NextMapFlow.Around(
        ArenaLevel.IsVersus(hosted.Mode) ? ArenaMissionList : MissionList, MissionOf(hosted), hosted.Mode, Random.Shared);

    /// <summary>Sets the mode and the mission the host goes on to.</summary>
    private string? GoOnTo(Multiplayer.HostedSession hosted, int mission, string? mode)
    {
        // An empty mode keeps the current one, and an unknown mode stops the change before
        // anything else is altered.
        if (mission != MissionOf(hosted) && (_missions is null || !_missions.TryGet(mission, out _)))
        {
            return $"this game has no mission {mission}";
        }
        if (mode is { Length: > 0 } && !hosted.UseMode(mode))
        {
            return $"'{mode}' is not a mode";
        }
        hosted.RotatesMaps = ArenaLevel.IsVersus(hosted.Mode);
        // The current map is read from hosted.Map. Text that does not parse counts as mission 0.
        if (mission == MissionOf(hosted))
        {
            // The current map again: only the mode changes, so the map is
            // played again.
            hosted.PlayAgain();
            return null;
        }
        _voteMission = mission;
        return null;
    }

    private static int MissionOf(Multiplayer.HostedSession hosted) =>
        int.TryParse(hosted.Map, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var mission) ? mission : 0;

    /// <summary>Why a setting cannot be changed now.</summary>
    private string SettingUnavailable(string variable)
    {
        var support = _device.ReconstructionSupport;
        // An empty reason means the feature is available.
        var dlss = support.GetValueOrDefault(ReconstructionKind.Dlss, string.Empty);
        var ray = support.GetValueOrDefault(ReconstructionKind.RayReconstruction, string.Empty);
        return variable switch {
            // Ray reconstruction needs DLSS, so DLSS's reason comes first.
            "r_ray_reconstruction" => dlss.Length == 0 ? ray : dlss,
            "r_dlss_quality" => dlss,
            "r_frame_generation" => _device.FrameGenerationUnavailable,
            "r_low_latency" => _device.LowLatencyUnavailable,
            "r_scale" when _reconstructionActive != ReconstructionKind.Engine =>
                "DLSS chooses the render size while it runs; set it with the DLSS setting",
            _ => DisplaySettingUnavailable(variable),
        };
    }

    /// <summary>The latency mode actually applied, which follows frame generation when left alone.</summary>
    private LowLatencyMode EffectiveLowLatency()
    {
        var mode = ReconstructionCVars.LowLatency.Value;
        // When frame generation is on and available, low latency left at Off is raised to Boost.
        return ReconstructionCVars.FrameGeneration.Value != FrameGenerationMode.Off
            && mode == LowLatencyMode.Off
            && _device.FrameGenerationUnavailable.Length == 0
            ? LowLatencyMode.Boost
            : mode;
    }
}
