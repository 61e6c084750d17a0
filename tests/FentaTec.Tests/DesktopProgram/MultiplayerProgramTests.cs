using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FentaTec.Core.Titles;
using FentaTec.Host.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Udp;
using FentaTec.Tests.Desktop;
using static FentaTec.Tests.DesktopProgram.LanProgramTests;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// Multiplayer in the built program over the stand-ins of the WebRTC library (stubs/libdatachannel)
/// and of the rooms master (stubs/RoomsMaster, started here on a free 127.0.0.1 port): the screen's
/// LAN list and a row chosen from it, a room hosted from the screen and joined by its code, a
/// dedicated server run from the screen, a public room in the browser and its plate's mission
/// picture, the browser's word that the master gave no answer, and a party. At 1024x640 the
/// screen is laid out at its normal size, its Host button and the Runs on row where the clicks
/// below land.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class MultiplayerProgramTests(XDisplay display) : IDisposable
{
    private const int LanPort = SessionArguments.DefaultPort;
    private readonly ToolJobsProgramTests.GameFolder _game = new();
    private readonly RoomsMaster _master = new();

    public void Dispose()
    {
        _master.Dispose();
        Directory.Delete(_game.Folder, recursive: true);
    }

    [Fact]
    public void The_LAN_list_shows_a_dedicated_server_and_a_listening_program_and_a_chosen_row_is_joined()
    {
        _game.AddMission();
        using var client = Screen("coop", out var clientLog);
        // The server asks a password, so choosing its row goes no further than the recent list.
        DedicatedServerLaunch launch = new() { Title = GameTitle.Igi1.Id, Name = "Server B", Port = LanPort, MaxPlayers = 6, Mission = 1, Mode = "coop", Public = false, Password = "secret", GamePath = _game.Folder };
        using Process server = launch.Start(DedicatedServerLaunch.FindServer(AppContext.BaseDirectory)!, Path.Combine(_game.Folder, "server"));
        Process? listen = null;
        try
        {
            string window = Window(client, clientLog);
            string recent = Path.Combine(_game.Folder, ".config", "FentaTec", "servers.json");
            Until(() => File.Exists(recent) && File.ReadAllText(recent).Contains("Server B"), () => Key(window, "Return"), "the server's row was never chosen");
            DedicatedServerLaunch.Stop(server);

            // The same port on this machine now answers as a listening program, which is joined.
            listen = Start(display, _game.Folder, ["-listen", "-mission", "1", "-servername", "LAN game", "-name", "A"], out var listenLog, _master.Address);
            WaitFor(listen, listenLog, $"players may join on port {LanPort}");
            Until(() => Said(clientLog, "Joining LAN game at"), () => { Key(window, "r"); Key(window, "Return"); }, "the listening program's row was never joined");
            WaitFor(client, clientLog, "Joined ");
            WaitFor(listen, listenLog, " joined from ");
        }
        finally
        {
            DedicatedServerLaunch.Stop(server);
            End(listen);
            End(client);
        }
    }

    [Fact]
    public void A_room_hosted_from_the_screen_is_joined_by_its_code_and_both_hear_each_others_chat()
    {
        _game.AddMission();
        // Each says its line now and then, and the client saves what it heard.
        string[] hostSays = [.. Enumerable.Range(1, 100).SelectMany(n => new[] { "-runat", (n * 20).ToString(), "coop_say hello from A" })];
        string[] clientSays = [.. Enumerable.Range(1, 100).SelectMany(n => new[] { "-runat", (n * 20).ToString(), "coop_say hello from B", "-runat", (n * 20 + 10).ToString(), "demo_save b" })];
        using var host = Screen("coop:host", out var hostLog, hostSays);
        Process? client = null;
        try
        {
            Click(Window(host, hostLog), 817, 540);   // HOST · THIS GAME
            WaitFor(host, hostLog, "friends join with it");
            string code = Regex.Match(Text(hostLog), @"Room code (\w+):").Groups[1].Value;

            client = Start(display, _game.Folder, ["-join", code, "-mission", "1", "-name", "B", .. clientSays], out var clientLog, _master.Address);
            WaitFor(client, clientLog, $"Joined room {code}");
            WaitFor(host, hostLog, " joined from peer:");
            string demo = Path.Combine(_game.Folder, ".config", "FentaTec", "demos", "b.oidemo");
            // Its own line back from the host, and the host's line.
            Until(() => File.Exists(demo) && Chat(demo) is var heard && heard.Contains("hello from A") && heard.Contains("hello from B"), null, "the client never heard both lines");
        }
        finally
        {
            End(client);
            End(host);
        }
    }

    [Fact]
    public void A_dedicated_server_run_from_the_screen_is_listed_and_stops_when_the_program_quits()
    {
        _game.AddMission();
        using var program = Screen("coop:host", out var log);
        Process? server = null;
        try
        {
            string window = Window(program, log);
            Click(window, 298, 337);   // Runs on: Dedicated
            Click(window, 817, 540);   // HOST · DEDICATED
            WaitFor(program, log, "Started a dedicated server");
            // FentaTec.Server, beside the program, answers on its port and beats to the master.
            server = Until(() => ChildServer(program), null, "no FentaTec.Server was started under the program");
            Assert.True(NetAddress.TryParseIp("127.0.0.1", LanPort, out NetAddress address));
            using (UdpTransport probe = UdpTransport.Open(0))
                Assert.NotNull(ServerProbe.Ask(probe, address, GameTitle.Igi1.Id, timeoutSeconds: 20));
            Until(() => _master.Listing().Any(s => (int?)s?["port"] == LanPort), null, "the server was never listed");

            display.CloseWindow(window);
            // Not waited for to the end of its output, which a server left running would hold open.
            Assert.True(program.WaitForExit(TimeSpan.FromMinutes(1)), $"The program did not quit:\n{Text(log)}");
            Assert.Equal(0, program.ExitCode);
            Assert.True(server.WaitForExit(TimeSpan.FromSeconds(10)), "The server outlived the program.");
            Assert.DoesNotContain(_master.Listing(), s => (int?)s?["port"] == LanPort);
        }
        finally
        {
            End(server);
            End(program);
        }
    }

    [Fact]
    public void A_public_room_is_on_the_masters_listing_and_joined_from_the_browser()
    {
        _game.AddMission();
        using var host = Start(display, _game.Folder, ["-host", "-public", "-mission", "1", "-servername", "Public room"], out var hostLog, _master.Address);
        Process? browser = null;
        try
        {
            WaitFor(host, hostLog, "friends join with it");
            string code = Regex.Match(Text(hostLog), @"Room code (\w+):").Groups[1].Value;
            Until(() => _master.Listing().Any(s => (string?)s?["room"] == code), null, "the room was never listed");

            browser = Screen("coop", out var browserLog);
            string window = Window(browser, browserLog);
            Until(() => Said(browserLog, $"Joining room {code}"), () => Key(window, "Return"), "the room's row was never joined");
            WaitFor(browser, browserLog, $"Joined room {code}");
        }
        finally
        {
            End(browser);
            End(host);
        }
    }

    [Fact]
    public void A_party_made_by_one_program_is_joined_by_another_with_its_code()
    {
        using var leader = Start(display, _game.Folder, ["-runat", "10", "party_create"], out var leaderLog, _master.Address);
        Process? member = null;
        try
        {
            WaitFor(leader, leaderLog, "(1): led by");
            string code = Regex.Match(Text(leaderLog), @"Party (\w+) \(1\)").Groups[1].Value;
            member = Start(display, _game.Folder, ["-runat", "10", $"party_join {code}"], out var memberLog, _master.Address);
            WaitFor(member, memberLog, $"Party {code} (2): led by");
            WaitFor(leader, leaderLog, $"Party {code} (2): led by");
        }
        finally
        {
            End(member);
            End(leader);
        }
    }

    [Fact]
    public void With_the_master_unreachable_the_browse_list_says_it_got_no_answer()
    {
        // A port nothing listens on.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();

        string shot = BrowseShot($"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}");

        // NO ANSWER is drawn in the danger colour (UiPalette.Danger), which nothing else on the page is.
        Assert.True(PixelsNear(shot, 0xFF7A66) > 300, "The browse list does not say it got no answer.");
    }

    [Fact]
    public void The_plate_of_a_room_on_mission_1_draws_the_missions_picture_from_beside_the_program()
    {
        _game.AddMission();
        // An 8x8 magenta baseline JPEG.
        string picture = Path.Combine(Path.GetDirectoryName(DesktopProgramTests.BuiltProgram())!, "Assets", "missions", GameTitle.Igi1.Id, "1.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(picture)!);
        File.WriteAllBytes(picture, Convert.FromBase64String("/9j/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/"
            + "wAARCAAIAAgDAREAAhEAAxEA/8QAHwAAAAAMAAAAAAAAAAAAAAAAAAECAwQFBgcICQoL/8QAFBABAAAAAAAAAAAAAAAAAAAAAP/aAAwDAQACAAMAAD8AhHVUCtYf/9k="));
        using var host = Start(display, _game.Folder, ["-host", "-public", "-mission", "1", "-servername", "Public room"], out var hostLog, _master.Address);
        try
        {
            WaitFor(host, hostLog, "friends join with it");
            Until(() => _master.Listing().Count > 0, null, "the room was never listed");

            // The room is the list's one row, picked, its plate beside the list.
            string shot = BrowseShot(_master.Address);

            Assert.True(PixelsNear(shot, 0xFF00FF) > 2000, "The room's plate does not show the mission's picture.");
        }
        finally
        {
            End(host);
            File.Delete(picture);
        }
    }

    /// <summary>The program opened on a section of the Multiplayer screen, at the screen's normal size.</summary>
    private Process Screen(string section, out StringBuilder log, string[]? options = null, string? master = null) =>
        Start(display, _game.Folder, ["-size", "1024x640", "-shelltab", section, .. options ?? []], out log, master ?? _master.Address);

    /// <summary>The Multiplayer screen's browse list with this master, as the program captures it on its 150th frame.</summary>
    private string BrowseShot(string master)
    {
        string shot = Path.Combine(_game.Folder, "browse.bmp");
        using var browser = Screen("coop", out var log, ["-screenshot", shot, "-frames", "150"], master);
        Assert.True(browser.WaitForExit(TimeSpan.FromMinutes(2)) && File.Exists(shot), $"The browser wrote no capture:\n{Text(log)}");
        return shot;
    }

    /// <summary>The pixels of a 32-bit bitmap within a little of the colour 0xRRGGBB.</summary>
    private static int PixelsNear(string shot, int colour) => PlayMissionProgramTests.LitPixels(shot, 0,
        (r, g, b) => Math.Abs(r - (colour >> 16)) + Math.Abs(g - (colour >> 8 & 0xFF)) + Math.Abs(b - (colour & 0xFF)) < 60);

    /// <summary>The program's window, once its first frame is up and it takes input.</summary>
    private string Window(Process program, StringBuilder log)
    {
        WaitFor(program, log, "the window is on screen");
        Thread.Sleep(1000);
        return display.XDoTool($"search --sync --onlyvisible --pid {program.Id}").Split('\n')[0].Trim();
    }

    private void Click(string window, int x, int y)
    {
        display.XDoTool($"mousemove --sync --window {window} {x} {y}");
        Thread.Sleep(300);
        display.XDoTool("click 1");
        Thread.Sleep(1000);
    }

    /// <summary>A key pressed in the window, given the focus first: another program's window may have taken it.</summary>
    private void Key(string window, string key)
    {
        display.XDoTool($"windowfocus --sync {window}");
        display.XDoTool($"key {key}");
    }

    /// <summary>Waits up to two minutes for what <paramref name="seen"/> gives, doing <paramref name="between"/> between looks.</summary>
    private static T Until<T>(Func<T?> seen, Action? between, string failure)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromMinutes(2); Thread.Sleep(1000))
        {
            if (seen() is { } found && !found.Equals(false))
                return found;
            between?.Invoke();
        }
        Assert.Fail(failure);
        return default!;
    }

    private static string Text(StringBuilder log)
    {
        lock (log)
            return log.ToString();
    }

    private static bool Said(StringBuilder log, string text) => Text(log).Contains(text);

    /// <summary>The chat a demo holds; none while it is being written.</summary>
    private static List<string> Chat(string demo)
    {
        try
        {
            return Heard(demo).Chat;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or EndOfStreamException)
        {
            return [];
        }
    }

    /// <summary>The FentaTec.Server process the program started, from the process table.</summary>
    private static Process? ChildServer(Process program)
    {
        foreach (string entry in Directory.GetDirectories("/proc"))
        {
            try
            {
                // "pid (comm) state ppid ...": the parent is the second field after the name's bracket.
                string stat = File.ReadAllText(Path.Combine(entry, "stat"));
                string[] after = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                if (after[1] == program.Id.ToString() && stat.Contains($"({DedicatedServerLaunch.ExecutableName})"))
                    return Process.GetProcessById(int.Parse(Path.GetFileName(entry)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }
        return null;
    }

    private static void End(Process? program)
    {
        if (program is null)
            return;
        if (!program.HasExited)
            program.Kill(entireProcessTree: true);
        program.WaitForExit();
        program.Dispose();
    }

    /// <summary>The stand-in rooms master (stubs/RoomsMaster), started on a free 127.0.0.1 port and stopped with the test.</summary>
    private sealed class RoomsMaster : IDisposable
    {
        private static readonly HttpClient Http = new();
        private readonly Process _process;

        public RoomsMaster()
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "FentaTec.slnx")))
                root = root.Parent ?? throw new FileNotFoundException("The solution's folder was not found.");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "RoomsMaster", "bin", configuration, "net10.0", "RoomsMaster.dll"));
            _process = Process.Start(start)!;
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            // Its first line names the address it serves on.
            Task<string?> first = _process.StandardOutput.ReadLineAsync();
            Assert.True(first.Wait(TimeSpan.FromMinutes(1)) && first.Result is not null, "The rooms master did not start.");
            Address = first.Result!.Split(' ')[^1];
        }

        public string Address { get; }

        /// <summary>What the master lists for title 1.</summary>
        public List<JsonNode?> Listing() =>
            [.. (JsonNode.Parse(Http.GetStringAsync($"{Address}/v1/servers?title={GameTitle.Igi1.Id}").Result)!["servers"] as JsonArray)!];

        public void Dispose() => End(_process);
    }
}
