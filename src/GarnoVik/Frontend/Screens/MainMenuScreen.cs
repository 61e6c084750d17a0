/*
 * Builds the main menu on an anchored canvas with three regions. A logo fills the top 22%. A
 * centered frame holds a vertical stack of three large buttons over a smaller pair. A message
 * label sits in the bottom band. Play and Configuration reset the screen stack to a new screen,
 * and Quit asks the host to quit. Read Me and Credits write into the shared label and reveal it.
 * The label is created after the handlers, but the handlers read the field only when invoked.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

using GarnoVik.UI.Screens;
using GarnoVik.Game.Presentation.Screens;
using GarnoVik.Game.Presentation.Flow;

namespace GarnoVik.Frontend.Screens;

public sealed class MainMenuScreen : ShellScreen
{
    /// <summary>
    /// Assigned near the end of BuildContent. The handlers capture the field itself, so the null
    /// check guards against activation before it exists.
    /// </summary>
    private Label? _intelDialog;

    public MainMenuScreen(ShellContext context) : base(context)
    {
    }

    protected override bool HasChrome => false;

    protected override ShellTab Tab => ShellTab.Home;

    public override float BackdropBlur => 0f;

    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;
        var root = new Canvas();

        // 1. Logo at extreme top
        var logo = new IgiLogo(theme)
        {
            Margin = new Thickness(0f, 24f, 0f, 0f),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The anchor spans the full width and the top 22% of the canvas. The logo centers
        // horizontally there, 24 units from the top.
        root.Add(logo, new Anchor(UiVec2.Zero, new UiVec2(1f, 0.22f), Thickness.Zero));

        // 2. Tactical Mission Terminal frame
        var frame = new IgiTacticalFrame(theme, "Main Menu")
        {
            Width = 840,
            Height = 660,
            Margin = new Thickness(0f, 40f, 0f, 0f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The 54-unit top margin keeps the first button below the frame's 48-unit header band.
        var innerStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16f,
            Width = 740,
            Margin = new Thickness(0f, 54f, 0f, 16f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var playBtn = new IgiMenuButton(theme, "Play GarnoVik")
        {
            TextSize = 34f,
            Height = 66,
            Width = 680
        };
        // Replaces the screen stack with a new campaign screen. Configuration does the same with
        // the settings screen.
        playBtn.Activated += () => Context.Stack.Reset(new CampaignScreen(Context), true);
        innerStack.AddChild(playBtn);

        var configBtn = new IgiMenuButton(theme, "Configuration")
        {
            TextSize = 34f,
            Height = 66,
            Width = 680
        };
        configBtn.Activated += () => Context.Stack.Reset(new SettingsScreen(Context), true);
        innerStack.AddChild(configBtn);

        var quitBtn = new IgiMenuButton(theme, "Quit")
        {
            TextSize = 34f,
            Height = 66,
            Width = 680
        };
        // Quitting is left entirely to the host.
        quitBtn.Activated += () => Context.Host.Quit();
        innerStack.AddChild(quitBtn);

        // Sub-group of Read Me & Credits
        var subRow = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 10f,
            Width = 440,
            Margin = new Thickness(0f, 26f, 0f, 12f),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var readMeBtn = new IgiMenuButton(theme, "Read Me")
        {
            TextSize = 24f,
            Height = 46,
            Width = 360,
            NormalColor = Bgra32.FromRgb(225, 175, 60),
            HoverColor = Bgra32.FromRgb(255, 230, 140)
        };
        // Read Me and Credits share one label, so the last one pressed sets the text. Nothing on
        // this screen collapses the label again once it is shown.
        readMeBtn.Activated += () =>
        {
            if (_intelDialog is not null)
            {
                _intelDialog.Text = "All the contents used in this game are intended for educational and experimental purposes only.";
                _intelDialog.Visibility = Visibility.Visible;
            }
        };
        subRow.AddChild(readMeBtn);

        var creditsBtn = new IgiMenuButton(theme, "Credits")
        {
            TextSize = 24f,
            Height = 46,
            Width = 360,
            NormalColor = Bgra32.FromRgb(225, 175, 60),
            HoverColor = Bgra32.FromRgb(255, 230, 140)
        };
        creditsBtn.Activated += () =>
        {
            if (_intelDialog is not null)
            {
                _intelDialog.Text = "Background and Controls - GarnoVik Github project\nMade with Love, By Sam Example";
                _intelDialog.Visibility = Visibility.Visible;
            }
        };
        subRow.AddChild(creditsBtn);

        innerStack.AddChild(subRow);
        frame.AddChild(innerStack);

        // Center the frame cleanly
        root.Add(frame, new Anchor(UiVec2.Zero, UiVec2.One, Thickness.Zero));

        // 3. Very Bottom Intel Label Dialog
        _intelDialog = new Label(theme.Heading, "", 24f, Bgra32.FromRgb(165, 255, 185))
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0f, 0f, 0f, 24f),
            Visibility = Visibility.Collapsed
        };
        // The label's region is the bottom 15% of the canvas, and the label is aligned to its
        // bottom edge with a 24-unit margin.
        root.Add(_intelDialog, new Anchor(new UiVec2(0f, 0.85f), UiVec2.One, Thickness.Zero));

        return root;
    }

    /// <summary>
    /// Nothing runs on entry; all state is built in BuildContent.
    /// </summary>
    protected override void OnEnter()
    {
    }
}
