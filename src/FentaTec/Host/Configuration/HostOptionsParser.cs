/*
 * Turns the host's argument array into a HostOptions record in one left-to-right pass. Parse walks
 * the array once. Words starting with '+' become startup console commands, and every other word is
 * matched as an option name. An option that needs a value pulls it through the Next helpers, which
 * move the shared loop index by ref, so the loop never sees a consumed value as an option. Later
 * options can overwrite what earlier ones set, so order matters where two touch one setting. After
 * the loop, window mode, size and free-camera text are settled, and any malformed or unknown word
 * throws ArgumentException.
 */
using System.Globalization;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Platform;
using FentaTec.Rendering;

namespace FentaTec.Host.Configuration;

/// <summary>
/// Parses the host's command line into <see cref="HostOptions"/>.
/// </summary>
internal static class HostOptionsParser
{
    /// <summary>
    /// Locals hold each setting's default until an option overwrites it; a setting given twice
    /// keeps its last value, and the tuple-valued options always replace all their parts at once.
    /// </summary>
    public static HostOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? gameDirectory = null;
        // The environment variable supplies the title unless -title comes later on the line;
        // either source is trimmed at the end, and a blank or whitespace-only title becomes null.
        string? windowTitle = Environment.GetEnvironmentVariable("FENTATEC_TITLE");
        AiDifficulty? startupDifficulty = null;
        WindowMode? windowMode = null;
        // Zero width means no size was given, which the window-mode resolution below relies on.
        var windowWidth = 0;
        var windowHeight = 0;
        var enableVSync = true;
        string? screenshotPath = null;
        var screenshotFrame = 0;
        var runScreen = 0;
        var missionId = 0;
        var logCameras = false;
        var lockstep = false;
        var freeCameraText = false;
        double? cameraX = null;
        double? cameraY = null;
        double? cameraZ = null;
        var cameraYaw = 0f;
        var cameraPitch = -0.12f;
        var cameraUp = 0f;
        double? cameraEndX = null;
        double? cameraEndY = null;
        double? cameraEndZ = null;
        float? cameraYawEnd = null;
        float? cameraPitchEnd = null;
        int? flightFrames = null;
        var flightDelay = 0;
        int? captureRate = null;
        var cameraShake = 0f;
        var cameraSwing = 0f;
        float? sunX = null;
        float? sunY = null;
        float? sunZ = null;
        string? lightingDumpPath = null;
        float? fieldOfView = null;
        var viewDistance = 0;
        var uiScaleText = 0;
        // Pairs of frame number and command text from -runat, kept in command-line order.
        var deferred = new List<(int, string)>();
        var contentDirectories = new List<string>();
        string? contentProfilePath = null;
        string? streamlineDirectory = null;
        var noStreamline = false;
        var streamlineDevelopment = false;
        var vanilla = false;
        string? shellTabText = null;
        var entryCamMission = 0;
        var entryTime = MissionTimeOfDay.Default;
        var computerCam = 0;
        var missionCycleFrames = 0;
        var titleCycleFrames = 0;
        var backdropCycleFrames = 0;
        var presetCycleFrames = 0;
        string? poiDumpPath = null;
        var playCutscenes = true;
        string? benchmarkPath = null;
        var noSave = false;
        var bakeAll = false;
        var startupCommands = new List<string>();
        // A single index serves the loop and the Next helpers, which advance it past each value
        // they read.
        for (var i = 0; i < args.Length; i++)
        {
            // A '+' word opens a console command, and the words after it are its arguments; for
            // example "+map foo bar -window" yields "map foo bar", and then -window is read as an
            // option.
            if (args[i].StartsWith('+'))
            {
                List<string> commandWords = new(1) { args[i][1..] };
                // Only a leading '+' or '-' ends the command; a word beginning with '/' is still
                // taken as an argument here, even though the option path below accepts '/' as a
                // prefix.
                while (i + 1 < args.Length && !args[i + 1].StartsWith('+') && !args[i + 1].StartsWith('-'))
                {
                    commandWords.Add(args[++i]);
                }

                // A bare "+" has no command name and is dropped, but the words after it have
                // already been consumed and are dropped with it.
                if (commandWords[0].Length > 0)
                {
                    startupCommands.Add(string.Join(' ', commandWords));
                }

                continue;
            }

            // Leading dashes and slashes are all stripped, so "--game", "/game" and "game" match
            // the same option; a stray word with no prefix is therefore read as an option name and
            // usually ends in the unknown-option error.
            var name = args[i].TrimStart('-', '/');

            if (name.Equals("window", StringComparison.OrdinalIgnoreCase))
            {
                windowMode = WindowMode.Windowed;
            }
            else if (name.Equals("borderless", StringComparison.OrdinalIgnoreCase))
            {
                windowMode = WindowMode.BorderlessFullscreen;
            }
            else if (name.Equals("fullscreen", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("exclusive", StringComparison.OrdinalIgnoreCase))
            {
                windowMode = WindowMode.ExclusiveFullscreen;
            }
            else if (name.Equals("novsync", StringComparison.OrdinalIgnoreCase))
            {
                enableVSync = false;
            }
            else if (name.Equals("game", StringComparison.OrdinalIgnoreCase))
            {
                gameDirectory = Next(args, ref i, "game");
            }
            else if (name.Equals("size", StringComparison.OrdinalIgnoreCase))
            {
                (windowWidth, windowHeight) = NextSize(args, ref i, "size");
            }
            else if (name.Equals("mission", StringComparison.OrdinalIgnoreCase))
            {
                missionId = NextInt(args, ref i, "mission", 1, "a mission id");
            }
            else if (name.Equals("difficulty", StringComparison.OrdinalIgnoreCase))
            {
                var difficultyText = Next(args, ref i, "difficulty");
                // The value is lowercased first, so "EASY", "Gd_1" and "1" all select Easy;
                // anything outside the three groups throws.
                startupDifficulty = difficultyText.ToLowerInvariant() switch
                {
                    "easy" or "gd_1" or "1" => AiDifficulty.Easy,
                    "gd_2" or "normal" or "2" => AiDifficulty.Normal,
                    "hard" or "gd_3" or "3" => AiDifficulty.Hard,
                    _ => throw new ArgumentException(
                        $"-difficulty expects easy, normal or hard, got '{difficultyText}'.", nameof(args))
                };
            }
            else if (name.Equals("uiscale", StringComparison.OrdinalIgnoreCase))
            {
                uiScaleText = NextInt(args, ref i, "uiscale", 0,
                    "0 for automatic or a positive whole number");
            }
            else if (name.Equals("title", StringComparison.OrdinalIgnoreCase))
            {
                windowTitle = Next(args, ref i, "title");
            }
            else if (name.Equals("screenshot", StringComparison.OrdinalIgnoreCase))
            {
                screenshotPath = Next(args, ref i, "screenshot");
                // A screenshot defaults to frame 5 only while no frame has been set. "-frames 10
                // -screenshot x" keeps 10, and "-screenshot x -frames 10" also ends at 10, but
                // "-frames 0 -screenshot x" becomes 5.
                if (screenshotFrame == 0)
                {
                    screenshotFrame = 5;
                }
            }
            else if (name.Equals("dumplighting", StringComparison.OrdinalIgnoreCase))
            {
                lightingDumpPath = Next(args, ref i, "dumplighting");
            }
            else if (name.Equals("frames", StringComparison.OrdinalIgnoreCase))
            {
                // Zero is accepted here; when -screenshot comes after it, that zero is replaced by
                // the default of 5.
                screenshotFrame = NextInt(args, ref i, "frames", 0, "a non-negative count");
            }
            else if (name.Equals("yaw", StringComparison.OrdinalIgnoreCase))
            {
                // Next takes the following word whatever its prefix, so negative values such as
                // "-yaw -0.5" are read as values, not as options.
                cameraYaw = NextFloat(args, ref i, "yaw",
                    expects: "a number of radians");
            }
            else if (name.Equals("pitch", StringComparison.OrdinalIgnoreCase))
            {
                cameraPitch = NextFloat(args, ref i, "pitch");
            }
            else if (name.Equals("up", StringComparison.OrdinalIgnoreCase))
            {
                cameraUp = NextFloat(args, ref i, "up");
            }
            else if (name.Equals("campos", StringComparison.OrdinalIgnoreCase))
            {
                (cameraX, cameraY, cameraZ) = NextDoubleTriple(
                    args, ref i, "campos", "X,Y,Z in metres");
            }
            else if (name.Equals("sundir", StringComparison.OrdinalIgnoreCase))
            {
                (sunX, sunY, sunZ) = NextFloatTriple(
                    args, ref i, "sundir", "X,Y,Z pointing towards the sun");
            }
            else if (name.Equals("camend", StringComparison.OrdinalIgnoreCase))
            {
                (cameraEndX, cameraEndY, cameraEndZ) = NextDoubleTriple(
                    args, ref i, "camend", "X,Y,Z in metres");
            }
            else if (name.Equals("yawend", StringComparison.OrdinalIgnoreCase))
            {
                cameraYawEnd = NextFloat(args, ref i, "yawend");
            }
            else if (name.Equals("pitchend", StringComparison.OrdinalIgnoreCase))
            {
                cameraPitchEnd = NextFloat(args, ref i, "pitchend");
            }
            else if (name.Equals("camshake", StringComparison.OrdinalIgnoreCase))
            {
                cameraShake = NextFloat(args, ref i, "camshake");
                // A negative amplitude is rejected. A positive one also switches on free-camera
                // text after the loop, while zero leaves that alone.
                if (cameraShake < 0f)
                {
                    throw new ArgumentException(
                        $"-camshake expects a non-negative amplitude in degrees, got '{cameraShake}'.",
                        nameof(args));
                }
            }
            else if (name.Equals("camswing", StringComparison.OrdinalIgnoreCase))
            {
                cameraSwing = NextFloat(args, ref i, "camswing");
            }
            else if (name.Equals("flightdelay", StringComparison.OrdinalIgnoreCase))
            {
                flightDelay = NextInt(args, ref i, "flightdelay", 0,
                    "a non-negative frame count", CultureInfo.InvariantCulture);
            }
            else if (name.Equals("capturerate", StringComparison.OrdinalIgnoreCase))
            {
                captureRate = NextInt(args, ref i, "capturerate", 1,
                    "a positive frame rate", CultureInfo.InvariantCulture);
            }
            else if (name.Equals("flightframes", StringComparison.OrdinalIgnoreCase))
            {
                flightFrames = NextInt(args, ref i, "flightframes", 1,
                    "a positive frame count", CultureInfo.InvariantCulture);
            }
            else if (name.Equals("fov", StringComparison.OrdinalIgnoreCase))
            {
                // Horizontal degrees of view.
                var text = Next(args, ref i, "fov");
                // Both bounds are exclusive, so 1 and 179 themselves are refused while 90 or 178.5
                // pass; the value is read in the invariant culture, so the decimal mark is always
                // '.'.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var degrees) || degrees is <= 1f or >= 179f)
                {
                    throw new ArgumentException(
                        $"-fov expects horizontal degrees between 1 and 179, got '{text}'.", nameof(args));
                }

                fieldOfView = degrees;
            }
            else if (name.Equals("viewdist", StringComparison.OrdinalIgnoreCase))
            {
                // The draw distance; zero keeps the view's own distance.
                viewDistance = NextInt(args, ref i, "viewdist", 0, "a non-negative number");
            }
            else if (name.Equals("camlog", StringComparison.OrdinalIgnoreCase))
            {
                logCameras = true;
            }
            else if (name.Equals("runat", StringComparison.OrdinalIgnoreCase))
            {
                // -runat consumes two words, a frame number of at least zero and then the command
                // text; "-runat 120 screenshot" queues (120, "screenshot").
                var frame = NextInt(args, ref i, "runat", 0, "a non-negative frame");
                deferred.Add((frame, Next(args, ref i, "runat")));
            }
            else if (name.Equals("content", StringComparison.OrdinalIgnoreCase))
            {
                // An additional data folder; the option may be repeated.
                contentDirectories.Add(Next(args, ref i, "content"));
            }
            else if (name.Equals("contentprofile", StringComparison.OrdinalIgnoreCase))
            {
                contentProfilePath = Next(args, ref i, "contentprofile");
            }
            else if (name.Equals("streamline", StringComparison.OrdinalIgnoreCase))
            {
                streamlineDirectory = Next(args, ref i, "streamline");
            }
            else if (name.Equals("nostreamline", StringComparison.OrdinalIgnoreCase))
            {
                noStreamline = true;
            }
            else if (name.Equals("streamline-dev", StringComparison.OrdinalIgnoreCase))
            {
                streamlineDevelopment = true;
            }
            else if (name.Equals("lockstep", StringComparison.OrdinalIgnoreCase))
            {
                lockstep = true;
            }
            else if (name.Equals("nosave", StringComparison.OrdinalIgnoreCase))
            {
                // Leaves campaign saves and the options file untouched, so repeated
                // captures start from the same state.
                noSave = true;
            }
            else if (name.Equals("benchmark", StringComparison.OrdinalIgnoreCase))
            {
                benchmarkPath = Next(args, ref i, "benchmark");

                // A benchmark's numbers are only comparable between runs when
                // every run simulates the same frames.
                lockstep = true;

                // Presenting every frame would measure the VSync cap, not the
                // renderer.
                enableVSync = false;

                // The benchmark overwrites the screenshot frame even when one was set before. A
                // later -frames can still change it, while a later -screenshot keeps 727 because
                // the frame is no longer zero.
                screenshotFrame = 727;

                // Per-stage timings.
                startupCommands.Add("r_perflog 1");
            }
            else if (name.Equals("freecam", StringComparison.OrdinalIgnoreCase))
            {
                freeCameraText = true;
            }
            else if (name.Equals("cutscene", StringComparison.OrdinalIgnoreCase))
            {
                // -cutscene and -skipcutscene overwrite the same flag, so whichever comes last
                // decides.
                playCutscenes = true;
            }
            else if (name.Equals("skipcutscene", StringComparison.OrdinalIgnoreCase))
            {
                playCutscenes = false;
            }
            else if (name.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
            {
                // The retail shell together with the retail graphics, sound and
                // gameplay presets.
                vanilla = true;
                // These presets go to the end of the startup commands, after any '+' commands
                // typed earlier on the line and before any typed later.
                startupCommands.Add("gfx_preset vanilla");
                startupCommands.Add("snd_preset vanilla");
                startupCommands.Add("g_preset vanilla");
            }
            else if (name.Equals("vanillamenu", StringComparison.OrdinalIgnoreCase))
            {
                // The retail shell only; unlike `vanilla` this does not add the
                // gfx/snd/g preset commands.
                vanilla = true;
            }
            else if (name.Equals("poidump", StringComparison.OrdinalIgnoreCase))
            {
                poiDumpPath = Next(args, ref i, "poidump");
            }
            else if (name.Equals("shelltab", StringComparison.OrdinalIgnoreCase))
            {
                // Opens the startup shell on a named tab instead of the
                // default one.
                shellTabText = Next(args, ref i, "shelltab");
            }
            else if (name.Equals("entrycam", StringComparison.OrdinalIgnoreCase))
            {
                entryCamMission = NextInt(args, ref i, "entrycam", 1, "a mission id");
            }
            else if (name.Equals("entrytime", StringComparison.OrdinalIgnoreCase))
            {
                var text = Next(args, ref i, "entrytime");
                // Enum.TryParse also accepts numeric text, so the IsDefined check is what rejects
                // a number that names no member.
                if (!Enum.TryParse(text, ignoreCase: true, out entryTime) ||
                    !Enum.IsDefined(entryTime))
                {
                    throw new ArgumentException(
                        $"-entrytime expects default, day or night, got '{text}'.", nameof(args));
                }
            }
            else if (name.Equals("computercam", StringComparison.OrdinalIgnoreCase))
            {
                computerCam = NextInt(args, ref i, "computercam", 0, "a frame number");
            }
            else if (name.Equals("missioncycle", StringComparison.OrdinalIgnoreCase))
            {
                // Cycles the mission shown, one per given number of frames.
                missionCycleFrames = NextInt(args, ref i, "missioncycle", 1, "a frame count");
            }
            else if (name.Equals("titlecycle", StringComparison.OrdinalIgnoreCase))
            {
                titleCycleFrames = NextInt(args, ref i, "titlecycle", 1, "a frame count");
            }
            else if (name.Equals("backdropcycle", StringComparison.OrdinalIgnoreCase))
            {
                backdropCycleFrames = NextInt(args, ref i, "backdropcycle", 1, "a frame count");
            }
            else if (name.Equals("presetcycle", StringComparison.OrdinalIgnoreCase))
            {
                presetCycleFrames = NextInt(args, ref i, "presetcycle", 1, "a frame count");
            }
            else if (name.Equals("vanillarender", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike -vanilla, this adds only the graphics preset and leaves the retail-shell
                // flag unchanged.
                startupCommands.Add("gfx_preset vanilla");
            }
            else if (name.Equals("bakeall", StringComparison.OrdinalIgnoreCase))
            {
                bakeAll = true;
            }
            else if (name.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                // -player clears free-camera text, but the check after the loop turns it back on
                // if any camera end, end angle or shake was given.
                freeCameraText = false;
            }
            else if (name.Equals("screen", StringComparison.OrdinalIgnoreCase))
            {
                runScreen = NextInt(args, ref i, "screen", 0, "a screen id");
            }
            else
            {
                // Any name not matched above stops parsing; the message quotes the word as typed,
                // prefix included.
                throw new ArgumentException($"Unknown option '{args[i]}'.", nameof(args));
            }
        }

        // Without an explicit mode, a -size asks for a window and anything else
        // runs borderless.
        var windowModeResolved = windowMode ?? (windowWidth > 0
            ? WindowMode.Windowed
            : WindowMode.BorderlessFullscreen);
        // A window with no size falls back to 640x480. For example, a lone -window gives 640x480
        // windowed, and a lone "-size 1280x720" gives a 1280x720 window. "-borderless -size
        // 1280x720" stays borderless and still passes the size on.
        if (windowModeResolved == WindowMode.Windowed && windowWidth <= 0)
        {
            windowWidth = 640;
            windowHeight = 480;
        }

        // These options describe a camera flight or shake, so they force free-camera text on
        // regardless of -player; -campos alone does not.
        if (cameraEndX is not null || cameraYawEnd is not null ||
            cameraPitchEnd is not null || cameraShake > 0f)
        {
            // Any of these asks about a camera the caller is controlling.
            freeCameraText = true;
        }

        // The triple helpers set X, Y and Z together, so whenever X is non-null the other two are
        // as well. WindowFromCommandLine is true only when a mode option or -size was given, not
        // when 640x480 came from the default.
        return new HostOptions(
            gameDirectory,
            string.IsNullOrWhiteSpace(windowTitle) ? null : windowTitle.Trim(),
            windowModeResolved,
            windowWidth,
            windowHeight,
            enableVSync,
            screenshotPath,
            screenshotFrame,
            runScreen,
            missionId,
            logCameras,
            lockstep,
            freeCameraText,
            cameraYaw,
            cameraPitch,
            cameraUp,
            viewDistance,
            uiScaleText)
        {
            CameraPosition = cameraX is null ? null : (cameraX.Value, cameraY!.Value, cameraZ!.Value),
            SunDirection = sunX is null ? null : (sunX.Value, sunY!.Value, sunZ!.Value),
            LightingDumpPath = lightingDumpPath,
            FieldOfView = fieldOfView,
            CameraEnd = cameraEndX is null ? null : (cameraEndX.Value, cameraEndY!.Value, cameraEndZ!.Value),
            CameraYawEnd = cameraYawEnd,
            CameraPitchEnd = cameraPitchEnd,
            FlightFrames = flightFrames,
            FlightDelay = flightDelay,
            CaptureRate = captureRate,
            CameraShake = cameraShake,
            CameraSwing = cameraSwing,
            Difficulty = startupDifficulty,
            StartupCommands = startupCommands,
            DeferredCommands = deferred,
            ContentDirectories = contentDirectories,
            ContentProfilePath = contentProfilePath,
            StreamlineDirectory = streamlineDirectory,
            NoStreamline = noStreamline,
            StreamlineDevelopment = streamlineDevelopment,
            VanillaMenu = vanilla,
            ShellTab = shellTabText,
            WindowFromCommandLine = windowMode is not null || windowWidth > 0,
            EntryCamMission = entryCamMission,
            EntryTime = entryTime,
            ComputerCamFrame = computerCam,
            MissionCycleFrames = missionCycleFrames,
            TitleCycleFrames = titleCycleFrames,
            BackdropCycleFrames = backdropCycleFrames,
            PresetCycleFrames = presetCycleFrames,
            ShowcasePointDump = poiDumpPath,
            PlayCutscenes = playCutscenes,
            BenchmarkPath = benchmarkPath,
            NoSave = noSave,
            BakeAll = bakeAll
        };
    }

    /// <summary>
    /// Reads the word after the option and leaves index on it, so the caller's loop increment moves
    /// on to the next option; it throws when the option is the last word.
    /// </summary>
    private static string Next(string[] args, ref int index, string option)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"-{option} expects a value.", nameof(args));
        }

