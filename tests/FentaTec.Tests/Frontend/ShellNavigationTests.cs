/*
 * Builds a Shell over a stub host and a shell context holding one mission, then steps it frame by
 * frame with InputState. A single key is pressed on chosen frames, and the test checks which
 * screen sits on top of the stack.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Graphics;
using FentaTec.Core.Titles;
using FentaTec.Frontend;
using FentaTec.Frontend.Saves;
using FentaTec.Frontend.Screens;
using FentaTec.Game.Config;
using FentaTec.Input;
using FentaTec.Rendering;
using FentaTec.Tests.UIKit;
using FentaTec.UI.Layout;
using FentaTec.UI.Screens;

namespace FentaTec.Tests.Frontend;

/// <summary>The front end's pages as the program's shell drives them: a frame at a time, by key.</summary>
public sealed class ShellNavigationTests : IDisposable
{
    private static readonly LayoutContext Layout = new(1920f, 1080f);
    private readonly string _saves = Path.Combine(Path.GetTempPath(), "fentatec-shell-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_saves))
            Directory.Delete(_saves, recursive: true);
    }

    /// <summary>
    /// Records every PreviewMission call and otherwise does nothing; CaptureThumbnail reports no
    /// image with zero size.
    /// </summary>
    private sealed class Host : IShellHost
    {
        public List<int?> Previews { get; } = [];
        public void StartMission(int missionId, int difficulty) { }
        public void SetMissionConditions(MissionConditions conditions) { }
        public void ResumeMission() { }
        public void RestartMission() { }
        public void AbandonMission() { }
        public void Quit() { }
        public bool SwitchTitle(string titleId) => false;
        public void PreviewMission(int? missionId) => Previews.Add(missionId);
        public void SaveSettings() { }
        public void SaveProfiles() { }
        public Bgra32[]? CaptureThumbnail(out int width, out int height) { width = height = 0; return null; }
    }

    /// <summary>
    /// Resets the keyboard each frame so a key is down only on the frame it is passed, then
    /// advances the shell one 60 Hz step at the shared 1920×1080 layout.
    /// </summary>
    private static void Tick(Shell shell, InputState input, KeyCode? key = null)
    {
        input.BeginFrame();
        input.Keyboard.Reset();
        if (key is { } pressed)
            input.Keyboard.SetKey(pressed, true);
        shell.Update(Layout, input, 1f / 60f);
    }

    [Fact]
    public void ETurnsTheMenuToTheCampaignPageAndEscBringsTheMenuBack()
    {
        var host = new Host();
        // The context has no profiles and a single mission numbered 1, named Trainyard, and its
        // saves store points at this instance's temporary directory.
        var context = new ShellContext(UiKitTestTheme.Create(), host, new ScreenStack(), Array.Empty<GameProfile>(), string.Empty,
            [new MissionInfo(1, 1, "Trainyard", "Find the driver.", string.Empty)], new CVarRegistry(), new GraphicsPresetRegistry(),
            GameConfig.CreateDefault(), new SaveSlotStore(_saves));
        var shell = new Shell(context);
        var input = new InputState();

        // The first frame shows the main menu and asks the host to preview no mission, which is
        // recorded as one null.
        Tick(shell, input);
        Assert.IsType<MainMenuScreen>(shell.Stack.Top);
        Assert.Equal([null], host.Previews);

        Tick(shell, input, KeyCode.E);
        Assert.IsType<CampaignScreen>(shell.Stack.Top);

        // The new page takes keys once it has finished coming in.
        for (int frame = 0; frame < 120 && shell.Stack.Top!.Phase != ScreenPhase.Active; frame++)
            Tick(shell, input);
        Tick(shell, input, KeyCode.Escape);
        Assert.IsType<MainMenuScreen>(shell.Stack.Top);
    }
}
