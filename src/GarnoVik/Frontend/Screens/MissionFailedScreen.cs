/*
 * Builds a failure dialog as a red-bordered frame on a canvas, with two stacked buttons. Abort
 * asks the host to abandon the mission, and Restart asks it to restart the mission. A back action
 * or the Escape key also abandons the mission, and that input is handled before the base screen
 * sees it. The backdrop behind the dialog is blurred by 4.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

using GarnoVik.UI.Screens;
using GarnoVik.Game.Presentation.Screens;
using GarnoVik.Game.Presentation.Flow;

namespace GarnoVik.Frontend.Screens;

public sealed class MissionFailedScreen : ShellScreen
{
    public MissionFailedScreen(ShellContext context) : base(context)
    {
    }

    protected override bool HasChrome => false;

    protected override ShellTab Tab => ShellTab.Home;

    public override float BackdropBlur => 4f;

    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;
        var root = new Canvas();

        // Tactical frame (Center, fixed dimensions)
        var frame = new IgiTacticalFrame(theme, "Mission Failed")
        {
            Width = 840,
            Height = 440,
            BorderColor = Bgra32.FromRgb(255, 75, 65),
            BackgroundColor = Bgra32.FromRgba(18, 10, 10, 240),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The 64-unit top margin keeps the buttons clear of the frame's 48-unit header band.
        var innerStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 24f,
            Width = 720,
            Margin = new Thickness(0f, 64f, 0f, 24f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var abortBtn = new IgiMenuButton(theme, "Abort the Mission")
        {
            TextSize = 34f,
            Height = 72,
            Width = 660,
            NormalColor = Bgra32.FromRgb(255, 80, 70),
            HoverColor = Bgra32.FromRgb(255, 180, 170)
        };
        // Each button only forwards to the host; this screen does not change the screen stack
        // itself.
        abortBtn.Activated += () => Context.Host.AbandonMission();
        innerStack.AddChild(abortBtn);

        var restartBtn = new IgiMenuButton(theme, "Restart Mission")
        {
            TextSize = 34f,
            Height = 72,
            Width = 660,
            NormalColor = Bgra32.FromRgb(78, 255, 120),
            HoverColor = Bgra32.FromRgb(220, 255, 220)
        };
        restartBtn.Activated += () => Context.Host.RestartMission();
        innerStack.AddChild(restartBtn);

        frame.AddChild(innerStack);
        root.Add(frame, new Anchor(UiVec2.Zero, UiVec2.One, Thickness.Zero));
        return root;
    }

    /// <summary>
    /// Back and Escape are checked before base handling, so either one abandons the mission and
    /// returns false without the base screen seeing that input.
    /// </summary>
    protected override bool HandleInput(UiNavigation nav, GarnoVik.Input.InputState input)
    {
        if (nav.Back || input.Keyboard.WasPressed(GarnoVik.Input.KeyCode.Escape))
        {
            Context.Host.AbandonMission();
            return false;
        }

        // All other input is passed to the base screen unchanged.
        return base.HandleInput(nav, input);
    }
}
