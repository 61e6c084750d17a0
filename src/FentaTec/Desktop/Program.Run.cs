using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using FentaTec.Audio;
using FentaTec.Audio.OpenAL;
using FentaTec.Core.Configuration;
using FentaTec.Core.Content;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Threading;
using FentaTec.Core.Titles;
using FentaTec.Editor;
using FentaTec.Engine.Configuration;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Multiplayer;
using FentaTec.Host;
using FentaTec.Host.Configuration;
using FentaTec.Host.Infrastructure;
using FentaTec.Host.Multiplayer;
using FentaTec.Modding;
using FentaTec.Net;
using FentaTec.Net.Rooms;
using FentaTec.Net.Udp;
using FentaTec.Net.WebRtc;
using FentaTec.Platform;
using FentaTec.Platform.Desktop;
using FentaTec.Rendering;
using FentaTec.Rendering.D3D12.Rhi;
using FentaTec.Rendering.OpenGL;
using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Rhi;

namespace FentaTec.Desktop;

internal partial class Program
{
    /// <summary>The line <c>-renderer</c> adds to the help text; the host options parser does not know it.</summary>
    private const string RendererUsage = """
          -renderer <api>  The graphics API: auto, vulkan, opengl, webgpu or d3d12 (Windows only).
                           Defaults to the r_renderer setting.
        """;

    /// <summary>
    /// Reads the command line, finds the game, and runs the host over a window and a device until it
    /// exits; a renderer switch rebuilds window, device and host in the same place and goes on.
    /// </summary>
    internal static int Run(string[] args, IFentaTecLogger logger)
    {
        SessionArguments session;
        HostOptions options;
        string? rendererName;
        try
        {
            // The multiplayer switches come out first; -renderer next; the rest are the host's.
            session = SessionArguments.Parse(args, out string[] rest);
            rendererName = TakeRenderer(ref rest);
            if (rendererName is not null && !RendererSwitchOrder.IsKnown(rendererName))
                throw new ArgumentException($"-renderer expects auto, vulkan, opengl, webgpu or d3d12, got '{rendererName}'.");
            options = HostOptions.Parse(rest);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            return Fail(logger, $"{ex.Message}\n\n{HostOptions.Usage}\n{RendererUsage}\n{SessionArguments.Usage}");
        }

        // Each title's data root: its variable, beside the program, the working directory, then its known installs.
        Dictionary<GameTitle, string?> roots = [];
        string? RootOf(GameTitle title) => roots.TryGetValue(title, out string? root) ? root : roots[title] = GameProfileResolver.DiscoverDataRoot(
            [Environment.GetEnvironmentVariable(title.GamePathVariable) ?? string.Empty,
                AppContext.BaseDirectory, Environment.CurrentDirectory, .. GameInstalls.Find(title)],
            title);
        Dictionary<GameTitle, ModSet> mods = [];
        DesktopTitleCatalog catalog = new(RootOf, title => mods.GetValueOrDefault(title, ModSet.None));

        // The title: -title or FENTATEC_TITLE names it, else the first one installed where it is
        // looked for; -game names the folder it starts from.
        GameTitle[] titles = [.. catalog.Titles.Where(t => options.Title is not { } id || string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))];
        if (titles.Length == 0)
            return Fail(logger, $"There is no title '{options.Title}'; this build runs {string.Join(" and ", catalog.Titles.Select(t => t.Id))}.");
        GameTitle? startOn = options.GamePath is { } named
            ? GameProfileResolver.Discover([named], titles)?.Title
            : titles.FirstOrDefault(t => RootOf(t) is not null);
        if (startOn is null)
            return Fail(logger, $"No installation of {string.Join(" or ", titles.Select(t => t.DisplayName))} was found"
                + (options.GamePath is { } path ? $" in {path}." : ". Name its folder with -game <dir>."));
        string gamePath = roots[startOn] = options.GamePath ?? RootOf(startOn)!;

