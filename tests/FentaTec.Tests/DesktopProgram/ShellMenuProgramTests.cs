using System.Diagnostics;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The built program's main menu driven as a player drives it: the pointer and keys go through
/// the X server into the window, and what the menu changed is read back from settings.cfg.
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
