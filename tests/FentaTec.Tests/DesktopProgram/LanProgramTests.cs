using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Net;
using FentaTec.Net.Rooms;
using FentaTec.Net.Udp;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The LAN game between two built programs on one title-1 folder with a mission that loads: one
/// started with <c>-listen</c>, the other with <c>-connect</c>; each run by its own console
/// statements (<c>-runat</c>).
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class LanProgramTests(XDisplay display) : IDisposable
{
    private readonly ToolJobsProgramTests.GameFolder _game = new();

    public void Dispose() => Directory.Delete(_game.Folder, recursive: true);

    [Fact]
    public void A_connecting_program_joins_the_listening_one_chats_both_ways_and_its_leaving_is_seen()
    {
        _game.AddMission();
        int port = FreePort();
        // The host says its line now and then, so it is heard while the client is in.
        string[] hostSays = [.. Enumerable.Range(1, 20).SelectMany(n => new[] { "-runat", (n * 30).ToString(), "coop_say hello from A" })];
        using var host = Start(display, _game.Folder, ["-listen", "-port", port.ToString(), "-mission", "1", "-name", "A", .. hostSays], out var hostLog);
        try
        {
            WaitFor(host, hostLog, "players may join");
            // The client names no mission: it plays the map the host answers its question with.
            using var client = Start(display, _game.Folder, ["-connect", $"127.0.0.1:{port}", "-name", "B",
                "-runat", "60", "coop_say hello from B", "-runat", "130", "demo_save b", "-runat", "131", "quit"], out var clientLog);
            bool ended = client.WaitForExit(TimeSpan.FromMinutes(1));
            if (ended)
                client.WaitForExit();
            Assert.True(ended && client.ExitCode == 0, $"The client did not end well:\n{clientLog}");
            Assert.Contains($"Joined 127.0.0.1:{port}: map 1", clientLog.ToString());

            // The host lists the player when it joins and sees it leave on quit.
            WaitFor(host, hostLog, "The player in slot 1 left.");
            Assert.Contains("B joined from 127.0.0.1", hostLog.ToString());

            // What the client heard, as its demo holds it: the scoreboard of both players, its
            // own line back from the host, and the host's line.
            (List<string> heard, List<string> listed) = Heard(Path.Combine(_game.Folder, ".config", "FentaTec", "demos", "b.oidemo"));
            Assert.Equal(["A", "B"], listed.Distinct().Order());
            Assert.Contains("hello from B", heard);
            Assert.Contains("hello from A", heard);
        }
        finally
        {
            if (!host.HasExited)
                host.Kill(entireProcessTree: true);
            host.WaitForExit();
        }
    }

    [Fact]
    public void Tab_held_in_a_listening_program_draws_the_scoreboard_over_the_dark_level()
    {
        _game.AddMission();
        string shot = Path.Combine(_game.Folder, "shot.bmp");
        using var host = Start(display, _game.Folder, ["-listen", "-port", FreePort().ToString(), "-mission", "1", "-name", "A",
            "-screenshot", shot, "-frames", "300"], out var hostLog);
        try
        {
            // Once the level is up, Tab is held down in its window until the frame is captured.
            WaitFor(host, hostLog, "players may join");
            string window = display.XDoTool($"search --sync --onlyvisible --pid {host.Id}").Split('\n')[0].Trim();
            display.XDoTool($"windowfocus --sync {window} keydown Tab");
            Assert.True(host.WaitForExit(60_000), $"The program did not end by itself:\n{hostLog}");
        }
        finally
        {
            display.XDoTool("keyup Tab");
            if (!host.HasExited)
                host.Kill(entireProcessTree: true);
        }

        int lit = PlayMissionProgramTests.LitPixels(shot, 0);
        Assert.True(lit > 320 * 240 / 40, $"The scoreboard is not drawn: {lit} lit pixel(s).\n{hostLog}");
    }

    [Fact]
    public void A_listening_tdm_program_whose_map_ends_with_no_map_picked_plays_it_again_until_it_is_quit()
    {
        _game.AddMission();
        int port = FreePort();
        using var host = Start(display, _game.Folder, ["-listen", "-port", port.ToString(), "-mode", "tdm", "-mission", "1", "-name", "A",
            "+mp_timelimit", "0.01"], out var hostLog);
        try
        {
            WaitFor(host, hostLog, "players may join");
            // A player joins and watches the match through to its end, picking no map: once the
            // intermission is over the map starts again with its warmup.
            using var line = new NetClient(UdpTransport.Open(0), MultiplayerProtocol.IdFor("igi1"), 21);
            var watcher = new ClientSession(line, 4, null, MultiplayerProtocol.IdFor("igi1"));
            watcher.Connect(UdpTransport.Parse("127.0.0.1", port)!.Value, new JoinRequest("Jones", "test", string.Empty), 0);
            List<MatchPhase> seen = [];
            for (var clock = Stopwatch.StartNew(); seen.Count < 4 && clock.Elapsed < TimeSpan.FromMinutes(1) && !host.HasExited; Thread.Sleep(10))
            {
                watcher.Poll(clock.Elapsed.TotalSeconds);
                watcher.Receive(clock.Elapsed.TotalSeconds);
                watcher.Flush(clock.Elapsed.TotalSeconds);
                if (watcher.MatchState?.Phase is { } phase && (seen.Count == 0 || seen[^1] != phase))
                    seen.Add(phase);
            }
            Assert.True(seen.SequenceEqual([MatchPhase.Warmup, MatchPhase.Live, MatchPhase.Final, MatchPhase.Warmup]),
                $"The match went {string.Join(", ", seen)}:\n{hostLog}");

            string window = display.XDoTool($"search --sync --onlyvisible --pid {host.Id}").Split('\n')[0].Trim();
            display.XDoTool($"windowfocus --sync {window} keydown grave sleep 0.2 keyup grave key --delay 60 q u i t Return");
            Assert.True(host.WaitForExit(60_000) && host.ExitCode == 0, $"The program did not quit well:\n{hostLog}");
        }
        finally
        {
            if (!host.HasExited)
                host.Kill(entireProcessTree: true);
            host.WaitForExit();
        }
    }

    /// <summary>The chat lines and the scoreboard names a saved demo holds, in the order heard.</summary>
    internal static (List<string> Chat, List<string> Listed) Heard(string demo)
    {
        using FileStream file = File.OpenRead(demo);
        List<string> heard = [], listed = [];
        foreach (DemoMessage message in DemoFile.Read(file).Messages)
        {
            var reader = new BitReader(message.Data);
            switch ((SessionMessage)reader.ReadBits(8))
            {
                case SessionMessage.Chat when SessionTalk.ReadChat(ref reader) is { } line:
                    heard.Add(line.Text);
                    break;
                case SessionMessage.Scoreboard when Scoreboard.Read(ref reader) is { } board:
                    listed.AddRange(board.Lines.Select(l => l.Name));
                    break;
            }
        }
        return (heard, listed);
    }

    /// <summary>A UDP port nothing holds now.</summary>
    internal static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Starts the program on the folder with these options, pointed at the rooms master at
    /// <paramref name="master"/> when one is given; its output is gathered as it comes.
    /// </summary>
    internal static Process Start(XDisplay display, string folder, string[] options, out StringBuilder log, string? master = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        foreach (string argument in new[] { DesktopProgramTests.BuiltProgram(), "-title", "igi1", "-game", folder,
                     "-window", "-size", "320x240", "-renderer", "opengl", "-nosave" }.Concat(options))
            start.ArgumentList.Add(argument);
        start.Environment["DISPLAY"] = display.Name;
        start.Environment["HOME"] = folder;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
        start.Environment[LogLevelPolicy.EnvironmentVariable] = "Information";
        if (master is not null)
            start.Environment[RoomTransport.MasterVariable] = master;
        var program = new Process { StartInfo = start };
        var gathered = log = new StringBuilder();
        program.OutputDataReceived += (_, line) => { lock (gathered) gathered.AppendLine(line.Data); };
        program.ErrorDataReceived += (_, line) => { lock (gathered) gathered.AppendLine(line.Data); };
        program.Start();
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        return program;
    }

    /// <summary>Waits until the program has written the text, failing if it ends or takes a minute first.</summary>
    internal static void WaitFor(Process program, StringBuilder log, string text)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(50))
        {
            bool ended = program.HasExited;
            lock (log)
                if (log.ToString().Contains(text))
                    return;
            if (ended)
                break;
        }
        lock (log)
            Assert.Fail($"The program never wrote '{text}':\n{log}");
    }
}
