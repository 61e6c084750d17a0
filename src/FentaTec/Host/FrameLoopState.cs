/*
 * Holds only mutable auto-properties with no logic of its own, so every rule about when a value
 * changes lives in the code that reads and writes it. Numeric counters and flags start at zero or
 * false, and every reference member starts null.
 */
using FentaTec.Core.Numerics;
using FentaTec.Host.DevTools;
using FentaTec.Host.Lighting;
using FentaTec.Host.Menu;
using FentaTec.Rendering;
using FentaTec.Engine.Flow;
using FentaTec.Frontend;
using FentaTec.Platform;
using FentaTec.UI.Kit;
namespace FentaTec.Host;

/// <summary>
///     Everything the host threads across frames - the SpriteBatch the overlay renders on, the developer console,
///     the shell and menu objects, the cutscene-capture and flight-camera settings, the frame-timing counters, and the
///     lockstep control flags. Passed into the per-frame method so the loop can stay a small sequence of step calls.
/// </summary>
internal sealed class FrameLoopState
{
    /// <summary>
    /// Like every member initialised with null!, this starts null despite its non-nullable type;
    /// null! only silences the compiler, so the property must be assigned before anything reads it.
    /// </summary>
    public SpriteBatch Batch { get; set; } = null!;
    public HostConsole Console { get; set; } = null!;
    public bool Running { get; set; }
    public FentaTec.Engine.Time.ManualTimeSource LockstepClock { get; set; } = null!;
    public bool ReportedWorld { get; set; }
    public int TemporalFrame { get; set; }
    /// <summary>
    /// The only reference member declared nullable, so null here is a legitimate value rather than
    /// an unassigned one.
    /// </summary>
    public string? CutsceneCaptureDirectory { get; set; }
    public int CutsceneCaptureScene { get; set; }
    public bool CaptureCutscene { get; set; }
    public int CutsceneCaptureTick { get; set; }
    public int CutsceneCaptureEvery { get; set; }
    public int CutsceneCaptureCount { get; set; }
    public int CutsceneCaptureStartTick { get; set; }
    public FentaTec.Engine.Tasks.GameTask PreviousCapturedScene { get; set; } = null!;
    public int CutsceneCaptureLimit { get; set; }
    public bool FlightStarted { get; set; }
    public Vector3d FlightStartPos { get; set; }
    public float FlightStartYaw { get; set; }
    public float FlightStartPitch { get; set; }
    public int FlightFrame { get; set; }
    public bool CardLightingDumped { get; set; }
    public bool ScreenGiDumped { get; set; }
    public ScreenGiHistory ScreenGi { get; set; } = null!;
    public FogPresets FogPresets { get; set; } = null!;
    public bool ShowDebug { get; set; }
    public Shell Shell { get; set; } = null!;
    public MissionWarmer MissionWarmer { get; set; } = null!;
    public MissionPreviewLoader PreviewLoader { get; set; } = null!;
    public IgiTypography ShellTypography { get; set; } = null!;
    public ShellHost ShellHost { get; set; } = null!;
    public FentaTec.Frontend.Saves.SaveSlotStore Saves { get; set; } = null!;
    /// <summary>
    /// Holds the default value of FrameOutcome until something assigns it.
    /// </summary>
    public FrameOutcome LastOutcome { get; set; }

    public int TicksSinceStep { get; set; }

    public bool FirstFrameReported { get; set; }

    public bool EntryCamPending { get; set; }

    public long EntryTimeChosenAt { get; set; }

    /// <summary>
    /// A second ShellHost reference, separate from ShellHost above; nothing here keeps the two in
    /// step, so they may hold different objects or the same one.
    /// </summary>
    public ShellHost ShellHostForEntryCam { get; set; } = null!;

    public int LastEntryMilliseconds { get; set; }

    public int LastComputerMilliseconds { get; set; }

    public IFramePacer MenuPacer { get; set; } = null!;

    public bool LastPassRendered { get; set; }

    public long PassStartedAt { get; set; }

    public FramePerformanceTracker FramePerformance { get; set; } = null!;

    /// <summary>
    /// The setter replaces the whole array, while any holder of the reference can change its
    /// elements in place.
    /// </summary>
    public ShadowCascade[] CascadeStorage { get; set; } = null!;

    public int LastCameraMilliseconds { get; set; }

    public int LastConsoleMilliseconds { get; set; }

    public int LastShellMilliseconds { get; set; }

    public int LastMenuCameraMilliseconds { get; set; }

    /// <summary>
    /// Independent of CaptureCutscene; this class keeps no link between the two flags.
    /// </summary>
    public bool CaptureMode { get; set; }
}
