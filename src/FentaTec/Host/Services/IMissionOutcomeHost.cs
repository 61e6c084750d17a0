using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Events;
using FentaTec.Engine.Titles;
using FentaTec.Frontend;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Platform;

namespace FentaTec.Host.Services;

/// <summary>
/// The app as the mission-outcome layer consumes it: what the outcome has to
/// read, switch to, and save.
///
/// Named by what it offers rather than by who consumes it - it is the shape the
/// mission-outcome subsystem wants.
/// </summary>
internal interface IMissionOutcomeHost
{
    /// <summary>The host's mission progress read model.</summary>
    IMissionProgress Objectives { get; }

    /// <summary>A scripted presentation is running; victory must not take the outcome panel.</summary>
    bool CutscenePlaying { get; }

    /// <summary>The title-backed mission driver; null outside a referenced mission.</summary>
    ITitlePlayer? TitlePlayer { get; }

    /// <summary>The title menu; outcome panels and autosave both hang off it.</summary>
    MenuFlow? Menu { get; }

    /// <summary>The window; the outcome owns its pointer capture.</summary>
    IGameWindow? Window { get; }

    /// <summary>The active profile; autosave writes through it.</summary>
    PlayerProfile? ActiveProfile { get; }

    /// <summary>The mission catalogue; null until content has loaded.</summary>
    IMissionCatalogue<MissionDescriptor>? Missions { get; }

    /// <summary>The host's event bus; autosave listens here for victory.</summary>
    GameEvents Events { get; }

    /// <summary>
    /// Presents every outcome page off a layer over the running mission: the
    /// mission renders and keeps ticking, the page grabs input and establishes its
    /// own capture (or none).
    /// </summary>
    void OpenOverMission(Shell shell, Action<FentaTec.Frontend.Shell> page);

    /// <summary>Flushes the profile — autosave after a victory.</summary>
    void SaveConfiguration();

    /// <summary>
    /// Switches to a mission resolved from <see cref="Missions"/>.
    /// </summary>
    void StartMission(int id);

    /// <summary>
    /// A plain read taken at call time like the other members, so the outcome layer sees the
    /// current value each time it asks.
    /// </summary>
    bool FollowsSession { get; }

    /// <summary>
    /// Read beside FollowsSession. Implementations should return the live state rather than a value
    /// captured when the host was built.
    /// </summary>
    bool PlaysArena { get; }

    /// <summary>
    /// The only release action on this seam. StartMission switches missions by id, while this
    /// releases the one that was played.
    /// </summary>
    void ReleasePlayedMission();
}
