using System.Diagnostics;
using FentaTec.Core.Diagnostics;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The built program switching renderer while it runs: the window and device are rebuilt over the
/// next backend in the rotation and the run goes on there.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class RendererSwitchProgramTests(XDisplay display)
{
    [Fact]
    public void A_switch_from_OpenGL_goes_on_under_Vulkan_and_writes_the_screenshot()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-switch-").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "config.qvm"), []);
            foreach (string root in new[] { "missions", "common", "language", "menusystem" })
                Directory.CreateDirectory(Path.Combine(folder, root));
            string shot = Path.Combine(folder, "shot.bmp");

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            // The switch is asked for at tick 3 of a run started on OpenGL. The screenshot must
            // come from whichever backend the run goes on under.
            foreach (string argument in new[] { DesktopProgramTests.BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-renderer", "opengl", "-nosave", "-runat", "3", "r_switch_renderer", "-screenshot", shot })
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            // At Information level the program logs the backend it comes up on.
            start.Environment[LogLevelPolicy.EnvironmentVariable] = "Information";
            using var program = Process.Start(start)!;
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            bool ended = program.WaitForExit(TimeSpan.FromMinutes(2));
            // This kills the run so it cannot outlive the test and keep its folder from being
            // deleted.
            if (!ended)
                program.Kill(entireProcessTree: true);
            Assert.True(ended, "The program did not end after its screenshot.");

            // Both streams are searched, so the check holds whichever one carries the line.
            string log = output.Result + errors.Result;
            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{log}");
            Assert.Contains("up on RHI over Vulkan", log);
            byte[] bitmap = File.ReadAllBytes(shot);
            int pixels = BitConverter.ToInt32(bitmap, 10);
            Assert.True(bitmap.AsSpan(pixels).IndexOfAnyExcept(bitmap[pixels]) >= 0, "The screenshot is one flat colour.");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
