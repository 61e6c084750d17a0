using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// Demos as the built program keeps them: <c>demo_save</c> on a listening host writes the session
/// to the demos folder, and <c>-playdemo</c> joins the saved file as it would a server.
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

        // The recording's welcome names its level and the watcher it was recorded for.
        string played = _game.Run(display, "-playdemo", demo, "-mission", "1", "-frames", "60");
        Assert.Contains("Joined loopback:26001: map 1, 30 ticks a second, playing as entity 65000.", played);
    }
}
