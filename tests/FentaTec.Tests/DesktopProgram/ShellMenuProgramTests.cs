using System.Diagnostics;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sound;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The built program's main menu driven as a player drives it: the pointer and keys go through
/// the X server into the window, and what the menu changed is read back from settings.cfg, what
/// it played from OpenAL Soft's wave output.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class ShellMenuProgramTests(XDisplay display)
{
    [Fact]
    public void Settings_chosen_in_the_menu_are_written_and_Quit_ends_the_program()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-shell-").FullName;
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
            // No frame limit: only the menu's Quit ends this run. 800x600 lays the shell out compact,
            // with the section rail on the left and Quit at the top right of Home.
            foreach (string argument in new[] { DesktopProgramTests.BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "800x600", "-renderer", "opengl" })
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            try
            {
                string window = display.XDoTool($"search --sync --onlyvisible --pid {program.Id}").Split('\n')[0].Trim();
                Thread.Sleep(500);
                void Click(int x, int y) => ShellMenuProgramTests.Click(display, window, x, y);
                void Key(string key) => ShellMenuProgramTests.Key(display, window, key);

                Click(40, 215);   // the rail's Settings: the Graphics tab opens
                Click(744, 168);  // the preset's next arrow: High becomes Ultra, staged
                Key("f");         // the Apply key shown on the apply bar
                Click(440, 70);   // the Audio tab
                Click(730, 224);  // the sound's Enabled toggle: off, kept until the program quits
                Key("Escape");    // back to Home
                Click(750, 28);   // Quit

                Assert.True(program.WaitForExit(TimeSpan.FromSeconds(30)), "Quit did not end the program.");
            }
            finally
            {
                if (!program.HasExited)
                    program.Kill();
            }

            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{output.Result}\n{errors.Result}");
            string[] settings = File.ReadAllLines(Path.Combine(folder, ".config", "FentaTec", "settings.cfg"));
            Assert.Contains("r_shadows 4096", settings);
            Assert.Contains("snd_enabled 0", settings);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void The_focus_moving_in_the_menu_plays_its_sound_from_the_menus_sound_archive()
    {
        // The menu's cues packed in menusystem/sound/sounds.res, each a tone; OpenAL Soft writes
        // what it plays to a wave file (its settings are read from XDG_CONFIG_HOME).
        var game = new ToolJobsProgramTests.GameFolder();
        try
        {
            byte[] tone = new byte[4410 * 2];
            for (int at = 0; at < tone.Length; at += 2)
                BitConverter.TryWriteBytes(tone.AsSpan(at), (short)(12000 * Math.Sin(at * Math.PI / 50)));
            Directory.CreateDirectory(Path.Combine(game.Folder, "menusystem", "sound"));
            File.WriteAllBytes(Path.Combine(game.Folder, "menusystem", "sound", "sounds.res"), IresWriter.Write(
                [.. new[] { "menu_high", "menu_sel" }.Select(name => new IresWriter.Entry($"sounds/{name}.wav", IresEntryKind.Body, IlsfWriter.WritePcm(tone, 22050, 1, 16, streamed: false)))]));
            string wave = Path.Combine(game.Folder, "out.wav");
            Directory.CreateDirectory(Path.Combine(game.Folder, ".config"));
            File.WriteAllText(Path.Combine(game.Folder, ".config", "alsoft.conf"), $"[general]\ndrivers=wave\n[wave]\nfile={wave}\n");

            // No frame limit, which a fast machine would run through before the key: the window is
            // closed once the sound has had a moment to play.
            using var program = game.Start(display);
            var output = program.StandardOutput.ReadToEndAsync();
            string window = display.XDoTool($"search --sync --onlyvisible --pid {program.Id}").Split('\n')[0].Trim();
            Thread.Sleep(1000);
            display.XDoTool($"windowfocus --sync {window}");
            display.XDoTool("key Down");
            Thread.Sleep(1000);
            display.CloseWindow(window);
            string log = ToolJobsProgramTests.GameFolder.End(program, output);

            // Past its header the wave is all zero bytes while nothing sounds.
            Assert.True(File.ReadAllBytes(wave).AsSpan(100).IndexOfAnyExcept((byte)0) >= 0, "The menu sound was not heard.\n" + log);
        }
        finally
        {
            Directory.Delete(game.Folder, recursive: true);
        }
    }

    /// <summary>Points at (x, y) in the window and clicks <paramref name="button"/>, giving the menu a moment to answer.</summary>
    internal static void Click(XDisplay display, string window, int x, int y, int button = 1)
    {
        display.XDoTool($"mousemove --sync --window {window} {x} {y}");
        Thread.Sleep(150);
        display.XDoTool($"click {button}");
        Thread.Sleep(400);
    }

    /// <summary>Presses a key in the window, giving the menu a moment to answer.</summary>
    internal static void Key(XDisplay display, string window, string key)
    {
        display.XDoTool($"key --window {window} {key}");
        Thread.Sleep(400);
    }
}