        // The launcher's selection of mods (FENTATEC_MOD_PROFILE), read for each title it names.
        string? modProfile = Environment.GetEnvironmentVariable(ModProfile.EnvironmentVariable);
        try
        {
            if (!string.IsNullOrWhiteSpace(modProfile))
            {
                ModProfile profile = ModProfile.Read(modProfile);
                foreach (GameTitle title in catalog.Titles)
                    mods[title] = ReadMods(profile.For(title.Id), () => RootOf(title) ?? string.Empty, logger);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ModLoadException)
        {
            return Fail(logger, $"The mods of {modProfile} could not be loaded: {ex.Message}");
        }

        // The saved choice, read as the console's settings file will load it; a lockstep capture reads no settings.
        if (rendererName is null && !options.Lockstep && SettingsFile.ReadAssignment(SettingsPaths.GetSettingsPath(), DisplayCVars.Renderer.Name) is { } saved)
            DisplayCVars.Renderer.TrySetText(saved, out _);
        RendererBackend backend = rendererName is not null
            ? RendererSwitchOrder.Parse(rendererName)
            : RendererBackends.Resolve(DisplayCVars.Renderer.Value);
        string version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";
        // Where no OpenAL library is installed the game runs silent through the null device.
        IAudioDeviceFactory audio = NativeLibrary.TryLoad(
            OperatingSystem.IsWindows() ? "OpenAL32.dll" : OperatingSystem.IsMacOS() ? "libopenal.dylib" : "libopenal.so.1", out _)
            ? OpenAlAudioDeviceFactory.Instance
            : NullAudioDeviceFactory.Instance;
        DesktopPlatformHost platform = new();
        IHostTickObserver? observer = null;
        RendererSwitch? resume = null;
        HashSet<RendererBackend> tried = [];
        IRtcPeerFactory? peers = DataChannelPeerFactory.IsAvailable() ? new DataChannelPeerFactory(logger) : null;
        while (true)
        {
            // The session begins before the first host and is carried across a renderer switch; a
            // client's host starts the map its server or demo plays where -mission names none.
            try
            {
                int mission = options.StartMission;
                observer ??= StartSession(session, startOn.Id, ref mission, version, peers, logger);
                options = options with { StartMission = mission };
            }
            catch (Exception ex) when (ex is ArgumentException or PlatformException or System.Net.Sockets.SocketException or IOException or InvalidDataException)
            {
                return Fail(logger, $"The multiplayer session could not be started: {ex.Message}", 4, ex);
            }

            // -runat statements run once, in the first run; a resumed run would repeat them (a switch, again and again).
            HostOptions run = options with { GamePath = gamePath, Title = startOn.Id, Renderer = backend, Resume = resume, DeferredCommands = resume is null ? options.DeferredCommands : [] };
            using SilkGameWindow window = new(
                new WindowSettings(startOn.DisplayName, run.Width, run.Height, run.Mode, CursorVisible: false, run.VSync),
                GraphicsFor(backend));
            DisplayReport.Report(window, run, logger);

            IDisposable? owner = null;
            IRhiDevice rhi;
            try
            {
                rhi = CreateDevice(window, backend, run, logger, out owner);
            }
            catch (Exception ex)
            {
                // A backend that cannot start here gives way to the next in the rotation, each tried once.
                tried.Add(backend);
                if (tried.Contains(RendererSwitchOrder.Next(backend)))
                    return Fail(logger, $"{RendererSwitchOrder.Describe(backend)} could not be started: {ex.Message}", 3, ex);
                logger.Warning("Desktop", $"{RendererSwitchOrder.Describe(backend)} could not be started ({ex.Message.Split('\n')[0]}); trying {RendererSwitchOrder.Describe(RendererSwitchOrder.Next(backend))}.");
                backend = RendererSwitchOrder.Next(backend);
                continue;
            }

            int exitCode;
            RendererSwitch? switched;
            using (owner)
            using (GraphicsDevice device = new(rhi, new DisplayMode(window.Width, window.Height, 32, window.RefreshRate), run.ScreenshotPath is not null, logger))
            {
                VirtualFileSystem files = new(logger);
                files.RegisterDevice(new LocalFileDevice(gamePath, "LOCAL"));
                catalog.TryResolve(startOn, out var binding);
                FileSystemConfig.LoadOrDefault(Path.Combine(gamePath, FileSystemConfig.DefaultFileName), binding!.Runtime.Layout).ApplyTo(files);

                using GameHost host = new(platform, window, device, audio,
                    ThreadPoolWorkScheduler.Instance, AlwaysReadyLoadGate.Instance, catalog, startOn, files, run, gamePath, logger)
                {
                    RoomPeers = peers,
                    OpenUdp = port => UdpTransport.Open(port),
                    EditorFactory = new EditorFactory(),
                    TickObserver = observer,
                };
                exitCode = host.Run();
                switched = host.RendererSwitchRequest;
                observer = host.TickObserver;
            }

            if (switched is null)
            {
                (observer as IDisposable)?.Dispose();
                return exitCode;
            }

            // The next run wakes over the requested backend, the title and data root it was on.
            logger.Information("Desktop", $"Switching renderer from {RendererSwitchOrder.Describe(backend)}.");
            backend = switched.Target is { } target ? RendererBackends.Resolve(target) : RendererSwitchOrder.Next(backend);
            startOn = switched.Title ?? startOn;
            gamePath = switched.DataRoot ?? gamePath;
            roots[startOn] = gamePath;
            resume = switched;
        }
    }

