/*
 * Builds the Extras screen: a credits panel, a developer panel and a cheats panel laid out as
 * three equal columns in a scroll view under a section title. The cheats panel is shown only while
 * developer mode is on, and its individual cheat controls only while cheats are also enabled.
 * RefreshCheatVisibility applies that rule at the end of each build and again whenever either gate
 * variable changes, through handlers attached in OnEnter and removed in OnExit. Every binding that
 * CVarBinding creates here goes into _bindings, which is disposed and emptied before each rebuild
 * and on exit.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Configuration;
using GarnoVik.Frontend.Screens;
using GarnoVik.Frontend.Settings;
using GarnoVik.Game.Player;
using GarnoVik.UI;
using GarnoVik.UI.Kit.Widgets;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;
using Panel = GarnoVik.UI.Layout.Panel;

namespace GarnoVik.Frontend.Screens;

/// <summary>
/// The archive: the developer tools (photo mode, the console, the benchmark overlay) and
/// the project's credits.
/// </summary>
public sealed class ExtrasScreen : ShellScreen
{
    private const string CreditsText =
        "PROJECT I.G.I.: I'M GOING IN\n\n" +
        "Tactical Espionage Action — Mobile Edition.\n\n" +
        "Custom high-performance WebGPU / WebAssembly architecture.\n" +
        "Hardware-accelerated tactical rendering engine.\n" +
        "Full offline campaign, tactical computer and high-resolution HUD.";

    /// <summary>
    /// The whole cheats panel and its inner cheat-controls panel stay null until the first build,
    /// so RefreshCheatVisibility checks both for null before using them.
    /// </summary>
    private UiElement? _cheatGatePanel;
    private Panel? _cheatControlsPanel;
    private readonly List<IDisposable> _bindings = new();

    public ExtrasScreen(ShellContext context)
        : base(context)
    {
    }

    protected override ShellTab Tab => ShellTab.Extras;

    protected override UiElement BuildContent(LayoutContext context)
    {
        // Releases the previous build's bindings before new ones are added to the same list.
        DisposeBindings();

        var theme = Context.Theme;

        // Group returns the outer panel, which goes into the grid, and the inner stack, which
        // receives the children.
        var (credits, creditsBody) = Group(theme, "Credits");
        creditsBody.AddChild(new Label(theme.Body, CreditsText, 17,
            UiPalette.TextBody) { Wrap = true, Margin = new Thickness(0, 4, 0, 10) });

        var (developer, developerBody) = Group(theme, "Developer");
        // Not gated, unlike the cheats below.
        if (Context.Cvars.TryGet("r_perflog", out var perfLog) && perfLog is not null &&
            CVarBinding.CreateControl(theme, perfLog, "Benchmark overlay", _bindings) is { } perfControl)
        {
            developerBody.AddChild(Row(perfControl));
        }
        // The gate the cheat group below depends on.
        if (CVarBinding.CreateControl(theme, PlayerCheatCVars.DeveloperMode, "Developer mode", _bindings) is { } gateControl)
        {
            gateControl.Tooltip = "Expose session-only developer controls in Extras.";
            developerBody.AddChild(Row(gateControl));
        }
        developerBody.AddChild(new GroupHeader(theme, "Shortcuts") { Margin = new Thickness(0, 18, 0, 4) });
        developerBody.AddChild(new Label(theme.Body,
            "Photo mode — press F1 in a mission for the free camera.", 17,
            UiPalette.TextBody) { Wrap = true, Margin = new Thickness(0, 6) });
        developerBody.AddChild(new Label(theme.Body,
            "Developer console — press ` at any time.", 17,
            UiPalette.TextBody) { Wrap = true, Margin = new Thickness(0, 6) });

        var (cheats, cheatsBody) = Group(theme, "Cheats");
        cheatsBody.AddChild(new Label(theme.Body,
            "Enable cheats to show the player cheat controls. Values apply to the current session only.",
            16, theme.TextMuted)
        {
            Wrap = true,
            Margin = new Thickness(0, 2, 0, 8)
        });
        // The "Enable cheats" toggle sits outside _cheatControlsPanel, so it shows whenever the
        // cheats panel does, which is whenever developer mode is on.
        if (CVarBinding.CreateControl(theme, PlayerCheatCVars.CheatsEnabled, "Enable cheats", _bindings) is { } enableControl)
        {
            enableControl.Tooltip = "Activates the player cheats below for this session.";
            cheatsBody.AddChild(Row(enableControl));
        }

        // A wrapper panel lets a single Visibility change hide or show every cheat control at
        // once.
        _cheatControlsPanel = new Panel();
        var cheatControls = new StackPanel { Orientation = Orientation.Vertical };
        cheatControls.AddChild(new GroupHeader(theme, "Gameplay cheats") { Margin = new Thickness(0, 18, 0, 4) });
        // AddCheatControl skips any variable that yields no control; the call order here is the
        // display order.
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.Speed, "Speed multiplier");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.Jump, "High jump multiplier");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.HealthScale, "Health multiplier");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.InfiniteHealth, "Infinite health");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.InfiniteAmmo, "Infinite ammo");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.AllWeapons, "Give all weapons");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.UnlockAllLevels, "Unlock all levels");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.NoRecoil, "No recoil");
        AddCheatControl(cheatControls, theme, PlayerCheatCVars.NoReload, "No reload");
        _cheatControlsPanel.AddChild(cheatControls);
        cheatsBody.AddChild(_cheatControlsPanel);

        // The visibility refresh has to follow the assignment of both fields, so the first layout
        // matches the current gate values before any change event arrives.
        _cheatGatePanel = cheats;
        RefreshCheatVisibility();

        var grid = new Grid
        {
            ColumnSpacing = 24,
            // All three panels hang at the same level.
            VerticalAlignment = VerticalAlignment.Top
        };
        // There is one auto-height row and three star columns, so each panel gets an equal third
        // of the width.
        grid.RowDefinitions.Add(GridLength.Auto);
        grid.ColumnDefinitions.Add(GridLength.Star);
        grid.ColumnDefinitions.Add(GridLength.Star);
        grid.ColumnDefinitions.Add(GridLength.Star);
        grid.Add(credits, 0, 0);
        grid.Add(developer, 0, 1);
        grid.Add(cheats, 0, 2);

        var scroll = new ScrollView(theme);
        scroll.SetContent(grid);

        // The title row is sized to its content, and the scroll view takes the remaining height;
        // the bottom padding is zero.
        var content = new Grid
        {
            RowSpacing = 36,
            Padding = new Thickness(64f, 48f, 64f, 0f),
            ColumnDefinitions = { GridLength.Star },
            RowDefinitions = { GridLength.Auto, GridLength.Star }
        };
        content.Add(new SectionTitle(theme, "Archive", "Extras")
            { HorizontalAlignment = HorizontalAlignment.Center }, 0, 0);
        content.Add(scroll, 1, 0);

        return content;
    }

    private static (GlassPanel Panel, StackPanel Body) Group(UiTheme theme, string title)
    {
        var body = new StackPanel { Orientation = Orientation.Vertical };
        body.AddChild(new GroupHeader(theme, title));

        var panel = new GlassPanel(theme)
        {
            Padding = new Thickness(28, 28, 28, 20),
            VerticalAlignment = VerticalAlignment.Top
        };
        panel.AddChild(body);
        return (panel, body);
    }

    /// <summary>
    /// A negative margin of 10 on the left and right widens the row past the body's padding; the
    /// element passed in is changed and returned.
    /// </summary>
    private static UiElement Row(UiElement row)
    {
        row.Margin = new Thickness(-10f, 0f);
        return row;
    }

    protected override void OnEnter()
    {
        PlayerCheatCVars.DeveloperMode.Changed += OnCheatGateChanged;
        PlayerCheatCVars.CheatsEnabled.Changed += OnCheatGateChanged;
    }

    protected override void OnExit()
    {
        // Disposes the bindings and detaches the same handler from both gate variables that
        // OnEnter attached it to.
        DisposeBindings();
        PlayerCheatCVars.DeveloperMode.Changed -= OnCheatGateChanged;
        PlayerCheatCVars.CheatsEnabled.Changed -= OnCheatGateChanged;
    }

    private void DisposeBindings()
    {
        foreach (var binding in _bindings)
        {
            binding.Dispose();
        }

        _bindings.Clear();
    }

    private void AddCheatControl(StackPanel panel, UiTheme theme, ICVar cvar, string label)
    {
        var control = CVarBinding.CreateControl(theme, cvar, label, _bindings);
        if (control is null)
        {
            return;
        }

        control.Tooltip = cvar.Help;
        panel.AddChild(Row(control));
    }

    private void OnCheatGateChanged(object? sender, CVarChangedEventArgs args)
    {
        RefreshCheatVisibility();
    }

    private void RefreshCheatVisibility()
    {
        // Developer mode off collapses the whole cheats panel whatever the cheats flag says.
        // Developer mode on with cheats off shows the panel with only its toggle, and both on
        // shows every cheat control.
        var developerMode = PlayerCheatCVars.DeveloperMode.Value;
        var cheatsEnabled = PlayerCheatCVars.CheatsEnabled.Value;

        if (_cheatGatePanel is not null)
        {
            _cheatGatePanel.Visibility = developerMode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_cheatControlsPanel is not null)
        {
            _cheatControlsPanel.Visibility = developerMode && cheatsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
