using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// Demos as the built program keeps them: <c>demo_save</c> on a listening host writes the session
/// to the demos folder, and <c>-playdemo</c> joins the saved file as it would a server, on the
/// map its header records.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class DemoProgramTests(XDisplay display) : IDisposable
{
    private readonly ToolJobsProgramTests.GameFolder _game = new();

    public void Dispose() => Directory.Delete(_game.Folder, recursive: true);

    [Fact]
    public void A_hosts_demo_save_writes_the_session_and_playdemo_plays_it_back_until_the_program_ends()
    {
        _game.AddMission();

        string saved = _game.Run(display, "-listen", "-port", LanProgramTests.FreePort().ToString(), "-mission", "1",
            "-runat", "60", "demo_save lan", "-runat", "61", "quit");
        string demo = Path.Combine(_game.Folder, ".config", "FentaTec", "demos", "lan.oidemo");
        Assert.True(File.Exists(demo), saved);

        // The recording's welcome names its level and the watcher it was recorded for; the
        // header's map is the mission played.
        string played = _game.Run(display, "-playdemo", demo, "-frames", "60");
        Assert.Contains("Joined loopback:26001: map 1, 30 ticks a second, playing as entity 65000.", played);
        Assert.Contains("Starting mission 1", played);
    }

    [Fact]
    public void Playdemo_of_a_file_that_is_no_demo_fails_the_start_with_its_reason()
    {
        string file = Path.Combine(_game.Folder, "notes.oidemo");
        File.WriteAllText(file, "not a recording");

        using var program = _game.Start(display, "-playdemo", file);
        string log = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
        Assert.True(program.WaitForExit(TimeSpan.FromMinutes(1)), log);

        Assert.True(program.ExitCode == 4, $"Exit code {program.ExitCode}:\n{log}");
        Assert.Contains("The multiplayer session could not be started: not an FentaTec demo", log);
    }
}
