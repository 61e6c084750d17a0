using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Screens;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// The pause menu: resume as the primary action, with the mission's other actions beneath it.
/// </summary>
public sealed class PauseScreen : ShellScreen
{
    public PauseScreen(ShellContext context) : base(context)
    {
    }

    /// <summary>
    /// The pause menu sits under the Home tab of the shell.
    /// </summary>
    protected override ShellTab Tab => ShellTab.Home;

    protected override IReadOnlyList<KeyHint> Hints =>
    [
        new KeyHint("Enter", "Select"),
        new KeyHint("Q E", "Sections"),
        new KeyHint("Esc", "Resume"),
    ];

    protected override UiElement BuildContent(LayoutContext context)
    {
        var secondary =
            new List<(string Title, ButtonAccent Accent, Action Activated)>();
        // Offered only on a touch screen, where the on-screen controls can be rearranged.
        if (Context.Host.TouchScreen)
        {
            secondary.Add(("CUSTOMISE CONTROLS", ButtonAccent.Neutral, () => Context.Host.EditTouchLayout()));
        }
        // A co-op guest can only leave the room; the other mission actions are not offered.
        if (Context.Host.Coop is { } coop && coop.Status is { Phase: CoopPhase.Playing, Hosting: false })
        {
            secondary.Add(("LEAVE ROOM", ButtonAccent.Destructive, () => Context.Host.AbandonMission()));
            return MissionActions.Build(Context.Theme, "Co-op", "Paused", Context.Theme.Accent,
                ("Resume", () => Context.Host.ResumeMission()), secondary);
        }
        // Loading a save is offered where the host keeps mission saves.
        if (Context.Host.MissionSaves is { } saves)
        {
            secondary.Add(("LOAD GAME", ButtonAccent.Neutral,
                () => Context.Stack.Reset(new MissionSavesScreen(Context, saves), true)));
        }
        secondary.Add(("RESTART MISSION", ButtonAccent.Neutral, () => Context.Host.RestartMission()));
        secondary.Add(("ABANDON MISSION", ButtonAccent.Destructive, () => Context.Host.AbandonMission()));
        return MissionActions.Build(Context.Theme, "Operation", "Paused", Context.Theme.Accent,
            ("Resume", () => Context.Host.ResumeMission()), secondary);
    }

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        // When the base handling reports false the method returns false; otherwise the mission is
        // resumed and false is still returned.
        if (!base.HandleInput(nav, input))
        {
            return false;
        }
        Context.Host.ResumeMission();
        return false;
    }
}

/// <summary>
/// A section title over a primary action and a column of secondary ones. On the wide surface the
/// column hangs from the bottom; on the compact one it is centred, with smaller buttons, and
/// placed in a scroll view.
/// </summary>
internal static class MissionActions
{
    public static UiElement Build(
        UiTheme theme, string eyebrow, string title, Bgra32 eyebrowColor,
        (string Title, Action Activated) primary,
        params IReadOnlyList<(string Title, ButtonAccent Accent, Action Activated)> secondary)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(secondary);
        // Compact mode sets every size, alignment and spacing below, and decides whether the
        // column is wrapped in a scroll view.
        var compact = ShellSizes.IsCompact(theme);
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = compact ? 8f : 12f,
            Width = compact ? 340f : 460f,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Bottom,
            Margin = compact
                ? new Thickness(16f, 16f, 16f, 16f)
                : new Thickness(80f, 0f, 0f, 0f),
        };
        column.AddChild(new SectionTitle(theme, eyebrow, title)
        {
            TitleSize = compact ? 40f : 112f,
            EyebrowColor = eyebrowColor,
            Margin = new Thickness(0f, 0f, 0f, compact ? 8f : 28f),
        });
        var primaryAction = new PrimaryAction(theme, primary.Title)
        {
            Margin = new Thickness(0f, 0f, 0f, compact ? 0f : 8f),
        };
        if (compact)
        {
            primaryAction.Height = 48f;
            primaryAction.TitleSize = 18f;
            primaryAction.CutCorner = 10f;
            primaryAction.SidePadding = 16f;
        }
        // The primary action's argument is discarded; the handler is called with no arguments.
        primaryAction.Activated += _ => primary.Activated();
        column.AddChild(primaryAction);
        // Secondary buttons are added in list order, so the caller's order is the order on screen.
        foreach (var (buttonTitle, accent, activated) in secondary)
        {
            var button = new Button(theme, buttonTitle)
            {
                Accent = accent,
                TextSize = compact ? 15f : 17f,
                Tracking = 0.12f,
                Height = compact ? 44f : 56f,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            button.Activated += _ => activated();
            column.AddChild(button);
        }
        if (!compact)
        {
            return column;
        }
        // Only the compact column scrolls; the wide one is returned as it is.
        var scroll = new ScrollView(theme);
        scroll.SetContent(column);
        return scroll;
    }
}
