/*
 * Tests LAN play over UDP on the loopback address. The first test launches the built program as a
 * listening host, asks it for its server info with the browser's probe, then tries a raw join and
 * reads the reason it is turned away. The other two run a HostedSession and a SessionClient in
 * this process. Step drives both sides in GameHost's frame order, and only the host's world tick
 * is moved on. Level, Bodies and View give the sessions a world with bodies but no state, and a
 * test can add deaths to it by hand.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Host.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Udp;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The LAN game over UDP on 127.0.0.1: the built program started with <c>-listen</c>, asked and
/// joined before it has a level; then the host and client sessions <c>-listen</c> and
/// <c>-connect</c> start, pumped as the desktop's frame loop pumps them, over a stand-in level.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class LanListenTests(XDisplay display)
{
    [Fact]
    public void A_listening_program_answers_the_browsers_query_and_turns_a_join_away_until_a_level_is_up()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-game-").FullName;
        // The port is found by binding port 0 and reading what the system gave. The socket is
        // closed when the using ends, so the program can bind the same port.
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "config.qvm"), []);
            foreach (string root in new[] { "missions", "common", "language", "menusystem" })
                Directory.CreateDirectory(Path.Combine(folder, root));

            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder,
            };
            // There is no -frames switch, so a listening program never ends by itself and has to
            // be killed in the finally block.
            foreach (string argument in new[] { DesktopProgramTests.BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-renderer", "opengl", "-nosave",
                         "-listen", "-port", port.ToString(), "-servername", "LAN test", "-name", "Anya" })
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            // Both streams are read asynchronously so full pipes cannot stall the program while
            // the test talks to it.
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            try
            {
                // The browser's question, as the multiplayer screen asks a LAN or favourite server.
                NetAddress server = UdpTransport.Parse("127.0.0.1", port)!.Value;
                ServerInfo? info = null;
                // The probe is retried until an answer comes, 20 seconds pass or the program
                // exits. Each try opens its own transport on a free port.
                for (var clock = Stopwatch.StartNew(); info is null && clock.Elapsed < TimeSpan.FromSeconds(20) && !program.HasExited;)
                    info = ServerProbe.Ask(UdpTransport.Open(0), server, "igi1");
                // Output is only shown if the program has exited, because waiting on the read
                // tasks of a running program would block.
                Assert.True(info is not null, $"The listening program never answered.\n{(program.HasExited ? output.Result + errors.Result : "")}");
                // The name comes from -servername. One player is listed before anyone joins.
                // Protocol 21 matches the version the joining NetClient below is built with.
                Assert.Equal(("LAN test", "objective", 1, 32, 21), (info.Name, info.Mode, info.Players, info.MaxPlayers, info.Protocol));

                // A join before the host has a level is turned away, and the joining session is told why.
                using var line = new NetClient(UdpTransport.Open(0), MultiplayerProtocol.IdFor("igi1"), 21);
                var join = new ClientSession(line, 4, null, MultiplayerProtocol.IdFor("igi1"));
                join.Connect(server, new JoinRequest("Jones", "test", string.Empty), 0);
                // The elapsed seconds serve as the session's clock. The loop stops once an end
                // reason arrives or after 5 seconds.
                for (var clock = Stopwatch.StartNew(); join.EndReason is null && clock.Elapsed < TimeSpan.FromSeconds(5);)
                {
                    join.Receive(clock.Elapsed.TotalSeconds);
                    Thread.Sleep(10);
                }
                Assert.Equal("the server has no level up yet", join.EndReason);
            }
            finally
            {
                // WaitForExit makes sure the process is gone before its working folder is deleted
                // below.
                if (!program.HasExited)
                    program.Kill(entireProcessTree: true);
                program.WaitForExit();
            }
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void A_client_joins_the_listening_host_is_listed_chats_both_ways_and_leaves()
    {
        // Host and client each get their own Level, so nothing is shared between the two sides
        // except the UDP traffic.
        var hostTitle = new Level();
        var clientTitle = new Level();
        // IncludesHost with HostName puts the host on the scoreboard as a player. host.Players
        // still lists only the players who joined, as the assertion below shows.
        using var host = new HostedSession(UdpTransport.Open(0),
            new HostedSessionOptions("LAN test", 32, string.Empty, "objective", "1", "test", IncludesHost: true, HostName: "Anya", HostSkin: string.Empty),
            "igi1", 30, NullLogger.Instance);
        var client = new SessionClient(UdpTransport.Open(0), UdpTransport.Parse("127.0.0.1", host.LocalAddress.Port)!.Value,
            new JoinRequest("Jones", "test", string.Empty), "igi1", NullLogger.Instance) { Mode = "objective" };
        void Frame(bool withClient = true) => Step(host, hostTitle, withClient ? client : null, clientTitle);

        // Two scoreboard lines means the host plus the joined client.
        for (int frame = 0; frame < 400 && client.CurrentScoreboard is not { Lines.Length: 2 }; frame++)
            Frame();
        Assert.Equal(["Jones"], host.Players);
        Assert.Equal(["Anya", "Jones"], client.CurrentScoreboard!.Lines.Select(l => l.Name).Order());

        // coop_say on either side reaches the other, and each hears its own line back.
        host.Say("hold position");
        // Both lines are said before any frame runs. Order() is used because the order in which
        // they arrive is not fixed.
        client.Say("enemy spotted");
        List<string> hostHeard = [], clientHeard = [];
        for (int frame = 0; frame < 400 && (hostHeard.Count < 2 || clientHeard.Count < 2); frame++)
        {
            Frame();
            hostHeard.AddRange(host.TakeChat().Select(l => l.Text));
            clientHeard.AddRange(client.TakeChat().Select(l => l.Text));
        }
        Assert.Equal(["enemy spotted", "hold position"], hostHeard.Order());
        Assert.Equal(["enemy spotted", "hold position"], clientHeard.Order());

        // After Dispose the client is no longer stepped, so only the host notices that it left.
        client.Dispose();
        for (int frame = 0; frame < 400 && host.Players.Count > 0; frame++)
            Frame(withClient: false);
        Assert.Empty(host.Players);
    }

    [Fact]
    public void A_tdm_match_decided_by_its_time_limit_keeps_its_winner_and_offers_the_clients_the_next_map()
    {
        var hostTitle = new Level();
        var clientTitle = new Level();
        using var host = new HostedSession(UdpTransport.Open(0),
            new HostedSessionOptions("LAN test", 32, string.Empty, "tdm", "1", "test", IncludesHost: true, HostName: "Anya", HostSkin: string.Empty),
            "igi1", 30, NullLogger.Instance);
        using var client = new SessionClient(UdpTransport.Open(0), UdpTransport.Parse("127.0.0.1", host.LocalAddress.Port)!.Value,
            new JoinRequest("Jones", "test", string.Empty), "igi1", NullLogger.Instance) { Mode = "tdm" };
        // The flow the desktop host ticks each frame, offering the current map again.
        var next = new NextMapFlow(host, () => [new MapChoice(1, "tdm", "Yard", Again: true)], _ => { });
        void Frame(int ticks = 1)
        {
            Step(host, hostTitle, client, clientTitle, ticks);
            next.Tick();
        }

        for (int frame = 0; frame < 400 && client.CurrentScoreboard is not { Lines.Length: 2 }; frame++)
            Frame();
        // Past the warmup the host's side kills the client's, then the mode's ten minutes run out.
        for (int frame = 0; frame < 40 && host.MatchHud(null)?.Phase != MatchPhase.Live; frame++)
            Frame(30);
        // The death is queued in the host's Bodies, and the host takes it through TakeDeaths on
        // the next frame.
        hostTitle.World.Deaths.Add(new WorldDeath(client.LocalEntity!.Value, ServerSession.HostEntity));
        Frame();
        // 10 × 60 × 30 = 18,000 ticks is ten minutes at the 30 ticks a second the host was built
        // with.
        Frame(10 * 60 * 30);
        Assert.True(host.IsMatchDecided);

        MatchHud? seen = null;
        for (int frame = 0; frame < 400 && seen?.MapVote is null; frame++)
        {
            Frame();
            seen = client.MatchHud(null);
        }
        // The client lost the only kill, so it sees DEFEAT, along with the one map choice.
        Assert.Equal(("DEFEAT", 1), (seen?.Result?.Title, seen?.MapVote?.Choices.Count));
    }

    /// <summary>
    /// One frame of each side as GameHost runs it, the host's world moved on by <paramref name="ticks"/>: the tick
    /// bracketed by the observer, then Poll and Pump.
    /// </summary>
    private static void Step(HostedSession host, Level hostTitle, SessionClient? client, Level clientTitle, int ticks = 1)
    {
        // The client's Level never advances its tick, because the client builds its own world
        // through CreateClientWorld.
        host.BeforeTitleTick(hostTitle);
        hostTitle.World.CurrentTick += ticks;
        host.AfterTitleTick(hostTitle);
        host.Poll();
        host.Pump(hostTitle);
        if (client is not null)
        {
            client.BeforeTitleTick(clientTitle);
            client.AfterTitleTick(clientTitle);
            client.Poll();
            client.Pump(clientTitle);
        }
        // The short sleep gives datagrams time to cross the loopback before the next frame polls.
        Thread.Sleep(5);
    }

    /// <summary>A level reduced to what the session asks of it: a body per player and no state.</summary>
    private sealed class Level : IReplicatedTitle
    {
        /// <summary>
        /// The concrete type is exposed so tests can move CurrentTick and add deaths directly.
        /// </summary>
        public Bodies World { get; } = new();
        public string Map => "1";
        /// <summary>
        /// includesHost is ignored, and every call returns the same Bodies.
        /// </summary>
        public IReplicatedWorld CreateReplicatedWorld(bool includesHost) => World;
        public IReplicatedClientWorld CreateClientWorld() => new View();
    }

    private sealed class Bodies : IReplicatedWorld
    {
        private readonly Dictionary<int, UserCommandBuffer> _commands = [];
        public int ChannelCount => 4;
        public long CurrentTick { get; set; }
        public LagCompensation LagCompensation { get; set; } = null!;
        public IReadOnlyList<IRoundObjective> RoundObjectives => [];
        public int CurrentObjective { get; set; }
        /// <summary>
        /// A slot's entity is its slot plus one, so slot 1 gets entity 2.
        /// </summary>
        public int? AddPlayer(int slot, string name) => slot + 1;
        public void RemovePlayer(int slot) => _commands.Remove(slot);
        /// <summary>
        /// A buffer is created for a slot the first time it is asked for and reused after that.
        /// RemovePlayer drops it.
        /// </summary>
        public UserCommandBuffer CommandsFor(int slot) => _commands.TryGetValue(slot, out var buffer) ? buffer : _commands[slot] = new(ChannelCount);
        /// <summary>
        /// Every snapshot is empty apart from its tick.
        /// </summary>
        public Snapshot Capture(long tick) => new(tick, [], [], [], [], [], [], [], [], []);
        public int TeamOf(int slot) => 0;
        public void Respawn(int slot) { }
        public List<WorldDeath> Deaths { get; } = [];
        /// <summary>
        /// The deaths are copied and then cleared, so each death is reported only once.
        /// </summary>
        public IReadOnlyList<WorldDeath> TakeDeaths() { WorldDeath[] taken = [.. Deaths]; Deaths.Clear(); return taken; }
    }

    private sealed class View : IReplicatedClientWorld
    {
        private readonly float[] _frame = new float[4];
        /// <summary>
        /// The local frame stays all zeros, since nothing ever writes to it.
        /// </summary>
        public ReadOnlySpan<float> LocalFrame => _frame;
        public IReadOnlyCollection<int> Shown => [];
        public Vector3d LocalPosition => default;
        public void MoveLocal(Vector3d offset, bool serverGrounded) { }
        public void ApplyOwn(in ReplicatedHuman self) { }
        public void Show(in ReplicatedHuman human) { }
        public void Hide(int id) { }
    }
}
