using System.Text;
using System.Text.RegularExpressions;
using FentaTec.Formats.Ilff;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// A mission played in the built program: mission 1 of a small title-1 folder (and of a title-2
/// one), its player standing at the level's start, walked with the keyboard through the X server,
/// and its quick save read back; a level that opens on a scene, played from the command line and
/// from the editor; the editor's camera flown; a key rebound in the menu, keys typed into the
/// console, and the performance overlay.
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

        // Once the player's place is printed, W is held for a moment in the focused window.
        string[] places = PlacesAround("keydown w sleep 0.3 keyup w", title);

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
        var output = PressOnceStanding(program, "key Escape");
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
        var output = PressOnceStanding(program, "key c");

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        int lit = LitPixels(shot, 0);
        Assert.True(lit > 320 * 240 / 100, $"The map computer is not drawn: {lit} lit pixel(s).\n{log}");
    }

    [Fact]
    public void A_mission_that_opens_on_a_cut_scene_runs_its_frames()
    {
        AddOpeningScene();

        string log = _game.Run(display, "-mission", "1", "-frames", "90");

        Assert.Contains("Player: Walking.", log);
    }

    [Fact]
    public void Play_in_the_editor_starts_the_mission_and_Escape_returns_to_editing()
    {
        AddOpeningScene();
        using var program = _game.Start(display, "-runat", "2", "editor 1", "-runat", "5", "editor do play.start",
            "-runat", "100", "campos", "-runat", "600", "quit");
        // Once the player stands and the quarter-second scene is surely over (frames can outrun it),
        // Escape ends the play.
        var output = PressOnceStanding(program, "sleep 0.5 keydown Escape sleep 0.2 keyup Escape");

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        Assert.Contains("Ran play.start.", log);
        // The editor's mission, the play and the level reloaded for editing.
        Assert.True(Regex.Matches(log, "Mission: Starting").Count == 3, log);
    }

    [Fact]
    public void W_held_under_a_right_drag_in_the_editors_viewport_flies_its_camera_and_the_editor_stays_open()
    {
        // At 800x600 the viewport's middle is at (390, 270).
        _game.AddMission();
        using var program = _game.Start(display, "-size", "800x600", "-runat", "2", "editor 1", "-runat", "60", "campos", "-runat", "1000", "campos", "-runat", "1001", "quit");
        var output = PressOnceStanding(program, "getwindowfocus mousemove --window %1 390 270 mousedown 3 keydown w sleep 0.5 keyup w mouseup 3");

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        Assert.DoesNotContain("The editor failed", log);
        string[] places = Places(log);
        Assert.True(places.Length == 2 && places[0] != places[1], log);
    }

    [Fact]
    public void A_key_rebound_in_the_Controls_tab_is_saved_and_walks_the_player()
    {
        _game.AddMission(player: true);
        _game.SavesUserFiles = true;
        // In the menu (800x600, laid out as the shell test's): Settings, the Controls tab, its list
        // wheeled down to MoveUp, whose row then waits for a key and is given J; leaving the
        // screen saves the profile, and Quit ends the run.
        using (var menu = _game.Start(display, "-size", "800x600"))
        {
            var output = menu.StandardOutput.ReadToEndAsync();
            string window = display.XDoTool($"search --sync --onlyvisible --pid {menu.Id}").Split('\n')[0].Trim();
            Thread.Sleep(500);
            ShellMenuProgramTests.Click(display, window, 40, 215);
            ShellMenuProgramTests.Click(display, window, 577, 70);
            for (int notch = 0; notch < 4; notch++)
                ShellMenuProgramTests.Click(display, window, 400, 450, button: 5);
            Thread.Sleep(1000);
            ShellMenuProgramTests.Click(display, window, 705, 193);
            ShellMenuProgramTests.Key(display, window, "j");
            ShellMenuProgramTests.Key(display, window, "Escape");
            ShellMenuProgramTests.Click(display, window, 750, 28);
            ToolJobsProgramTests.GameFolder.End(menu, output);
        }

        string[] places = PlacesAround("keydown j sleep 0.3 keyup j");

        Assert.NotEqual(places[0], places[1]);
    }

    [Fact]
    public void Keys_typed_into_the_console_run_no_binds_once_it_closes()
    {
        // V is bound to the third-person view, which moves the eye behind the player: pressed once
        // the console is closed, it turns it on, unless the V typed into the console also ran its
        // bind and turned it on first.
        _game.AddMission(player: true);

        string[] places = PlacesAround("keydown grave sleep 0.2 keyup grave key --delay 60 e c h o space v k Return keydown grave sleep 0.2 keyup grave key v");

        Assert.NotEqual(places[0], places[1]);
    }

    [Fact]
    public void The_performance_overlay_draws_its_panel_over_the_dark_level()
    {
        // The computer's archive carries the title's bitmap font, its every character a white block;
        // the performance panel's lines are drawn in it at the frame's top right.
        _game.AddMission();
        Directory.CreateDirectory(Path.Combine(_game.Folder, "computer"));
        File.WriteAllBytes(Path.Combine(_game.Folder, "computer", "computer.res"),
            IresWriter.Write([new IresWriter.Entry("font1.fnt", IresEntryKind.Body, BlockFont())]));
        string shot = Path.Combine(_game.Folder, "shot.bmp");

        string log = _game.Run(display, "+r_perflog", "1", "-mission", "1", "-screenshot", shot, "-frames", "30");

        int lit = LitPixels(shot, 160);
        Assert.True(lit > 160 * 120 / 20, $"The performance panel is not drawn: {lit} lit pixel(s) at the top right.\n{log}");
    }

    [Theory]
    [InlineData("0", 10)]
    [InlineData("0", 1)]
    [InlineData("1", 10)]
    public void A_mission_draws_the_retail_status_HUD_or_the_remastered_cockpit(string remastered, int version)
    {
        // The status archive's sprites are white blocks, fonts ('LOOP' version 10) or pictures
        // (version 1): the retail HUD draws its crosshair and its health bar's two in them; the
        // remastered cockpit draws its green HP panel.
        _game.AddMission(player: true);
        Directory.CreateDirectory(Path.Combine(_game.Folder, "screens", "game", "status"));
        File.WriteAllBytes(Path.Combine(_game.Folder, "screens", "game", "status", "status.res"), IresWriter.Write(
            [.. new[] { "cross.spr", "powerbarbackground.spr", "powerbar.spr" }.Select(name => new IresWriter.Entry(name, IresEntryKind.Body, version == 1 ? BlockPicture() : BlockFont()))]));
        string shot = Path.Combine(_game.Folder, "shot.bmp");

        string log = _game.Run(display, "+r_remastered_hud", remastered, "-mission", "1", "-screenshot", shot, "-frames", "60");

        int drawn = remastered == "0" ? LitPixels(shot, 0, (r, g, b) => r > 200 && g > 200 && b > 200) : LitPixels(shot, 0, (r, g, b) => g > 2 * r && g > 2 * b);
        Assert.True(drawn > 100, $"The HUD is not drawn: {drawn} pixel(s) of its colour.\n{log}");
    }

    [Theory]
    [InlineData("igi1", "Weapon: Holding WEAPON_ID_GUN ('hut') on view bone 3.")]
    [InlineData("igi2", "Model 'gun' is in none of the 4 pack(s).")]
    public void The_players_view_draws_the_titles_weapon(string title, string drawn)
    {
        // Title 1's player holds its gun in the first-person view; title 2's level has a gun lying
        // in it, whose model the view's presenter looks for in the mission's packs when drawing it.
        if (title == "igi1")
            _game.AddMission(player: true, model: true, gun: true);
        else
            _game.AddTitle2Mission(gun: true);

        string log = _game.Run(display, "-title", title, "-mission", "1", "-frames", "60");

        Assert.Contains(drawn, log);
    }

    /// <summary>
    /// Mission 1 with the player, its level running a scene from its start (Initial run 1), one
    /// quarter-second shot long, so the player's first ticks fall inside it.
    /// </summary>
    private void AddOpeningScene()
    {
        _game.AddMission(player: true);
        File.WriteAllBytes(Path.Combine(_game.Folder, "missions", "location0", "level1", "objects.qvm"), QscCompiler.Compile(QscParser.ParseScript(
            """
            Task_DeclareParameters("EditCamera", "Position", "ObjectPos", "Duration", "Real32");
            Task_New(-1, "Container", "Level", Task_New(0, "HumanPlayer", "Player", 16384, 16384, 0, 0, "000_01_1", 0),
                Task_New(1, "CutScene", "Opening", 0, 0, 0, 0, 0, 0, "", "", "", 0, 1, 1, 1, 0, 0, 0, "", "",
                    Task_New(2, "EditCamera", "Shot", 16384, 16384, 8192, 0.25)));
            """, QvmProgram.IgiVersion)));
    }

    /// <summary>
    /// Plays mission 1 (of title 1 unless named); once the player stands, runs the xdotool <paramref name="input"/> in its
    /// window, and gives the two places campos printed, before the input and a while after it.
    /// </summary>
    private string[] PlacesAround(string input, string title = "igi1")
    {
        using var program = _game.Start(display, "-title", title, "-mission", "1", "-runat", "5", "campos", "-runat", "150", "campos", "-runat", "151", "quit");
        var output = PressOnceStanding(program, input);

        string log = ToolJobsProgramTests.GameFolder.End(program, output);

        Assert.Contains("Player: Walking.", log);
        string[] places = Places(log);
        Assert.True(places.Length == 2, log);
        return places;
    }

    /// <summary>
    /// Reads the program's standard output; once campos has printed the player's place, runs the
    /// xdotool commands <paramref name="input"/> (keys and pauses) in the focused window.
    /// </summary>
    private Task<string> PressOnceStanding(System.Diagnostics.Process program, string input)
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
            display.XDoTool(input);
        }

        return output;
    }

    /// <summary>The places campos printed, in metres, in order.</summary>
    private static string[] Places(string log) =>
        [.. Regex.Matches(log, @"Camera: -campos (\S+)").Select(match => match.Groups[1].Value)];

    /// <summary>
    /// The pixels of a 32-bit 320x240 bitmap, right of <paramref name="fromX"/>, that are not near
    /// black, or that are of the <paramref name="colour"/> (red, green, blue) asked.
    /// </summary>
    internal static int LitPixels(string shot, int fromX, Func<byte, byte, byte, bool>? colour = null)
    {
        byte[] bitmap = File.ReadAllBytes(shot);
        int lit = 0, pixels = BitConverter.ToInt32(bitmap, 10);
        for (int at = pixels; at + 2 < bitmap.Length; at += 4)
            if ((at - pixels) / 4 % 320 >= fromX && (colour?.Invoke(bitmap[at + 2], bitmap[at + 1], bitmap[at]) ?? (bitmap[at] > 40 || bitmap[at + 1] > 40 || bitmap[at + 2] > 40))) lit++;
        return lit;
    }

    /// <summary>
    /// An unpacked bitmap font ('LOOP' version 10): one glyph, a 6x8 white block, that its character
    /// map gives every character, 8 pixels a line.
    /// </summary>
    private static byte[] BlockFont()
    {
        const int table = 0x24 + 256, pixels = table + 2 * 0x14;
        byte[] font = new byte[pixels + 6 * 8 * 4];
        "LOOP"u8.CopyTo(font);
        BitConverter.TryWriteBytes(font.AsSpan(4), 10);
        BitConverter.TryWriteBytes(font.AsSpan(16), 1);
        BitConverter.TryWriteBytes(font.AsSpan(0x14), pixels);
        BitConverter.TryWriteBytes(font.AsSpan(26), (short)7);
        BitConverter.TryWriteBytes(font.AsSpan(28), (short)6);
        BitConverter.TryWriteBytes(font.AsSpan(30), (short)8);
        font.AsSpan(0x24, 256).Fill(1);
        // The glyph: its pixels at the start of the pixel block, 32-bit BGRA, 24 bytes a row, 6x8, advance 7.
        short[] glyph = [0, 0, 3, 0, 24, 6, 8, 0, 0, 7];
        for (int field = 0; field < glyph.Length; field++)
            BitConverter.TryWriteBytes(font.AsSpan(table + 0x14 + field * 2), glyph[field]);
        font.AsSpan(pixels).Fill(0xFF);
        return font;
    }

    /// <summary>A 'LOOP' version 1 picture with no palette: a 16x16 white block, 16-bit A1R5G5B5, 32 bytes a row.</summary>
    private static byte[] BlockPicture()
    {
        byte[] picture = new byte[28 + 16 * 32];
        "LOOP"u8.CopyTo(picture);
        (picture[4], picture[22], picture[24], picture[26]) = (1, 32, 16, 16);
        picture.AsSpan(28).Fill(0xFF);
        return picture;
    }

    private readonly ToolJobsProgramTests.GameFolder _game = new();

    public void Dispose() => Directory.Delete(_game.Folder, recursive: true);
}
