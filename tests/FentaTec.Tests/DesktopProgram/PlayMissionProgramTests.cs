using System.Text;
using System.Text.RegularExpressions;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// A mission played in the built program: mission 1 of a small title-1 folder (and of a title-2
/// one), its player standing at the level's start, walked with the keyboard through the X server,
/// and its quick save read back.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class PlayMissionProgramTests(XDisplay display) : IDisposable
{
    [Theory]
    [InlineData("igi1", "4,4,1.64")]
    [InlineData("igi2", "4,4,1.69")]
    public void A_held_forward_key_walks_the_player_from_the_start(string title, string start)
    {
        // Title 2's mission is its own module's: the host hands it the tick, and its player runs
        // the level.
        if (title == "igi1")
            _game.AddMission(player: true);
        else
            _game.AddTitle2Mission();
        using var program = _game.Start(display, "-title", title, "-mission", "1", "-runat", "5", "campos", "-runat", "150", "campos", "-runat", "151", "quit");
        // Once the player's place is printed, W is held for a moment in the focused window.
        var output = PressOnceStanding(program, "w", held: 300);

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        Assert.Contains("Player: Walking.", log);
        string[] places = Places(log);
        Assert.True(places.Length == 2, log);
        Assert.Equal(start, places[0]);
        Assert.NotEqual(places[0], places[1]);
    }

    [Fact]
    public void A_quick_save_is_written_and_a_quick_load_stands_the_player_back_where_it_was()
    {
        _game.AddMission(player: true);

        string log = _game.Run(display, "-mission", "1", "-lockstep", "-runat", "5", "campos", "-runat", "10", "quicksave",
            "-runat", "15", "setpos 6 6 0", "-runat", "18", "campos", "-runat", "20", "quickload", "-runat", "25", "campos", "-runat", "30", "quit");

        Assert.Contains("Saves: Saving complete.", log);
        Assert.Contains("Saves: Loading complete.", log);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_game.Folder, ".config", "FentaTec", "saves", "igi1"), "*.igisave"));
        Assert.Equal(["4,4,1.64", "6,6,1.64", "4,4,1.64"], Places(log));
    }

    [Fact]
    public void Escape_pauses_the_mission_and_Escape_on_the_pause_menu_resumes_it()
    {
        _game.AddMission(player: true);
        using var program = _game.Start(display, "-mission", "1", "-runat", "5", "campos", "-runat", "150", "quit");
        var output = PressOnceStanding(program, "Escape");
        Thread.Sleep(500);
        display.XDoTool("key Escape");

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        int paused = log.IndexOf("Menu: Paused.", StringComparison.Ordinal);
        Assert.True(paused >= 0 && log.IndexOf("Menu: Resumed.", paused, StringComparison.Ordinal) > paused, log);
    }

    [Fact]
    public void The_map_computer_key_opens_the_map_over_the_dark_level()
    {
        // The level has no sky or models: its frame is black. The map computer (C) draws its
        // grid, frame and player marker over it.
        _game.AddMission(player: true);
        string shot = Path.Combine(_game.Folder, "shot.bmp");
        using var program = _game.Start(display, "-mission", "1", "-runat", "5", "campos", "-screenshot", shot, "-frames", "200");
        var output = PressOnceStanding(program, "c");

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        byte[] bitmap = File.ReadAllBytes(shot);
        int lit = 0;
        for (int at = BitConverter.ToInt32(bitmap, 10); at + 2 < bitmap.Length; at += 4)
            if (bitmap[at] > 40 || bitmap[at + 1] > 40 || bitmap[at + 2] > 40) lit++;
        Assert.True(lit > 320 * 240 / 100, $"The map computer is not drawn: {lit} lit pixel(s).\n{log}");
    }

    /// <summary>
    /// Reads the program's standard output; once campos has printed the player's place, presses
    /// <paramref name="key"/> in the focused window (held for a moment when <paramref name="held"/>).
    /// </summary>
    private Task<string> PressOnceStanding(System.Diagnostics.Process program, string key, int held = 0)
    {
        var standing = new TaskCompletionSource();
        var lines = new StringBuilder();
        var output = Task.Run(() =>
        {
            for (string? line; (line = program.StandardOutput.ReadLine()) != null;)
            {
                lines.AppendLine(line);
                if (line.Contains("Camera: -campos"))
                    standing.TrySetResult();
            }

            return lines.ToString();
        });

        if (standing.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            string window = display.XDoTool($"search --sync --onlyvisible --pid {program.Id}").Split('\n')[0].Trim();
            display.XDoTool($"windowfocus --sync {window}");
            display.XDoTool($"keydown {key}");
            Thread.Sleep(held);
            display.XDoTool($"keyup {key}");
        }

        return output;
    }

    /// <summary>The places campos printed, in metres, in order.</summary>
    private static string[] Places(string log) =>
        [.. Regex.Matches(log, @"Camera: -campos (\S+)").Select(match => match.Groups[1].Value)];

    private readonly ToolJobsProgramTests.GameFolder _game = new();

    public void Dispose() => Directory.Delete(_game.Folder, recursive: true);
}
