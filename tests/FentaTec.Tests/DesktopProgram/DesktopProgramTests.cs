using System.Diagnostics;
using FentaTec.Core.Diagnostics;
using FentaTec.Desktop;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The built desktop program run on an X display over a small game folder.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class DesktopProgramTests(XDisplay display)
{
    [Fact]
    public void Screenshot_run_writes_a_rendered_frame_and_exits()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-game-").FullName;
        try
        {
            // The smallest folder the program takes for title 1: its signature file, and the asset
            // roots beside it.
            File.WriteAllBytes(Path.Combine(folder, "config.qvm"), []);
            foreach (string root in new[] { "missions", "common", "language", "menusystem" })
                Directory.CreateDirectory(Path.Combine(folder, root));
            string shot = Path.Combine(folder, "shot.bmp");

            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder,
            };
            foreach (string argument in new[] { BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-renderer", "opengl", "-nosave", "-screenshot", shot })
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            // Settings, caches and the log go into the test's folder, not the user's.
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            Assert.True(program.WaitForExit(TimeSpan.FromMinutes(5)), "The program did not end after its screenshot.");

            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{output.Result}\n{errors.Result}");
            byte[] bitmap = File.ReadAllBytes(shot);
            Assert.Equal((byte)'B', bitmap[0]);
            Assert.Equal((byte)'M', bitmap[1]);
            int pixels = BitConverter.ToInt32(bitmap, 10);
            Assert.True(bitmap.AsSpan(pixels).IndexOfAnyExcept(bitmap[pixels]) >= 0, "The screenshot is one flat colour.");
            // The shell's main menu is light type and icons over a dark backdrop: without it no
            // pixel has every channel above 0x80.
            int light = 0;
            for (int at = pixels; at + 2 < bitmap.Length; at += 4)
                if (bitmap[at] > 0x80 && bitmap[at + 1] > 0x80 && bitmap[at + 2] > 0x80) light++;
            Assert.True(light > (bitmap.Length - pixels) / 4 / 100, $"The main menu is not drawn: {light} light pixel(s).");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// The program as built: beside the tests when its runtime configuration was copied along,
    /// else the program project's own output for the same configuration.
    /// </summary>
    internal static string BuiltProgram()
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

/// <summary>The program's refusal of a start it cannot make, before any window opens.</summary>
public sealed class DesktopProgramStartTests
{
    [Theory]
    [InlineData("-bogus")]
    [InlineData("-renderer", "glide")]
    [InlineData("-renderer")]
    [InlineData("-port", "0")]
    [InlineData("-size", "wide")]
    public void A_bad_option_ends_with_its_message_and_the_usage(params string[] args)
    {
        var log = new MemorySink();

        int exitCode = Program.Run(args, log);

        Assert.NotEqual(0, exitCode);
        LogRecord failure = Assert.Single(log.Snapshot(), record => record.Level == LogLevel.Error);
        Assert.Contains("usage:", failure.Message);
        Assert.Contains("-renderer <api>", failure.Message);
    }

    [Fact]
    public void A_game_folder_without_the_title_is_refused()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-empty-").FullName;
        try
        {
            var log = new MemorySink();

            int exitCode = Program.Run(["-title", "igi1", "-game", folder], log);

            Assert.NotEqual(0, exitCode);
            Assert.Contains(log.Snapshot(), record => record.Level == LogLevel.Error && record.Message.Contains("No installation"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
