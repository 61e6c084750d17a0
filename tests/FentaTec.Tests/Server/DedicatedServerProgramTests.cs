using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FentaTec.Core.Titles;
using FentaTec.Host.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Udp;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Tests.Server;

/// <summary>
/// The dedicated server program as Multiplayer → "Dedicated server" runs it: found where
/// <see cref="DedicatedServerLaunch"/> looks, started on the server.cfg the host form writes, asked by
/// the browser, spoken to on its console and stopped with <c>quit</c>.
/// </summary>
public class DedicatedServerProgramTests
{
    [Fact]
    public void AnswersTheBrowserAndItsConsoleAndLeavesOnQuit()
    {
        int port = FreeUdpPort();
        DedicatedServerLaunch launch = new() { Title = GameTitle.Igi1.Id, Name = "Test server", Port = port, MaxPlayers = 6, Mission = 2, Mode = "tdm", Public = false };
        string folder = Directory.CreateTempSubdirectory("fentatec-server-").FullName;
        string config = Path.Combine(folder, "server.cfg");
        File.WriteAllText(config, launch.ToConfig());

        using Process process = Start(folder, "-config", config, "-title", launch.Title);
        BlockingCollection<string> output = [];
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) output.Add(line); };
        process.BeginOutputReadLine();
        try
        {
            Assert.True(NetAddress.TryParseIp("127.0.0.1", port, out NetAddress server));
            using UdpTransport client = UdpTransport.Open(0);
            ServerInfo? info = ServerProbe.Ask(client, server, launch.Title, timeoutSeconds: 20);
            Assert.NotNull(info);
            Assert.Equal(("Test server", "2", "tdm", 0, 6), (info.Name, info.Map, info.Mode, info.Players, info.MaxPlayers));

            process.StandardInput.WriteLine("status");
            Assert.True(Said(output, line => line.StartsWith("Test server", StringComparison.Ordinal) && line.EndsWith("0/6 players", StringComparison.Ordinal)),
                "status was not answered");

            process.StandardInput.WriteLine("quit");
            Assert.True(process.WaitForExit(10_000), "quit did not stop the server");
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
    public void ChangesMapOnlyToAMissionOfItsGameFolder()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-server-").FullName;
        string config = Path.Combine(folder, "server.cfg");
        DedicatedServerLaunch launch = new() { Title = GameTitle.Igi1.Id, Name = "Test server", Port = FreeUdpPort(), MaxPlayers = 4, Mission = 1, Mode = "coop", Public = false };
        File.WriteAllText(config, launch.ToConfig());
        // A game folder whose one mission script declares mission 1.
        string game = Path.Combine(folder, "game");
        string level = Path.Combine(game, "missions", "location0", "level1");
        Directory.CreateDirectory(level);
        File.WriteAllBytes(Path.Combine(game, GameTitle.Igi1.SignatureFile), []);
        File.WriteAllBytes(Path.Combine(level, "mission.qvm"), QscCompiler.Compile(QscParser.ParseScript(
            """DefineMission(1, "Trainyard", "", "", -1, "LOCAL:missions/location0/level1/", "", "", "", "", "");""", QvmProgram.IgiVersion)));

        using Process process = Start(folder, "-config", config, "-title", launch.Title, "-game", game);
        BlockingCollection<string> output = [];
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) output.Add(line); };
        process.BeginOutputReadLine();
        try
        {
            process.StandardInput.WriteLine("map 99");
            Assert.True(Said(output, line => line == "This game has no mission 99."), "map 99 was not refused");
            process.StandardInput.WriteLine("map 1");
            Assert.True(Said(output, line => line == "Going on to mission 1 (coop)."), "map 1 was not taken");

            process.StandardInput.WriteLine("quit");
            Assert.True(process.WaitForExit(10_000), "quit did not stop the server");
        }
        finally
        {
            if (!process.HasExited)
                process.Kill(true);
            Directory.Delete(folder, true);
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
            Assert.True(process.WaitForExit(30_000));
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
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
