using System.Diagnostics;
using FentaTec.Desktop;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The developer console and the mission editor as the built program runs them: commands given
/// on the command line, at start (<c>+cmd</c>) and on a frame (<c>-runat</c>).
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class ConsoleEditorProgramTests(XDisplay display)
{
    /// <summary>The dark editor theme's panel grey (EditorTheme.ApplyDark), which fills most of the editor.</summary>
    private const int EditorPanel = 0x2a2a2a;

    [Fact]
    public void Startup_and_frame_commands_run_writeconfig_writes_and_quit_ends_the_program()
    {
        RunProgram(["+r_scale", "0.75", "-runat", "2", "writeconfig", "-runat", "3", "quit"], folder =>
        {
            string settings = File.ReadAllText(Path.Combine(folder, ".config", "FentaTec", "settings.cfg"));
            Assert.Contains("r_scale 0.75", settings.Split('\n').Select(line => line.Trim()));
        });
    }

    [Theory]
    [InlineData(false, "-runat", "1", "editor")]
    [InlineData(true, "-runat", "1", "editor", "-runat", "3", "editor close")]
    public void The_editor_command_opens_the_editor_in_the_game_window_and_editor_close_leaves_it(bool closed, params string[] commands)
    {
        RunProgram([.. commands, "-screenshot", "shot.bmp"], folder =>
        {
            // The editor keeps its layout when it is put away, by 'editor close' or at the end of the run.
            Assert.True(File.Exists(Path.Combine(folder, ".config", "FentaTec", "editor", "layout.txt")), "The editor kept no layout on being put away.");
            Assert.Equal(!closed, MostCommonColour(File.ReadAllBytes(Path.Combine(folder, "shot.bmp"))) == EditorPanel);
        });
    }

    /// <summary>
    /// Starts the program on a fresh title-1 folder with <paramref name="args"/> after the usual
    /// window options, waits for it to end by itself with exit code 0, and checks the folder.
    /// </summary>
    private void RunProgram(string[] args, Action<string> check)
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-game-").FullName;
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
            foreach (string argument in new[] { BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-renderer", "opengl", "-nosave" }.Concat(args))
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            if (!program.WaitForExit(TimeSpan.FromMinutes(2)))
            {
                program.Kill(entireProcessTree: true);
                Assert.Fail("The program did not end by itself.");
            }

            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{output.Result}\n{errors.Result}");
            check(folder);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The colour, as 0xRRGGBB, that most pixels of a 32-bit bitmap share.</summary>
    private static int MostCommonColour(byte[] bitmap)
    {
        int pixels = BitConverter.ToInt32(bitmap, 10);
        return bitmap.AsSpan(pixels).ToArray().Chunk(4)
            .GroupBy(bgra => bgra[2] << 16 | bgra[1] << 8 | bgra[0])
            .MaxBy(colour => colour.Count())!.Key;
    }

    /// <summary>The program as built, found the way the other program tests find it.</summary>
    private static string BuiltProgram()
    {
        string beside = typeof(DesktopTitleCatalog).Assembly.Location;
        if (File.Exists(Path.ChangeExtension(beside, ".runtimeconfig.json")))
            return beside;
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            if (File.Exists(Path.Combine(folder.FullName, "FentaTec.csproj")))
                return Path.Combine(folder.FullName, "bin", configuration, "net10.0", "FentaTec.dll");
        }

        throw new FileNotFoundException("The built program was not found.");
    }
}
