using System.Diagnostics;
using FentaTec.Formats.Ilff;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.Tests.Desktop;
using FentaTec.Tests.Igi1;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// What the built program starts on its front end: the menu backdrop a mission's preview becomes,
/// the entry shot from it into the mission, the retail menus of -vanillamenu, and the renderer the
/// saved settings chose.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class FrontEndStartTests(XDisplay display)
{
    [Fact]
    public void The_menu_backdrop_becomes_the_first_missions_preview()
    {
        Run(folder =>
        {
            // One mission with an empty pack and an empty level: enough for its preview to build.
            string mission = Path.Combine(folder, "missions", "test");
            Directory.CreateDirectory(mission);
            File.WriteAllBytes(Path.Combine(mission, "mission.qvm"), Compile(
                """DefineMission(1, "Test", "", "test", -1, "missions/test", "missions/test", "missions/test", "test", "test", "");"""));
            File.WriteAllBytes(Path.Combine(mission, "test.mtp"), SoldierLoadTests.EmptyPack());
            File.WriteAllBytes(Path.Combine(mission, "objects.qvm"), Compile("""Task_New(-1, "Container", "Empty");"""));
        }, ["-frames", "200"], (output, _) => Assert.Contains("The backdrop is now mission 1", output));
    }

    [Fact]
    public void Play_over_the_missions_backdrop_runs_the_entry_shot_into_it()
    {
        Run(folder =>
        {
            // The backdrop's mission with a player start for the shot to fly to.
            string mission = Path.Combine(folder, "missions", "test");
            Directory.CreateDirectory(mission);
            File.WriteAllBytes(Path.Combine(mission, "mission.qvm"), Compile(
                """DefineMission(1, "Test", "", "test", -1, "missions/test", "missions/test", "missions/test", "test", "test", "");"""));
            File.WriteAllBytes(Path.Combine(mission, "test.mtp"), SoldierLoadTests.EmptyPack());
            File.WriteAllBytes(Path.Combine(mission, "objects.qvm"), Compile(
                """Task_New(-1, "Container", "Level", Task_New(0, "HumanPlayer", "Player", 409600, 0, 0, 0, "000_01_1", 0));"""));
            Directory.CreateDirectory(Path.Combine(folder, "humanplayer"));
            File.WriteAllBytes(Path.Combine(folder, "humanplayer", "humanplayer.qvm"), Compile("DefineHumanPlayerGeneral(0);"));
            // The player's two animation sets, with no animations: the body's of one bone, and the view rig.
            Directory.CreateDirectory(Path.Combine(folder, "common", "anims"));
            File.WriteAllBytes(Path.Combine(folder, "common", "anims", "000.iff"), ToolJobsProgramTests.GameFolder.BoneSet(1, 1));
            File.WriteAllBytes(Path.Combine(folder, "common", "anims", "005.iff"), ToolJobsProgramTests.GameFolder.BoneSet(5, 56));
        }, ["-entrycam", "1", "-lockstep", "-frames", "600"], (output, _) =>
        {
            Assert.Contains("-entrycam is pressing Play on mission 1", output);
            Assert.Contains("Promoted the backdrop for mission 1", output);
            Assert.Contains("The mission-entry shot has handed over.", output);
        });
    }

    [Fact]
    public void Vanillamenu_draws_the_retail_menu_script()
    {
        Run(folder =>
        {
            // A menu manager over a one-entry archive, starting on screen 0: a framed panel.
            var archive = IresWriter.Write([new IresWriter.Entry("note.txt", IresEntryKind.Body, new byte[] { 0 })], 4);
            File.WriteAllBytes(Path.Combine(folder, "menusystem", "menu.res"), archive);
            File.WriteAllBytes(Path.Combine(folder, "menusystem", "mainmenu.qvm"), Compile(
                """Task_New(-1, "MenuManager", "Menus", 0, "LOCAL:menusystem/menu.res", 1, Task_New(0, "MenuScreen", "Main", "", 100, 100, 540, 380, "", "", ""));"""));
        }, ["-vanillamenu", "-frames", "30"], (output, bitmap) =>
        {
            Assert.Contains("Loaded 1 screen(s) from 'LOCAL:menusystem/menu.res'", output);
            // The retail panel, larger than this window, is a green fill with green lines; the
            // window is black without it.
            int pixels = BitConverter.ToInt32(bitmap, 10), green = 0;
            for (int at = pixels; at + 2 < bitmap.Length; at += 4)
                if (bitmap[at + 1] > 0x08 && bitmap[at + 1] > 2 * bitmap[at] && bitmap[at + 1] > 2 * bitmap[at + 2]) green++;
            Assert.True(green > 320 * 240 / 2, $"The retail menu is not drawn: {green} green pixel(s).");
        });
    }

    [Fact]
    public void Vanillamenu_without_a_menu_script_logs_why_and_runs_on()
    {
        Run(_ => { }, ["-vanillamenu"],
            (output, _) => Assert.Contains("The retail menus could not be started: Couldn't load file: LOCAL:menusystem/mainmenu.qvm", output));
    }

    [Fact]
    public void Vanillamenu_with_an_empty_menu_script_logs_why_and_runs_on()
    {
        Run(folder => File.WriteAllBytes(Path.Combine(folder, "menusystem", "mainmenu.qvm"), []), ["-vanillamenu"],
            (output, _) => Assert.Contains("The retail menus could not be started: A QVM program needs at least", output));
    }

    [Fact]
    public void Without_renderer_the_saved_renderer_starts()
    {
        Run(folder =>
        {
            string settings = Path.Combine(folder, ".config", "FentaTec");
            Directory.CreateDirectory(settings);
            File.WriteAllText(Path.Combine(settings, "settings.cfg"), "r_renderer \"opengl\"\n");
        }, ["-frames", "2"], (output, _) => Assert.Contains("up on RHI over OpenGL", output), renderer: null);
    }

    private static byte[] Compile(string source) => QscCompiler.Compile(QscParser.ParseScript(source, QvmProgram.IgiVersion));

    /// <summary>
    /// Runs the program on a small title-1 folder that <paramref name="prepare"/> adds to, with a
    /// screenshot at the frame limit, and checks its log (information on standard output,
    /// warnings on standard error) and the screenshot.
    /// </summary>
    private void Run(Action<string> prepare, string[] switches, Action<string, byte[]> check, string? renderer = "opengl")
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-frontend-").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "config.qvm"), []);
            foreach (string root in new[] { "missions", "common", "language", "menusystem" })
                Directory.CreateDirectory(Path.Combine(folder, root));
            prepare(folder);
            string shot = Path.Combine(folder, "shot.bmp");

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            foreach (string argument in new[] { DesktopProgramTests.BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-nosave", "-screenshot", shot }
                         .Concat(renderer is null ? [] : ["-renderer", renderer]).Concat(switches))
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            start.Environment["FENTATEC_LOG"] = "info";
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            Assert.True(program.WaitForExit(TimeSpan.FromMinutes(5)), "The program did not end after its frames.");

            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{output.Result}\n{errors.Result}");
            check(output.Result + errors.Result, File.ReadAllBytes(shot));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
