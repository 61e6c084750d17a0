/*
 * Starts the built dedicated server as a separate process and drives it from outside. A UDP probe
 * asks for its browser info, its redirected console takes status, map and quit, and its standard
 * output is read line by line. An output handler pushes every line into a BlockingCollection. Said
 * consumes lines from it, waiting up to ten seconds for each, until one matches, so lines read
 * before a match are gone for later checks. The rotation test also launches the desktop client on
 * the X display and waits for it to join and follow a map change. Each test kills any process
 * still running and deletes its folder in finally.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FentaTec.Core.Titles;
using FentaTec.Host.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Udp;
using FentaTec.Tests.Desktop;
using FentaTec.Tests.DesktopProgram;

namespace FentaTec.Tests.Server;

/// <summary>
/// The dedicated server program as Multiplayer → "Dedicated server" runs it: found where
/// <see cref="DedicatedServerLaunch"/> looks, started on the server.cfg the host form writes, asked by
/// the browser, spoken to on its console and stopped with <c>quit</c>; joined by the built desktop
/// program, which the X display runs.
/// </summary>
[Collection(XDisplayCollection.Name)]
public class DedicatedServerProgramTests(XDisplay display)
{
    [Fact]
    public void AnswersTheBrowserAndItsConsoleAndLeavesOnQuit()
    {
        // A port the system reports free avoids clashing with a fixed port.
        int port = FreeUdpPort();
        DedicatedServerLaunch launch = new() { Title = GameTitle.Igi1.Id, Name = "Test server", Port = port, MaxPlayers = 6, Mission = 2, Mode = "tdm", Public = false };
        string folder = Directory.CreateTempSubdirectory("fentatec-server-").FullName;
        string config = Path.Combine(folder, "server.cfg");
        // The config is written before the process starts because the server reads it through
        // -config at launch.
        File.WriteAllText(config, launch.ToConfig());

        using Process process = Start(folder, "-config", config, "-title", launch.Title);
        BlockingCollection<string> output = [];
        // A null Data marks the end of the output stream and is dropped.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) output.Add(line); };
        // The handler is attached before reading begins, so the first lines are not raised with no
        // handler.
        process.BeginOutputReadLine();
        try
        {
            Assert.True(NetAddress.TryParseIp("127.0.0.1", port, out NetAddress server));
            using UdpTransport client = UdpTransport.Open(0);
            // Ask waits up to 20 seconds, which covers server start-up. A null result means no
            // answer arrived.
            ServerInfo? info = ServerProbe.Ask(client, server, launch.Title, timeoutSeconds: 20);
            Assert.NotNull(info);
            // Mission 2 comes back as the map string "2". No one has joined, so there are 0 of 6
            // players.
            Assert.Equal(("Test server", "2", "tdm", 0, 6), (info.Name, info.Map, info.Mode, info.Players, info.MaxPlayers));

            process.StandardInput.WriteLine("status");
            // The status line starts with the server name and ends with the player count.
            Assert.True(Said(output, line => line.StartsWith("Test server", StringComparison.Ordinal) && line.EndsWith("0/6 players", StringComparison.Ordinal)),
                "status was not answered");

            process.StandardInput.WriteLine("quit");
            Assert.True(process.WaitForExit(10_000), "quit did not stop the server");
            // Exit code 0 separates a clean quit from the code 2 that an unreadable start gives.
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            if (!process.HasExited)
                process.Kill(true);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void RunsItsRotationsMissionForADesktopClientThatFollowsItToTheNextMap()
    {
        // A title-1 folder with two missions whose levels load; the rotation starts on mission 1.
        ToolJobsProgramTests.GameFolder game = new();
        game.AddMission();
        game.AddMission(number: 2);
        int port = FreeUdpPort();
        DedicatedServerLaunch launch = new() { Title = GameTitle.Igi1.Id, Name = "Test server", Port = port, MaxPlayers = 4, Mission = 1, Mode = "coop", Public = false };
        string config = Path.Combine(game.Folder, "server.cfg");
        File.WriteAllText(config, launch.ToConfig());

        using Process process = Start(game.Folder, "-config", config, "-title", launch.Title, "-game", game.Folder);
        BlockingCollection<string> output = [];
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) output.Add(line); };
        process.BeginOutputReadLine();
        Process? client = null;
        try
        {
            // The client is launched only after the server reports its level is up, so there is a
            // level to join.
            Assert.True(Said(output, line => line.Contains("The level is up", StringComparison.Ordinal)), "The server brought no level up.");
            client = LanProgramTests.Start(display, game.Folder, ["-connect", $"127.0.0.1:{port}", "-mission", "1", "-name", "B"], out StringBuilder clientLog);
            LanProgramTests.WaitFor(client, clientLog, $"Joined 127.0.0.1:{port}: map 1");

            // status lists the client in its slot.
            process.StandardInput.WriteLine("status");
            Assert.True(Said(output, line => line.StartsWith("  #", StringComparison.Ordinal) && line.Contains(" B ", StringComparison.Ordinal)),
                "status did not list the client");

            // A mission the folder lacks is refused; the server goes on to mission 2 and the client
            // goes with it; status then names it.
            process.StandardInput.WriteLine("map 99");
            // Said consumes output, so the exact refusal line must be found before map 2 is sent.
            Assert.True(Said(output, line => line == "This game has no mission 99."), "map 99 was not refused");
            process.StandardInput.WriteLine("map 2");
            LanProgramTests.WaitFor(client, clientLog, "Following the room's host into mission 2.");
            process.StandardInput.WriteLine("status");
            // The one joined client now shows as 1/4.
            Assert.True(Said(output, line => line == "Test server  ·  mission 2  ·  coop  ·  1/4 players"), "status did not name mission 2 with the client in it");

            process.StandardInput.WriteLine("quit");
            Assert.True(process.WaitForExit(10_000), "quit did not stop the server");
        }
        finally
        {
            if (client is { HasExited: false })
                client.Kill(true);
            client?.Dispose();
            if (!process.HasExited)
                process.Kill(true);
            // Waiting here means the folder is deleted only after the server has ended.
            process.WaitForExit();
            Directory.Delete(game.Folder, true);
        }
    }

    [Theory]
    [InlineData("-title", "nosuchgame")]
    [InlineData("-port", "26001")]
    public void AStartItCannotReadEndsWithExitCodeTwo(string option, string value)
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-server-").FullName;
        try
        {
            using Process process = Start(folder, option, value);
            // Thirty seconds bounds a start that never exits.
            Assert.True(process.WaitForExit(30_000));
            // Both an unknown title and a start given only -port end with code 2.
            Assert.Equal(2, process.ExitCode);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The built server, as the game finds it beside itself, with its console redirected.</summary>
    private static Process Start(string folder, params string[] arguments)
    {
        // FindServer searches from the test binaries' folder. A null result fails here rather than
        // inside Process.Start.
        string? found = DedicatedServerLaunch.FindServer(AppContext.BaseDirectory);
        Assert.NotNull(found);
        ProcessStartInfo start = new(found)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    private static bool Said(BlockingCollection<string> output, Func<string, bool> answer)
    {
        // TryTake returns false after ten seconds with no new line, which ends the search
        // unmatched.
        while (output.TryTake(out string? line, TimeSpan.FromSeconds(10)))
        {
            if (answer(line))
                return true;
        }

        return false;
    }

    private static int FreeUdpPort()
    {
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 asks the system for a free port. The socket closes on return, releasing the port
        // for the server.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
