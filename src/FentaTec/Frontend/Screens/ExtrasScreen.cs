/*
 * Builds the Extras screen's content each time BuildContent runs: a credits panel with a role grid
 * and the build line, and a developer panel with CVar toggles plus, off touch screens, a keyboard
 * shortcut list. Each panel comes from Group, which nests a header in a glass panel inside an
 * outer stack. At compact size the two panels are stacked, otherwise they sit side by side in a
 * 1.25 : 1 grid, and both layouts go in a scroll view under a title. CVar toggles register their
 * bindings in _bindings, which is disposed and emptied at every rebuild and on exit.
 */
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Frontend.Settings;
using FentaTec.Game.Player;
using FentaTec.UI;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// The Extras screen: credits, the build line, developer toggles and shortcuts.
/// </summary>
public sealed class ExtrasScreen : ShellScreen
{
    /// <summary>
    /// Laid out by BuildContent in reading order across the columns of the role grid.
    /// </summary>
    private static readonly (string Role, string Name)[] Credits =
    [
        ("Engine, renderer and cinematic shell", "The FentaTec contributors"),
        ("Method", "Reverse engineering against the original binary. No original code is used."),
        ("Fonts", "Barlow, Barlow Condensed and JetBrains Mono, under the SIL Open Font License"),
        ("Original game", "Project I.G.I. © 2000 its respective rights holders")
    ];
    private static readonly (string Keys, string Action, string Detail)[] Shortcuts =
    [
        ("F1", "Photo mode", "In a mission, for the free camera"),
        ("`", "Developer console", "At any time")
    ];

    /// <summary>
    /// Filled by CVarBinding.CreateControl for each toggle built. DisposeBindings disposes and
    /// clears it, so it holds only the bindings of the latest build.
    /// </summary>
    private readonly List<IDisposable> _bindings = [];

    public ExtrasScreen(ShellContext context) : base(context)
    {
    }

    protected override ShellTab Tab => ShellTab.Extras;

    protected override IReadOnlyList<KeyHint> Hints =>
    [
        new KeyHint("↑ ↓", "Select"), new KeyHint("Esc", "Back")
    ];

