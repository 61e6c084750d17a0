using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Desktop;
using FentaTec.Engine.Titles;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.World;
using FentaTec.Host.Dedicated;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Titles;
using FentaTec.Net.Udp;

namespace FentaTec.Server;

/// <summary>
/// The headless dedicated server that <see cref="DedicatedServerLaunch"/> starts: the title's hosted
/// session on the UDP port of <c>server.cfg</c> over the level its rotation names (<see cref="ServerLevel"/>),
/// its bans, its master listing, and the server console read off standard input until <c>quit</c>.
/// </summary>
internal static class Program
{
    private const string LogCategory = "Server";

    /// <summary>Ticks a second, the rate the desktop's hosted sessions run at.</summary>
    private const int TickRate = 30;

    private const string Usage = "FentaTec.Server -config <server.cfg> -title <id> [-game <dir>]";

    private static int Main(string[] args)
    {
        string config = ServerConfig.DefaultFileName;
        string titleId = GameTitle.All[0].Id;
        string? game = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Every option takes the word after it; anything else stops the start.
            string? value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i].ToLowerInvariant())
            {
                case "-config" when value is not null: config = value; i++; break;
                case "-title" when value is not null: titleId = value; i++; break;
                case "-game" when value is not null: game = value; i++; break;
                default:
                    Console.Error.WriteLine($"'{args[i]}' is not understood. {Usage}");
                    return 2;
            }
        }

        GameTitle? title = GameTitle.All.FirstOrDefault(t => string.Equals(t.Id, titleId, StringComparison.OrdinalIgnoreCase));
        if (title is null)
        {
            Console.Error.WriteLine($"There is no title '{titleId}'; this build serves {string.Join(" and ", GameTitle.All.Select(t => t.Id))}.");
            return 2;
        }

        List<string> problems = [];
        ServerConfig settings = ServerConfig.Load(config, problems);
        // The bans and log files are named relative to the configuration's own folder.
        string folder = Path.GetDirectoryName(Path.GetFullPath(config)) ?? Environment.CurrentDirectory;

        using LogRouter logger = new(LogLevelPolicy.FromEnvironment(LogLevel.Information));
        logger.AddSink(new ConsoleSink());
        try
        {
            logger.AddSink(FileSink.Open(Path.Combine(folder, settings.LogFile)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            logger.Warning(LogCategory, $"No log file this run: {ex.Message}");
        }

        using IDisposable crashes = CrashLogging.Install(logger);
        foreach (string problem in problems)
            logger.Warning(LogCategory, $"{config}: {problem}");

        BanList bans = new(Path.Combine(folder, settings.BansFile));
        if (bans.Load() is { } unread)
            logger.Warning(LogCategory, unread);

        // The first rotation entry is played first; server.cfg without one plays mission 1.
        RotationEntry first = settings.Rotation.Count > 0 ? settings.Rotation[0] : new RotationEntry(1, string.Empty);
        string version = typeof(HostedSession).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";
        // A dedicated server keeps a recording only where server.cfg asks for one (record_demos 1).
        NetCVars.HostRecord.Value = settings.RecordDemos;
        HostedSession session;
        try
        {
            session = new HostedSession(UdpTransport.Open(settings.Port),
                new HostedSessionOptions(settings.Name, settings.MaxPlayers, settings.Password,
                    first.Mode.Length > 0 ? first.Mode : GameModes.Objective, first.Mission.ToString(CultureInfo.InvariantCulture), version,
                    IncludesHost: false, MaxPerAddress: settings.MaxPerAddress),
                title.Id, TickRate, logger);
        }
        catch (SocketException ex)
        {
            logger.Error(LogCategory, $"UDP port {settings.Port} could not be opened: {ex.Message}", ex);
            return 3;
        }

        // The game folder: -game, else where the desktop looks for the title's data.
        string? root = game ?? GameProfileResolver.DiscoverDataRoot(
            [Environment.GetEnvironmentVariable(title.GamePathVariable) ?? string.Empty,
                AppContext.BaseDirectory, Environment.CurrentDirectory, .. GameInstalls.Find(title)],
            title);
        // The title as the desktop's catalogue packages it: its runtime, world builder, missions and gameplay.
        DesktopTitleCatalog titles = new(_ => root);
        if (!titles.TryResolve(title, out TitleBinding? binding))
        {
            Console.Error.WriteLine($"This build cannot run {title.DisplayName}.");
            return 2;
        }

        if (root is null)
            logger.Warning(LogCategory, $"No game folder of {title.DisplayName} was found (name it with -game <dir>); no mission can be played.");
        using ServerLevel? level = root is null ? null : ServerLevel.Start(titles, binding, root, session, logger);
        IMissionCatalogue<MissionDescriptor> missions = level?.Missions ?? binding.Missions(logger);
        // The rotation's first mission is played from the first pass.
        if (level is not null && !level.GoToMission(first.Mission))
            logger.Warning(LogCategory, $"The game folder has no mission {first.Mission}, so no level is up until another is asked for.");

        // The session goes after the server, whose heartbeat tells the master first.
        using (session)
        using (DedicatedServer server = new(session, settings, bans, mission => level?.GoToMission(mission) ?? false, logger,
            settings.Public ? new MasterHeartbeat(settings.Master, logger) : null,
            () => MasterHeartbeat.BodyOf(session, settings, title.Id, version, session.RoomCode ?? string.Empty),
            missions.Count > 0 ? () => [.. missions.Missions.Select(m => (m.Id, m.Name))] : null))
        {
            // Standard input is read on a thread of its own, so the loop ticks while nobody types.
            ConcurrentQueue<string> typed = new();
            Thread reader = new(() =>
            {
                while (Console.In.ReadLine() is { } line)
                    typed.Enqueue(line);
            })
            { IsBackground = true, Name = "Server console" };
            reader.Start();

            logger.Information(LogCategory, $"{settings.Name}: {title.DisplayName}, mission {session.Map} ({session.Mode}), up to {settings.MaxPlayers} players on UDP port {settings.Port}. Type help.");
            Stopwatch clock = Stopwatch.StartNew();
            while (!server.QuitAsked)
            {
                if (level is not null)
                    level.Pass();
                else
                    session.Poll();
                while (!server.QuitAsked && typed.TryDequeue(out string? line))
                {
                    foreach (string answer in server.Console.Execute(line))
                        Console.WriteLine(answer);
                }

                server.Tick(clock.Elapsed.TotalSeconds);
                Thread.Sleep(1000 / TickRate);
            }
        }

        logger.Information(LogCategory, "Stopped.");
        return 0;
    }
}