    /// <summary>
    /// The mods a title's profile entries turn on, in their order, each read from the <c>mod.json</c>
    /// of its folder; a folder named relatively lies under the title's game root.
    /// </summary>
    private static ModSet ReadMods(IReadOnlyList<ModProfileEntry> entries, Func<string> gameRoot, IFentaTecLogger logger)
    {
        List<InstalledMod> installed = [];
        foreach (ModProfileEntry entry in entries.Where(e => e.Enabled))
        {
            string folder = Path.Combine(gameRoot(), entry.Path);
            ModManifest manifest = ModManifest.Parse(File.ReadAllText(Path.Combine(folder, ModManifest.FileName)));
            // This build loads no mod code: a mod naming an assembly brings its data, campaigns and passes.
            if (manifest.RunsCode)
                logger.Warning("Mods", $"The code of mod '{manifest.Id}' ({manifest.Assembly}) is not loaded.");
            installed.Add(new InstalledMod(manifest, folder, null));
        }

        return installed.Count == 0 ? ModSet.None : new ModSet(installed);
    }

    /// <summary>Takes <c>-renderer &lt;api&gt;</c> out of the arguments and returns its value, or null when absent.</summary>
    private static string? TakeRenderer(ref string[] args)
    {
        int at = Array.FindLastIndex(args, a => a.TrimStart('-', '/').Equals("renderer", StringComparison.OrdinalIgnoreCase));
        if (at < 0)
            return null;
        if (at + 1 >= args.Length)
            throw new ArgumentException("-renderer expects a value.");
        string value = args[at + 1];
        args = [.. args[..at], .. args[(at + 2)..]];
        return value;
    }

    /// <summary>The device of <paramref name="backend"/> over the window; <paramref name="owner"/> is what must be disposed after it.</summary>
    private static IRhiDevice CreateDevice(SilkGameWindow window, RendererBackend backend, HostOptions options, IFentaTecLogger logger, out IDisposable? owner)
    {
        (int width, int height) = window.FramebufferSize;
        switch (backend)
        {
            case RendererBackend.OpenGL:
                GlRhiDevice gl = GlRhiDevice.Create(new SilkGlSurface(window), width, height, options.VSync, logger, GlRhiDevice.ValidationFromEnvironment);
                owner = gl;
                return gl;
            case RendererBackend.WebGpu:
                var webGpu = WebGpuWindow.Create(window, width, height, options.VSync);
                owner = webGpu;
                return webGpu;
            case RendererBackend.D3D12:
                var d3d12 = D3D12Rhi.CreateForWindow(window.NativeHandles?.Window ?? 0, width, height, options.VSync, logger, streamline: StreamlineLocator.Locate(options));
                owner = d3d12;
                return d3d12.Device;
            default:
                var vulkan = VulkanRhi.CreateForSurface(
                    new VulkanSurfaceProvider(window.VkSurface ?? throw new PlatformException("The window gives no Vulkan surface.")),
                    width, height, options.VSync, logger, streamline: StreamlineLocator.Locate(options));
                owner = vulkan;
                return vulkan.Device;
        }
    }

    /// <summary>
    /// The multiplayer session the command line asks for: a room by code (-join, -host), a LAN
    /// server (-listen) or a server by address (-connect); null for none. A client's
    /// <paramref name="mission"/>, where -mission names none, becomes the map its demo recorded or
    /// its server answers the browser's question with, as the menu's join starts it.
    /// </summary>
    private static IHostTickObserver? StartSession(SessionArguments session, string titleId, ref int mission, string version, IRtcPeerFactory? peers, IFentaTecLogger logger)
    {
        if (session.Join is not null || session.Host)
            return peers is not null
                ? RoomSessions.Start(session, titleId, mission, version, peers, logger) as IHostTickObserver
                : throw new PlatformException("Rooms need the WebRTC data channel library, which is not installed.");
        if (session.Listen)
            return new HostedSession(UdpTransport.Open(session.Port),
                new HostedSessionOptions(session.ServerName, session.MaxPlayers, session.Password, session.Mode,
                    mission.ToString(CultureInfo.InvariantCulture), version, IncludesHost: true, HostName: session.PlayerName, HostSkin: session.Skin),
                titleId, 30, logger);
        if (session.Demo is { } demo)
        {
            // A saved demo is joined as a server would be: its playback answers the join and
            // hands on what was recorded (-playdemo).
            using FileStream file = File.OpenRead(demo);
            (DemoHeader header, IReadOnlyList<DemoMessage> messages) = DemoFile.Read(file);
            if (mission <= 0 && int.TryParse(header.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out int map))
                mission = map;
            return new SessionClient(new DemoPlayback(header, messages), NetAddress.Loopback(session.Port),
                new JoinRequest(session.PlayerName, version, session.Password), header.Title, logger) { Mode = header.Mode };
        }
        if (session.Connect is { } address)
        {
            NetAddress server = UdpTransport.Parse(address, session.Port) ?? throw new ArgumentException($"-connect: '{address}' is no address.");
            if (mission <= 0)
                mission = ServerProbe.MissionOf(ServerProbe.Ask(UdpTransport.Open(0), server, titleId)) ?? 0;
            return new SessionClient(UdpTransport.Open(0), server,
                new JoinRequest(session.PlayerName, version, session.Password, Skin: session.Skin), titleId, logger) { Mode = session.Mode };
        }
        return null;
    }
}