    protected override UiElement BuildContent(LayoutContext context)
    {
        // Releases the bindings made by a previous build before the new toggles append theirs, so
        // repeated builds don't pile up live bindings.
        DisposeBindings();
        UiTheme theme = Context.Theme;
        bool compact = Size == ShellSize.Compact;
        float nameSize = compact ? 16f : 20f;
        Thickness inner = new(compact ? 16f : 20f, 6f);
        (_, StackPanel creditsRows, StackPanel credits) = Group(theme, "Credits", compact);
        creditsRows.AddChild(new Label(theme.Heading, "FentaTec is a clean-room reimplementation of Project I.G.I.",
            compact ? 22f : 34f, theme.Text) { Wrap = true, Margin = new Thickness(inner.Left, 0f, inner.Right, compact ? 10f : 18f) });
        Grid roles = new()
        {
            ColumnSpacing = 32f, RowSpacing = 18f, Margin = new Thickness(inner.Left, 0f, inner.Right, 18f)
        };
        int columns = compact ? 1 : 2;
        float canvas = ShellSizes.Canvas(context).X;
        // Estimates the width of the credits text. When wide, it takes the canvas less the side
        // margins, the layout grid's 18 right margin and its 24 column gap, and splits that 1.25 :
        // 2.25 to match the credits column's star share, then subtracts 16. With a 1920 canvas and
        // a SideMargin of 64, that is 1750 × 1.25 / 2.25 − 16 ≈ 956.
        float wrap = compact
            ? canvas - 80f - SideMargin * 2f - 10f
            : (canvas - SideMargin * 2f - 18f - 24f) * 1.25f / 2.25f - 16f;
        // Splits the width among the columns after the inner padding and the 32 column gaps, never
        // going below 120. A 956 wrap in two columns gives (956 − inner.Horizontal − 32) / 2.
        float cellWidth = MathF.Max(120f, (wrap - inner.Horizontal - 32f * (columns - 1)) / columns);
        for (int i = 0; i < columns; i++)
        {
            roles.ColumnDefinitions.Add(GridLength.Star);
        }
        for (int i = 0; i < Credits.Length; i++)
        {
            // A new Auto row starts at every multiple of columns, and the cell goes to row i /
            // columns, column i % columns. Four credits fill two rows in two columns, or four rows
            // in one column.
            if (i % columns == 0)
            {
                roles.RowDefinitions.Add(GridLength.Auto);
            }
            StackPanel cell = new() { Orientation = Orientation.Vertical, Spacing = 6f };
            cell.AddChild(new Eyebrow(theme, Credits[i].Role) { TextSize = compact ? 12f : 14f, Color = theme.TextMuted });
            cell.AddChild(new Label(theme.Body, Credits[i].Name, compact ? 15f : 17f, theme.Text)
            {
                Wrap = true, Width = cellWidth
            });
            roles.Add(cell, i / columns, i % columns);
        }
        creditsRows.AddChild(roles);
        creditsRows.AddChild(new Label(theme.Mono, BuildLine(), 13f, theme.TextMuted) { Margin = new Thickness(inner.Left, 0f, inner.Right, 0f) });

        (_, StackPanel developerRows, StackPanel developer) = Group(theme, "Developer", compact);
        // The overlay row appears only when r_perflog is registered and CreateControl returns a
        // control for it.
        if (Context.Cvars.TryGet("r_perflog", out ICVar? perflog) && perflog is not null)
        {
            Control? overlay = CVarBinding.CreateControl(theme, perflog, "Benchmark overlay", _bindings);
            if (overlay is not null)
            {
                overlay.Hint = "Shows frame time and GPU timings in a corner of the screen.";
                developerRows.AddChild(overlay);
            }
        }
        Control? developerMode = CVarBinding.CreateControl(theme, PlayerCheatCVars.DeveloperMode, "Developer mode", _bindings);
        if (developerMode is not null)
        {
            developerMode.Hint = "Unlocks debug views and the developer console.";
            developerMode.Tooltip = "Session-only developer controls. The cheats are in Settings, under Gameplay.";
            developerRows.AddChild(developerMode);
        }
        // The key shortcuts are left out on touch screens.
        if (!Context.Host.TouchScreen)
        {
            (_, StackPanel shortcutRows, StackPanel shortcuts) = Group(theme, "Shortcuts", compact);
            for (int i = 0; i < Shortcuts.Length; i++)
            {
            Grid row = new() { ColumnSpacing = 16f, Margin = new Thickness(inner.Left, 0f, inner.Right, 0f), Height = 52f };
            row.RowDefinitions.Add(GridLength.Star);
            row.ColumnDefinitions.Add(GridLength.Absolute(48f));
            row.ColumnDefinitions.Add(GridLength.Star);
            row.Add(new KeyCapLabel(theme, Shortcuts[i].Keys) { TextSize = 14f, VerticalAlignment = VerticalAlignment.Middle, HorizontalAlignment = HorizontalAlignment.Center }, 0, 0);
            StackPanel words = new() { Orientation = Orientation.Vertical, Spacing = 0f, VerticalAlignment = VerticalAlignment.Middle };
            words.AddChild(new Label(theme.BodyStrong, Shortcuts[i].Action, nameSize, theme.Text));
            words.AddChild(new Label(theme.Body, Shortcuts[i].Detail, 15f, theme.TextSecondary));
            row.Add(words, 0, 1);
            shortcutRows.AddChild(row);
                // A rule goes between rows but not after the last one.
                if (i + 1 < Shortcuts.Length)
                {
                    shortcutRows.AddChild(new Rule { Orientation = Orientation.Horizontal, Length = 0, Color = UiPalette.White(0.07f), Margin = new Thickness(0f, 0f) });
                }
            }
            // The outer stack of the shortcuts panel is nested inside the developer column, below
            // the developer panel, so it shares that column in both layouts.
            developer.AddChild(shortcuts);
        }

        UiElement layout;
        if (compact)
        {
            StackPanel stack = new() { Orientation = Orientation.Vertical, Spacing = 10f, Margin = new Thickness(0, 0, 10f, 16) };
            stack.AddChild(credits);
            stack.AddChild(developer);
            layout = stack;
        }
        else
        {
            // The 1.25 and 1 star widths here are the ones the wrap estimate above divides by.
            Grid grid = new()
            {
                ColumnSpacing = 24f, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0f, 0f, 18f, 16f), RowDefinitions = { GridLength.Auto },
                ColumnDefinitions = { GridLength.Stars(1.25f), GridLength.Star }
            };
            grid.Add(credits, 0, 0);
            grid.Add(developer, 0, 1);
            layout = grid;
        }
        ScrollView scroll = new(theme);
        scroll.SetContent(layout);
        // Row 0 sizes to the title, and row 1 takes the rest for the scroll view, so long content
        // scrolls under a fixed title.
        Grid root = new()
        {
            RowSpacing = compact ? 8f : 24f,
            Padding = compact ? new Thickness(SideMargin, 6f, SideMargin, 0f) : new Thickness(SideMargin, 32f, SideMargin, 0f),
            ColumnDefinitions = { GridLength.Star },
            RowDefinitions = { GridLength.Auto, GridLength.Star }
        };
        Grid rootPanel = root;
        rootPanel.Add(compact
            ? new SectionTitle(theme, string.Empty, "Extras") { TitleSize = 24f, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10f, 0, 4) }
            : new SectionTitle(theme, "Archive", "Extras") { HorizontalAlignment = HorizontalAlignment.Center }, 0, 0);
        root.Add(scroll, 1, 0);
        return root;
    }

    /// <summary>The build stamp: the version, and the commit when there is one.</summary>
    private static string BuildLine()
    {
        // An empty version yields "Build unknown" whatever the commit. Otherwise the commit, when
        // not empty, follows the version after " · ".
        if (BuildStamp.Version.Length == 0)
        {
            return "Build unknown";
        }
        return BuildStamp.Commit.Length == 0 ? "Build " + BuildStamp.Version : "Build " + BuildStamp.Version + " · " + BuildStamp.Commit;
    }

    private static (GlassPanel Panel, StackPanel Rows, StackPanel Stack) Group(UiTheme theme, string title, bool compact)
    {
        StackPanel stack = new() { Orientation = Orientation.Vertical };
        stack.AddChild(new GroupHeader(theme, title) { Margin = compact ? new Thickness(16f, 12f, 16f, 4f) : new Thickness(20f, 28f, 20f, 14f) });
        // The panel tint is more opaque at compact size, with alpha 235 against 199.
        GlassPanel panel = new(theme) { Tint = Bgra32.FromRgba(12, 14, 15, compact ? (byte)235 : (byte)199), Border = UiPalette.White(0.12f), Padding = compact ? new Thickness(0f, 0f, 0f, 10f) : new Thickness(8f, 0f, 8f, 20f), VerticalAlignment = VerticalAlignment.Top };
        panel.AddChild(stack);
        StackPanel rows = new() { Orientation = Orientation.Vertical, Spacing = compact ? 10f : 20f, VerticalAlignment = VerticalAlignment.Top };
        rows.AddChild(panel);
        return (panel, stack, rows);
    }

    /// <summary>
    /// Leaving the screen disposes the bindings, so those of the last build are released together
    /// with the screen.
    /// </summary>
    protected override void OnExit() => DisposeBindings();

    private void DisposeBindings()
    {
        foreach (IDisposable binding in _bindings)
        {
            binding.Dispose();
        }
        _bindings.Clear();
    }
}
