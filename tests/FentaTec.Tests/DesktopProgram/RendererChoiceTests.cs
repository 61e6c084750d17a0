using System.Diagnostics;
using FentaTec.Desktop;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The built program's screenshot run over the renderers other than OpenGL: Vulkan's own frame
/// read-back, and a backend that cannot start here giving way to the next in the rotation.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class RendererChoiceTests(XDisplay display)
{
    /// <summary>
    /// Whichever backend ends up drawing, the run must exit with 0 and a 320x240 frame that is not
    /// one flat colour.
    /// </summary>
    [Theory]
    [InlineData("vulkan")]
    [InlineData("webgpu")]
    public void A_screenshot_run_on_a_renderer_writes_a_rendered_frame_and_exits(string renderer)
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-renderer-").FullName;
        try
        {
            // A game folder with no content: an empty config.qvm and the four root folders.
            File.WriteAllBytes(Path.Combine(folder, "config.qvm"), []);
            foreach (string root in new[] { "missions", "common", "language", "menusystem" })
                Directory.CreateDirectory(Path.Combine(folder, root));
            string shot = Path.Combine(folder, "shot.bmp");

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            foreach (string argument in new[] { BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-renderer", renderer, "-nosave", "-screenshot", shot })
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            // HOME and XDG point into the temporary folder, so the run's settings and data stay
            // there and are deleted with it.
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            Assert.True(program.WaitForExit(TimeSpan.FromMinutes(5)), "The program did not end after its screenshot.");

            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{output.Result}\n{errors.Result}");
            byte[] bitmap = File.ReadAllBytes(shot);
            int pixels = BitConverter.ToInt32(bitmap, 10);
            // Width is at byte 18 and height at byte 22. A top-down BMP stores a negative height,
            // hence Abs.
            Assert.Equal((320, 240), (BitConverter.ToInt32(bitmap, 18), Math.Abs(BitConverter.ToInt32(bitmap, 22))));
            // Any pixel byte unlike the first one is enough to show a frame was drawn.
            Assert.True(bitmap.AsSpan(pixels).IndexOfAnyExcept(bitmap[pixels]) >= 0, "The screenshot is one flat colour.");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The program as built, beside the tests or in the program project's own output.</summary>
    private static string BuiltProgram()
    {
        string beside = typeof(DesktopTitleCatalog).Assembly.Location;
        // A runtimeconfig beside the assembly means dotnet can run it from there.
        if (File.Exists(Path.ChangeExtension(beside, ".runtimeconfig.json")))
            return beside;
        // The base directory is bin/<configuration>/<framework>/, so its parent's name is the
        // configuration, such as Debug.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            if (File.Exists(Path.Combine(folder.FullName, "FentaTec.csproj")))
                return Path.Combine(folder.FullName, "bin", configuration, "net10.0", "FentaTec.dll");
        }

        throw new FileNotFoundException("The built program was not found.");
    }
}
