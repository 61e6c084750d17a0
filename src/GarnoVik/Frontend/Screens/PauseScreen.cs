/*
 * Builds the pause menu as one framed column of five action buttons, drawn without the shell
 * chrome over the mission, which BackdropBlur blurs. Each button either forwards to the shell host
 * (resume, restart, customize touch controls, abandon) or resets the screen stack to the settings
 * screen. HandleInput catches back and Escape before the shell's own handling, so both resume play
 * instead of navigating.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Input;
using GarnoVik.UI;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Screens;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

/// <summary>
/// The pause menu. Raised while playing, the mission stays there behind a blur; the panel band
/// holds the frame, and the choices sit over it.
/// </summary>
public sealed class PauseScreen : ShellScreen
{
    public PauseScreen(ShellContext context) : base(context)
    {
    }

    protected override bool HasChrome => false;

    protected override ShellTab Tab => ShellTab.Home;

    // The mission shows through, blurred.
    public override float BackdropBlur => 4f;

    protected override UiElement BuildContent(LayoutContext context)
    {
        UiTheme theme = Context.Theme;

        // The menu is centred over the mission, not pinned to the content frame.
        var overlay = new Canvas();

        var panel = new IgiTacticalFrame(theme, "Paused")
        {
            Width = 760f,
            Height = 620f,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Middle,
        };

        // The 660-wide column sits inside the 760-wide frame, and its 620-wide buttons leave 20
        // units on each side. The 68-unit top margin pushes the buttons down from the top of the
        // frame.
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 18f,
            Width = 660f,
            Margin = new Thickness(0f, 68f, 0f, 20f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Middle,
        };

        var resume = new IgiMenuButton(theme, "RESUME")
        {
            TextSize = 28f,
            Height = 64f,
            Width = 620f,
        };
        resume.Activated += () => Context.Host.ResumeMission();
        column.AddChild(resume);

        var restart = new IgiMenuButton(theme, "RESTART MISSION")
        {
            TextSize = 28f,
            Height = 64f,
            Width = 620f,
        };
        restart.Activated += () => Context.Host.RestartMission();
        column.AddChild(restart);

        var customize = new IgiMenuButton(theme, "CUSTOMIZE CONTROLS")
        {
            TextSize = 28f,
            Height = 64f,
            Width = 620f,
        };
        customize.Activated += () => Context.Host.CustomizeTouchControls();
        column.AddChild(customize);

        // The settings are reachable from the pause menu.
        var configuration = new IgiMenuButton(theme, "CONFIGURATION")
        {
            TextSize = 28f,
            Height = 64f,
            Width = 620f,
        };
        configuration.Activated += () => Context.Stack.Reset(new SettingsScreen(Context), true);
        column.AddChild(configuration);

        // This is the only button that overrides its normal and hover colours, which tint it red.
        var abort = new IgiMenuButton(theme, "ABORT MISSION")
        {
            TextSize = 28f,
            Height = 64f,
            Width = 620f,
            NormalColor = Bgra32.FromRgb(255, 95, 80),
            HoverColor = Bgra32.FromRgb(255, 180, 170),
        };
        abort.Activated += () => Context.Host.AbandonMission();
        column.AddChild(abort);

        panel.AddChild(column);

        // Anchored from the top-left to the bottom-right corner with no inset, so the canvas gives
        // the panel the whole area and the panel's own centre alignments place it in the middle.
        overlay.Add(panel, new Anchor(UiVec2.Zero, UiVec2.One, Thickness.Zero));
        return overlay;
    }

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        // Back and Escape both close the menu.
        if (nav.Back || input.Keyboard.WasPressed(KeyCode.Escape))
        {
            // Returns without calling the base handler, so back and Escape never reach the shell's
            // default handling.
            Context.Host.ResumeMission();
            return false;
        }

        // Any other input falls through to the shell's default handling.
        return base.HandleInput(nav, input);
    }
}
