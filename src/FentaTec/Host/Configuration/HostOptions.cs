using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Titles;
using FentaTec.Platform;
using FentaTec.Rendering;

namespace FentaTec.Host.Configuration;

/// <summary>
/// Everything the executable needs to know before it opens a window.
/// </summary>
public readonly record struct HostOptions(
    string GamePath,
    string Title,
    WindowMode Mode,
    int Width,
    int Height,
    bool VSync,
    string? ScreenshotPath,
    int ExitAfterFrames,
    int StartScreen,
    int StartMission,
    bool LogCamera,
    bool Lockstep,
    bool StartFlying,
    float CameraYaw,
    float CameraPitch,
    float CameraHeight,
    int TerrainViewDistance,
    int UiScale)
{
    /// <summary>The environment variable that names the game to run.</summary>
    public const string TitleVariable = "FENTATEC_TITLE";

    /// <summary>
    /// The mission -entrycam boots the cinematic shell on. The shell waits for that mission's
    /// backdrop and then presses Play by itself, so the menu-to-mission entry starts from a known
    /// frame. EntryTime is the Time choice made just before Play.
    /// </summary>
    public int EntryCamMission { get; init; }

    /// <summary>
    /// The campaign's Time choice for <see cref="EntryCamMission"/>.
    /// </summary>
    public MissionTimeOfDay EntryTime { get; init; }

    /// <summary>
    /// Show the map computer on this frame. 0 leaves it off.
    /// </summary>
    public int ComputerCamFrame { get; init; }

    /// <summary>
    /// Console commands that run once the world exists, each with the
    /// rendered frame it should run on. This is the capture hook for
    /// mission-side effects; start-up commands run before a level loads.
    /// </summary>
    public IReadOnlyList<(int Frame, string Command)> DeferredCommands { get; init; }
        = Array.Empty<(int, string)>();

    /// <summary>
    /// Content overrides given on the command line, each a directory stacked
    /// over the content load order before anything is read. These are ahead
    /// of the profile, so they are how an evaluation run tests a mod without
    /// editing it. Repeatable; the first named wins.
    /// </summary>
    public IReadOnlyList<string> ContentDirectories { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// The per-game content load order the launcher wrote, if one was named.
    /// Overrides come first and win; the base is already in the search path
    /// so nothing has to be copied to be listed. Null means the game folder's
    /// own overrides folder is all there is.
    /// </summary>
    public string? ContentProfilePath { get; init; }

    /// <summary>
    /// Where the NVIDIA Streamline runtime lives, if the host is to try.
    /// Null means it is not; the renderer still runs with all of it off.
    ///
    /// <para>The command line wins; failing that, the environment variable
    /// the launcher sets when its optional runtime pack is installed; failing
    /// that, <c>third-party/streamline</c> above the executable. Every library
    /// in the folder must be NVIDIA-signed or none is loaded.</para>
    /// </summary>
    public string? StreamlineDirectory { get; init; }

    /// <summary>Do not load the Streamline runtime even when one is installed.</summary>
    public bool NoStreamline { get; init; }

    /// <summary>
    /// Load the development runtime: NVIDIA's overlays and plugin configuration,
    /// from the folder's development subfolder. These are outside the shipped
    /// runtime's signed set and must not reach the user.
    /// </summary>
    public bool StreamlineDevelopment { get; init; }

    /// <summary>
    /// The preset of a first launch, when no refresh rate has been measured.
    /// Ignored once the machine has calibrated at least one preset.
    /// </summary>
    public GraphicsPreset FirstRunPreset { get; init; } = GraphicsPreset.High;

    /// <summary>
    /// The preset the settings menu is fixed on, for benchmarking one pass
    /// over hardware without the calibration -- or the player -- stepping
    /// away from it. Null leaves the choice to the player as recorded.
    /// </summary>
    public GraphicsPreset? LockedPreset { get; init; }

    /// <summary>
    /// Stop the campaign after this many missions have been won with
    /// <c>-missioncycle</c>. Null means no cap. Ignored outside that run.
    /// </summary>
    public int? CampaignMissionLimit { get; init; }

    /// <summary>
    /// The frame interval for -missioncycle. At that interval the mission is abandoned to the
    /// campaign and played again, so the cost of leaving a level can be measured over many cycles.
    /// CampaignMissionLimit only has an effect during this run.
    /// </summary>
    public int MissionCycleFrames { get; init; }

    /// <summary>
    /// Run the world to exit without registering the Direct3D renderer.
    /// This measures fixed-dt simulator cadence when the executable is
    /// launched inside a child process.
    /// </summary>
    public bool SimulationOnly { get; init; }

    /// <summary>
    /// The frame interval for -titlecycle, which switches to the next installed game the way the
    /// menu does. This is the largest teardown the host has: the task loop, resource registry,
    /// mission table and every renderer go at once.
    /// </summary>
    public int TitleCycleFrames { get; init; }
    /// <summary>
    /// The frame interval for -backdropcycle, which selects the next mission in the menu. Each step
    /// replaces a whole level while the loop keeps presenting.
    /// </summary>
    public int BackdropCycleFrames { get; init; }
    /// <summary>
    /// The frame interval for -presetcycle, which applies the next graphics preset the way the
    /// settings menu does. LockedPreset fixes the menu on one preset, so the two pull against each
    /// other if both are given.
    /// </summary>
    public int PresetCycleFrames { get; init; }

    /// <summary>
    /// Start the cinematic shell on one of its sections instead of its
    /// title. A capture script names one; anywhere else this is null.
    /// </summary>
    public string? ShellTab { get; init; }

    /// <summary>
    /// Write the menu backdrops' point table to this file and quit. When
    /// not set, each backdrop finds its points at load.
    /// </summary>
    public string? ShowcasePointDump { get; init; }

    /// <summary>
    /// The camera's opening position in metres, for taking a frame of a
    /// place to judge it from. Null keeps the camera-file default.
    /// </summary>
    public (double X, double Y, double Z)? CameraPosition { get; init; }

    /// <summary>
    /// The unit direction toward the sun, for lighting a capture the way a
    /// given setting's mission leaves it rather than whatever the mission
    /// being captured does. The sunlight and the shadows it casts are the
    /// same light, so replacing one is not enough. Null keeps the mission's.
    /// </summary>
    public (float X, float Y, float Z)? SunDirection { get; init; }

    /// <summary>
    /// Write the night lighting's reconstructed source table to this file
    /// and quit. The table is authored rather than built, and a reading
    /// that strays far from the level's own geography can only be found
    /// against the level itself, so this is what finds it.
    /// </summary>
    public string? LightingDumpPath { get; init; }

    /// <summary>
    /// The vertical field of view in degrees. Null keeps the original's.
    /// </summary>
    public float? FieldOfView { get; init; }

    /// <summary>
    /// Where the camera flies to over the frame budget. Null holds the
    /// opening pose. The flight finishes on the last frame; held, the
    /// remaining frames show the end pose, so what gets captured rests
    /// anywhere on that path.
    /// </summary>
    public (double X, double Y, double Z)? CameraEnd { get; init; }

    /// <summary>
    /// Where the look swings round to over that flight, alongside the
    /// position. Independent of the position.
    /// </summary>
    public float? CameraYawEnd { get; init; }
    /// <summary>
    /// The pitch the flight ends on. It is set independently of CameraEnd and CameraYawEnd, and
    /// setting it alone still counts as a flight in HasFlight. The usage text says a missing value
    /// falls back to the opening pitch.
    /// </summary>
    public float? CameraPitchEnd { get; init; }

    /// <summary>
    /// How many frames the flight takes. Null spreads it over the whole
    /// frame budget; better for a video, but turning quickly with that
    /// motion blur hides why a filter fails, so this picks the length.
    /// </summary>
    public int? FlightFrames { get; init; }

    /// <summary>
    /// Hold the opening pose for this many frames before going.
    /// </summary>
    public int FlightDelay { get; init; }

    /// <summary>
    /// Capture at this many frames per second instead of one per simulation
    /// tick. Null keeps one frame per 30 Hz tick. Values above 30 interpolate
    /// between ticks, as play does.
    /// </summary>
    public int? CaptureRate { get; init; }

    /// <summary>
    /// Peak handheld-camera shake in degrees: roughly 0.15 for a steady
    /// hold, 0.5 walking, 1.5 running. Independent of <see cref="CameraSwing"/>
    /// (a bang-bang previous/current-frame probe) and of <c>-campos</c>/<c>-camend</c>
    /// (which replace the pose outright) — shake rides on top of whatever pose the
    /// capture settled on. Zero leaves the camera still.
    /// </summary>
    public float CameraShake { get; init; }

    /// <summary>
    /// Degrees of yaw added on every other frame, so consecutive captures
    /// alternate between two views.
    /// </summary>
    public float CameraSwing { get; init; }

    /// <summary>
    /// Whether any of the flight switches was given.
    /// </summary>
    public bool HasFlight =>
        CameraEnd != null || CameraYawEnd != null || CameraPitchEnd != null
        || CameraShake > 0f || CameraSwing != 0f;

    /// <summary>
    /// The soldiers' combat difficulty - the row settings.qsc marks with a *,
    /// which every soldier reads its damage, aim and wounding numbers from.
    /// Null leaves it as the saved settings say.
    /// </summary>
    public FentaTec.Game.Ai.AiDifficulty? Difficulty { get; init; }

    /// <summary>
    /// Console statements taken from <c>+command</c> switches, in order.
    /// They run after the settings have been read, so one can override what
    /// settings.cfg holds for this run alone.
    /// </summary>
    public IReadOnlyList<string> StartupCommands { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Runs the original main menu system rather than its cinematic shell,
    /// over the modern renderer.
    /// </summary>
    public bool VanillaMenu { get; init; }

    /// <summary>
    /// Play the mission's authored opening cinematic instead of skipping it.
    /// The shipped settings already default to replay, so this switch remains
    /// because existing desktop capture scripts pass it explicitly.
    /// </summary>
    public bool PlayCutscenes { get; init; }

    /// <summary>
    /// Run a fixed benchmark and write its JSON summary to this path. Null
    /// keeps the normal interactive process.
    /// </summary>
    public string? BenchmarkPath { get; init; }

    /// <summary>
    /// A benchmark is identified only by having a path to write its summary to. SavesUserFiles
    /// reads this flag, so a benchmark never persists user-scoped state, even when -nosave is
    /// absent.
    /// </summary>
    public bool IsBenchmark => BenchmarkPath != null;

    /// <summary>
    /// Keep settings.cfg user changes, savedata.vm and archive logs out of the
    /// game folder; graphics and content-selection evaluation stay hermetic.
    /// </summary>
    public bool NoSave { get; init; }

    /// <summary>Whether this run persists user-scoped state.</summary>
    public bool SavesUserFiles => !IsBenchmark && !NoSave;

    /// <summary>
    /// Trace every mission's global-illumination probe field, write it to the
    /// cache and quit.
    /// </summary>
    public bool BakeAll { get; init; }

    /// <summary>One-frame hot-renderer request instead of a normal boot.</summary>
    public RendererSwitch? Resume { get; init; }

    /// <summary>
    /// A command-line window choice overrides the saved setting; an inherited
    /// environment variable does not.
    /// </summary>
    public bool WindowFromCommandLine { get; init; }

    /// <summary>
    /// The renderer the process boots first, wherever it came from. The
    /// settings pick only when the command line did not.
    /// </summary>
    public RendererBackend Renderer { get; init; }

    /// <summary>The shipped game's path variable.</summary>
    public static string GamePathVariable => GameTitle.Igi1.GamePathVariable;

    /// <summary>
    /// The help text for every switch. In a raw string literal the closing quotes' indentation is
    /// stripped from each line, so the option columns line up as written here. Defaults and
    /// implications stated here, such as -screenshot implying -frames 5, describe the parser's
    /// behaviour and have to change along with it.
    /// </summary>
    public static string Usage => """
        FentaTec desktop shell.

        usage:
          FentaTec.Desktop [options]

        options:
          -title <id>      The game to run: igi1 or igi2. Defaults to FENTATEC_TITLE, and
                           failing that to whichever is installed where the port can see
                           it. I.G.I. 2 is still in development.
          -game <dir>      Installation to read data from. Defaults to the chosen title's
                           own variable -- IGI_GAME_PATH for igi1, IGI2_GAME_PATH for
                           igi2 -- and failing that to an installation found beside the
                           executable or in the working directory, so putting FentaTec in
                           the game's own folder is enough on its own.
          -borderless      Cover the screen with an undecorated window at the monitor's
                           own resolution and refresh rate. This is the default.
          -window          Run windowed. Implied by -size.
          -fullscreen      Take over the monitor and switch its display mode.
                           -exclusive is the same thing.
          -size WxH        Client size when windowed or exclusive.
                           Default 640x480 windowed, the monitor's own fullscreen.
          -novsync         Do not wait for the vertical blank.
          -screenshot <f>  Write a BMP of the rendered frame and quit. Implies -frames 5.
          -frames <n>      Quit after n rendered frames. 0 runs until closed.
          -lockstep        Drive the simulation from a synthetic clock, one tick per loop pass,
                           instead of the wall clock. A run then depends only on its arguments,
                           which is what makes a capture reproducible. Capture only -- it uncaps
                           the simulation rate and is not how the game is meant to be played.
          -content <dir>   Stack a folder of asset overrides on top of the content load order,
                           for every title. Repeatable; the first named wins.
          -contentprofile <file>
                           The per-game content load order the launcher writes. Defaults to
                           FENTATEC_CONTENT_PROFILE. Without either, only the game folder's own
                           overrides folder is used. FENTATEC_OVERRIDES still adds one folder,
                           below any -content and above the profile.
          -streamline <dir>
                           The NVIDIA Streamline runtime (DLSS, ray reconstruction, frame generation,
                           Reflex) to load. Defaults to FENTATEC_STREAMLINE_PATH, which the launcher sets
                           when its runtime pack is installed, then third-party/streamline above the
                           executable. Every DLL in the folder must be NVIDIA-signed or none is loaded.
          -nostreamline    Run without the Streamline runtime even when it is installed.
          -streamline-dev  Load the development runtime from the folder's development subfolder:
                           NVIDIA's overlays and plugin configuration. Never for play.
          -runat <n> <cmd> Run one console statement on frame n, once. Unlike +<command>, which runs
                           before any level exists, this reaches a loaded world -- so a capture can fire
                           impact_test or blood_test and photograph the result.
          -benchmark <f>   Run 120 warm-up and 600 measured frames on a deterministic 120 Hz
                           presentation clock with 30 Hz simulation, then write JSON to <f>.
          -cutscene        Play the mission's authored opening cinematic. Cinematics already play by
                           default; this legacy flag remains accepted for capture-script compatibility.
          -skipcutscene    Skip the authored opening cinematic for scene benchmarks and references.
          -uiscale <n>     Magnify the 640x480-authored menus and HUD by a whole number.
                           0 (the default) picks one from the window size; 1 is the original's
                           own size, which on a modern display is very small.
          -screen <id>     Open on this menu screen instead of the one the script names.
                           mainmenu.qvm has 900 and 904-916.
          -campos X,Y,Z    Open the fly-through camera at this world position in metres.
          -camend X,Y,Z    Fly the free camera from its opening pose to this one over the frame
                           budget (implies -freecam). With -screenshot it writes one numbered
                           frame per rendered frame, for a moving-camera sequence -- the only way
                           to judge the temporal filters (GI, TAA) in motion. Pair with -frames.
          -yawend <rad>    Yaw the flight ends on. Defaults to the opening yaw (-yaw).
          -pitchend <rad>  Pitch the flight ends on. Defaults to the opening pitch (-pitch).
          -capturerate N   Render a -lockstep capture at N frames per second (60 for video) instead of one
                           frame per 30 Hz tick; the frames between ticks are blended as in play.
          -flightframes N  Finish the flight in N frames and hold the end pose for the rest of the
                           capture. Defaults to spreading the flight over every frame.
          -camswing <deg>  Add this much yaw on every other frame, so frames N and N+2 show the same view:
                           what differs between them depends on where the camera has looked.
          -camshake <deg>  Lay a handheld-camera shake of this peak amplitude over the pose, drifting
                           the way a hand does rather than jittering randomly. Implies a flight, so it
                           can be used on its own to shake a fixed viewpoint. Try 0.15 for a steady
                           hold, 0.5 for a walk, 1.5 for a run.
          -difficulty <d>  easy, normal or hard - the settings.qsc rows GD_1, GD_2 and GD_3
                           every soldier reads its combat numbers from. Default normal.
          -vanilla         The whole remaster track off: the retail menu system and the original's
                           picture, pacing and mix (implies -vanillamenu, +gfx_preset vanilla and
                           +snd_preset vanilla, including its 32-voice flat-panned audio). The
                           simulation stays at 30 Hz but the display is not held to it; -lockstep
                           is what restores the original's one-render-per-tick schedule.
          -vanillamenu     The byte-for-byte retail menu system instead of the cinematic shell,
                           over the modern renderer.
          -shelltab <s>    Open the cinematic shell on a section instead of its landing page:
                           campaign, settings, profile or extras. The shell's -screen.
          -entrycam <n>    Boot the shell on mission <n>, wait for its backdrop, then press Play by
                           itself, so the menu-to-mission entry can be measured and captured from a
                           known frame rather than from whenever somebody clicked.
          -entrytime <t>   The campaign's Time choice for -entrycam: default, day or night, chosen
                           a second before Play the way the dropdown chooses it.
          -missioncycle N  Abandon the mission to the campaign and play it again every N frames, so the
                           cost of leaving a level -- and whether it releases what it built -- can be
                           measured over many cycles instead of clicked through by hand.
          -titlecycle N    Switch to the next installed game every N frames, the same way choosing one
                           from the menu does. The largest teardown there is: the task loop, the
                           resource registry, the mission table and every renderer, all at once.
          -backdropcycle N Select the next mission in the menu every N frames, so the backdrop swap --
                           a whole level replaced while the loop keeps presenting -- can be run for as
                           long as it takes instead of clicked down the list by hand.
          -presetcycle N   Apply the next graphics preset every N frames, the way choosing one in
                           the settings does.
          -computercam <n> Open the map computer by itself on frame <n> of a mission, so its camera
                           move and display boot can be captured from a known frame. Pair with
                           -frames and -screenshot for the whole transition as a sequence.
          -poidump <f>     Find the places each mission's menu backdrop should circle, write them
                           to <f> as menu-cameras.json, and quit. Run once; the file it writes is
                           then edited by hand. Without it the places are found at load instead.
          -vanillarender   The cinematic shell over the original's render path
                           (shorthand for +gfx_preset vanilla).
          -bakeall         Trace every mission's global-illumination probe field, write it to the
                           cache and quit. Run once; ship the .giv files so no player traces a level.
          +<command>       Run a console statement at start-up, after settings.cfg has loaded.
                           Arguments run to the next + or -, so
                             +gfx_preset ultra +r_scale 0.8
                           is two statements. Press ` in game for the console, and
                           'cvarlist' or 'find <text>' to see what there is.
        """;

    /// <summary>
    /// All argument handling lives in HostOptionsParser, and this record only carries the result.
    /// Any switch added there needs a property here and a line in Usage.
    /// </summary>
    public static HostOptions Parse(string[] args) =>
        HostOptionsParser.Parse(args);
}