        // The value is returned as it is, even if it looks like another option, such as "-title
        // -window".
        return args[++index];
    }

    /// <summary>
    /// Reads an integer no smaller than minimum. For example, with minimum 1, "-mission 0" throws
    /// and "-mission 3" returns 3.
    /// </summary>
    private static int NextInt(string[] args, ref int index, string option,
        int minimum, string expects, CultureInfo? culture = null)
    {
        // Without a culture the value is read in the current one; automation
        // counters pass the invariant culture.
        var text = Next(args, ref index, option);
        // Without a culture, int.TryParse uses the current culture's default integer style; with
        // one, NumberStyles.Integer is applied in that culture. Either way, a value below minimum
        // fails like unparsable text.
        if (!(culture is null
                ? int.TryParse(text, out var value)
                : int.TryParse(text, NumberStyles.Integer, culture, out value)) ||
            value < minimum)
        {
            throw new ArgumentException($"-{option} expects {expects}, got '{text}'.", nameof(args));
        }

        return value;
    }

    private static float NextFloat(string[] args, ref int index, string option,
        string expects = "a number")
    {
        var text = Next(args, ref index, option);
        // Floats are always read in the invariant culture, so "0.25" means a quarter on every
        // machine, and a comma is not taken as the decimal mark.
        if (!float.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value))
        {
            throw new ArgumentException($"-{option} expects {expects}, got '{text}'.", nameof(args));
        }

        return value;
    }

    private static (int Width, int Height) NextSize(string[] args, ref int index, string option)
    {
        var text = Next(args, ref index, option);
        // Splitting on both 'x' and 'X' takes "1280x720" or "1280X720" and gives (1280, 720).
        // "1280x720x2" has three parts and a zero or negative side fails, so both throw.
        var parts = text.Split('x', 'X');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var width) ||
            !int.TryParse(parts[1], out var height) || width <= 0 || height <= 0)
        {
            throw new ArgumentException($"-{option} expects WIDTHxHEIGHT, got '{text}'.", nameof(args));
        }

        return (width, height);
    }

    private static (double X, double Y, double Z) NextDoubleTriple(string[] args, ref int index,
        string option, string expects)
    {
        var text = Next(args, ref index, option);
        var parts = text.Split(',');
        // Exactly three comma-separated parts are required. Because the parts are read in the
        // invariant culture, commas only separate them and never act as decimal marks;
        // "12.5,-3,40" gives (12.5, -3, 40).
        if (parts.Length != 3 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            throw new ArgumentException($"-{option} expects {expects}, got '{text}'.", nameof(args));
        }

        return (x, y, z);
    }

    private static (float X, float Y, float Z) NextFloatTriple(string[] args, ref int index,
        string option, string expects)
    {
        var text = Next(args, ref index, option);
        var parts = text.Split(',');
        // Matches NextDoubleTriple except that it yields floats; the sun direction is returned as
        // typed.
        if (parts.Length != 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            throw new ArgumentException($"-{option} expects {expects}, got '{text}'.", nameof(args));
        }

        return (x, y, z);
    }

}
