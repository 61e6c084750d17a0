/*
 * Builds and runs the settings menu: a strip of category tabs, each shown as its own panel of
 * grouped rows balanced across columns, with an optional side panel that describes the focused
 * control. BuildContent clears all per-build state, then runs each tab's builder through a shared
 * row builder whose Find delegate and TabCvars list are swapped per tab. Graphics and Display
 * resolve variables from a draft; the other tabs resolve them from the live registry. HandleInput
 * sends input to an open prompt first, then to a key-binding row that is listening, then to the
 * reset, tab-cycle, apply and discard shortcuts. OnExit saves settings and profiles and disposes
 * the bindings the row builder registered.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Frontend.Settings;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;
using IDisposable = System.IDisposable;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// The settings menu. Every tab is built from existing variables resolved by name,
/// so nothing here can drift from the setting. Staged tabs edit a draft that is
/// applied or discarded as one change.
/// </summary>
public sealed class SettingsScreen : ShellScreen
{
    /// <summary>
    /// Caps the column count for ordinary tabs; the Controls tab may use up to three.
    /// </summary>
    private const int MaxColumns = 2;
    /// <summary>
    /// Column count is available width divided by this and truncated, so 1000 gives 2 and 900 gives
    /// 1.
    /// </summary>
    private const float ColumnWidth = 480f;
    /// <summary>
    /// Longer groups are cut into several panels of at most this many rows.
    /// </summary>
    private const int MaxRowsPerPanel = 12;

    protected override ShellTab Tab => ShellTab.Settings;

    protected override IReadOnlyList<KeyHint> Hints
    {
        get
        {
            // An open prompt replaces the normal hints with its own choose and back captions.
            SettingsPrompt? confirmation = _flow.Prompt;
            if (confirmation != null)
                return
                [
                    new KeyHint("Enter", "Choose"),
                    new KeyHint("Esc", confirmation.BackCaption),
                ];
            // Every tab except Controls gets the adjust-and-reset hints; Controls gets rebind
            // hints instead.
            if (_activeTab != _controlsTab || _controlsTab < 0)
                return
                [
                    new KeyHint("↑ ↓", "Select"),
                    new KeyHint("← →", "Adjust"),
                    new KeyHint("R", "Reset defaults"),
                    new KeyHint("Esc", "Back"),
                ];
            return
            [
                new KeyHint("↑ ↓", "Select"),
                new KeyHint("Enter", "Rebind"),
                new KeyHint("R", "Reset bindings"),
                new KeyHint("Esc", "Back"),
            ];
        }
    }

    protected override UiElement BuildContent(LayoutContext context)
    {
        // The row builder appends into the shared _bindings list, so bindings from the previous
        // build are disposed before anything is rebuilt.
        ReleaseBindings();
        _boundCvars.Clear();
        _tabPanels.Clear();
        _tabRows.Clear();
        _tabCvars.Clear();
        _activeTab = 0;
        // Stays -1 unless the loop below meets a tab labelled Controls.
        _controlsTab = -1;
        _resetBindings = null;
        _stagedTabs.Clear();
        // The draft is obtained before any tab is built, so the Graphics builder and the staged
        // Find delegate share the same draft.
        SettingsDraft draft = _flow.EnsureDraft();
        UiTheme theme = Context.Theme;
        bool compact = Size == ShellSize.Compact;
        // Only the wide layout reserves room for the side panel.
        float aside = Size == ShellSize.Wide ? 440f : 0f;
        UiVec2 canvas = ShellSizes.Canvas(context);
        float contentWidth = canvas.X - SideMargin * 2 - (compact ? 80f : 0f);
        float columnsWidth = contentWidth - (aside > 0f ? aside + AsideGap : 0f);
        // The side panel takes width from ordinary tabs, so a 1000-unit area with a 440 aside plus
        // gap leaves about 532, which gives one column.
        _columns = compact ? 1 : Math.Clamp((int)(columnsWidth / ColumnWidth), 1, MaxColumns);
        // Controls uses the full content width because the side panel is collapsed on that tab;
        // 1500 / 480 gives three columns.
        _controlsColumns = compact ? 1 : Math.Clamp((int)(contentWidth / ColumnWidth), 1, 3);
        // Builders are deferred lambdas that run inside the panel loop, after Find and TabCvars
        // are set for that tab; _resetBindings is assigned only when the Controls lambda runs.
        List<(string, Func<List<SettingsGroup>>)> tabs =
        [
            ("Display", () => DisplaySettingsTab.Build(_rows, theme)),
            ("Audio", () => CvarGroupBuilder.CvarGroups(
                _rows, theme, CvarGroupBuilder.NamesWithPrefix(Context.Cvars, "snd_"), "Audio")),
            ("Controls", () => ControlsSettingsTab.Build(Context, _rows, theme, out _resetBindings)),
            ("Gameplay", () => GameplaySettingsTab.Build(_rows, theme)),
        ];
        // A deployment that pins one tier leaves nothing to choose, so there the
        // Graphics tab is left out.
        if (Context.Presets.LockedPreset == null)
            tabs.Insert(0, ("Graphics", () => GraphicsSettingsTab.Build(_rows, theme, draft)));
        // Mods ship their tunables as variables with a mod_ prefix.
        List<string> modSettings = CvarGroupBuilder.NamesWithPrefix(Context.Cvars, "mod_");
        // The Mods tab exists only when at least one mod_ variable is registered.
        if (modSettings.Count > 0)
            tabs.Add(("Mods", () => CvarGroupBuilder.CvarGroups(_rows, theme, modSettings, "Mods")));
        // Labels keep the tabs' order, so a strip index, a panel index and a tabs index all name
        // the same tab.
        string[] labels = new string[tabs.Count];
        for (int i = 0; i < tabs.Count; i++)
            labels[i] = tabs[i].Item1;
        TabStrip strip = new(theme, labels)
        {
            HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Centre,
            VerticalAlignment = VerticalAlignment.Centre,
            TabPadding = compact ? 6f : 18f,
            SegmentHeight = compact ? 36f : 42f,
            TextSize = compact ? 14f : 17f,
            Stretch = compact,
        };
        // Hooked up before SelectedIndex is set near the end of the build.
        strip.SelectionChanged += ShowTab;
        _tabs = strip;
        string? wanted = StartCategory;
        // Case-insensitive match; an empty, null or unknown category gives -1.
        int begin = wanted is { Length: > 0 }
            ? Array.FindIndex(labels, title => title.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            : -1;
        UiElement header;
        if (compact)
        {
            Button reset = new(theme, "Reset")
            {
                Accent = ButtonAccent.Muted,
                LeadingGlyph = (painter, centre, size, ink) => KitIcons.Draw(painter, KitIcon.Reset, centre, size, ink),
                GlyphSize = 16f,
                TextSize = 16f,
                Tracking = 0.12f,
                Padding = new Thickness(12f, 10f),
            };
            // The compact header has no key cap hints, so this button does what the R key does.
            reset.Activated += _ => ResetCurrentTab();
            FlexPanel top = new() { Orientation = Orientation.Horizontal };
            top.Add(new SectionTitle(theme, title: "Settings")
            {
                TitleSize = 24f,
                VerticalAlignment = VerticalAlignment.Bottom,
            });
            top.Add(new Panel(), grow: 1f);
            top.Add(reset);
            StackPanel stack = new() { Orientation = Orientation.Vertical, Spacing = 4f };
            stack.AddChild(top);
            // The tabs use the full width here, without the key cap hints.
            stack.AddChild(strip);
            header = stack;
        }
        else
        {
            FlexPanel strips = new() { Orientation = Orientation.Horizontal, Gap = 10f, VerticalAlignment = VerticalAlignment.Centre };
            // The bracket key caps are shown only on hosts without a touch screen, and they label
            // the [ and ] handling in HandleInput.
            if (!Context.Host.TouchScreen)
                strips.Add(new KeyCapLabel(theme, "[", KeyCapStyle.Compact) { VerticalAlignment = VerticalAlignment.Bottom });
            strips.Add(strip);
            if (!Context.Host.TouchScreen)
                strips.Add(new KeyCapLabel(theme, "]", KeyCapStyle.Compact) { VerticalAlignment = VerticalAlignment.Bottom });
            // Two columns: the title takes the remaining width, and the tab strip with its key
            // caps takes its natural width.
            header = new Grid { ColumnSpacing = 24f, ColumnDefinitions = { GridLength.Star, GridLength.Auto }, RowDefinitions = { GridLength.Auto } };
            ((Grid)header).Add(new SectionTitle(theme, eyebrow: "Configuration", title: "Settings") { HorizontalAlignment = HorizontalAlignment.Right }, 0, 0);
            ((Grid)header).Add(strips, 0, 1);
        }

        // Each tab is its own panel; showing one is a flag flip, not a rebuild,
        // so the reset action always finds the live variables of the visible tab.
        Panel panels = new();
        for (int index = 0; index < tabs.Count; index++)
        {
            // While this tab builds, TabCvars points at its own list, which ResetCurrentTab later
            // walks to restore defaults.
            List<ICVar> collected = [];
            _tabCvars.Add(collected);
            _rows.TabCvars = collected;
            // Tabs are recognised by label text, so renaming Controls, Graphics or Display changes
            // rebind and staging behaviour.
            if (tabs[index].Item1 == "Controls")
                _controlsTab = index;
            bool staged =
                tabs[index].Item1 is "Graphics" or "Display";
            if (staged)
                _stagedTabs.Add(index);
            // Staged tabs resolve names against the draft so edits wait for Apply; other tabs use
            // the live registry.
            _rows.Find = staged ? draft.Find : FindLive;
            // The builder runs here, not when the list above was built, so it sees this tab's Find
            // and TabCvars.
            UiElement panel = BuildColumns(theme, tabs[index].Item2(), index);
            // Only the first tab starts visible, to match _activeTab being 0.
            panel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            _tabPanels.Add(panel);
            panels.AddChild(panel);
        }
        // Index 0 is already shown and -1 means no match, so only a later tab is selected here.
        if (begin > 0)
            strip.SelectedIndex = begin;
        UiElement body = panels;
        // Both are per-build; the side panel is recreated only when the wide layout reserves room
        // for it.
        _about = null;
        _hinted = null;
        if (aside > 0f)
        {
            _about = new SettingsAbout(theme)
            {
                Width = aside,
                Margin = new Thickness(AsideGap, 0f, 0f, 0f),
                Visibility = _activeTab == _controlsTab ? Visibility.Collapsed : Visibility.Visible,
            };
            body = new Grid { ColumnDefinitions = { GridLength.Star, GridLength.Auto }, RowDefinitions = { GridLength.Star } };
            ((Grid)body).Add(panels, 0, 0);
            ((Grid)body).Add(_about, 0, 1);
        }

        // Three rows: the header at natural height, the tab body taking the rest, and the apply
        // bar at the bottom.
        Grid stage = new()
        {
            RowSpacing = compact ? 8f : 24f,
            Padding = compact
                ? new Thickness(SideMargin, 6f, SideMargin, 0f)
                : new Thickness(SideMargin, 32f, SideMargin, 0f),
        };
        stage.ColumnDefinitions.Add(GridLength.Star);
        stage.RowDefinitions.Add(GridLength.Auto);
        stage.RowDefinitions.Add(GridLength.Star);
        stage.RowDefinitions.Add(GridLength.Auto);
        stage.Add(header, 0, 0);
        stage.Add(body, 1, 0);
        stage.Add(_flow.BuildApplyBar(theme, compact), 2, 0);

        // The overlay sits above the stage and lets hits through; both are handed to the apply
        // flow.
        Panel overlay = new() { IsHitTestTransparent = true };
        Panel root = new();
        root.AddChild(stage);
        root.AddChild(overlay);
        _flow.Attach(stage, overlay);
        return root;
    }

    protected override void OnBuilt()
    {
        // Runs once the new tree exists, so the flow's prompt can take focus.
        _flow.FocusPrompt();
    }

    protected override Control? InitialFocus
    {
        get
        {
            if (_activeTab >= 0 && _activeTab < _tabRows.Count)
            {
                // First usable row: text boxes need Enter to focus and the Controls
                // tab's first row is a reset button that discards every custom bind.
                Control? first = _tabRows[_activeTab].Find(row => row is not TextBox and not Button);
                if (first != null)
                    return first;
            }
            // Used when the active tab has no rows, or only text boxes and buttons.
            return base.InitialFocus;
        }
    }

    protected override bool HoldDeparture(Action leave) => _flow.HoldDeparture(leave);

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        ArgumentNullException.ThrowIfNull(nav);
        ArgumentNullException.ThrowIfNull(input);
        SettingsPrompt? prompt = _flow.Prompt;
        if (prompt != null)
        {
            // Back goes to the prompt's own back action and nothing else runs; other input reaches
            // the base so the prompt's buttons can be navigated.
            if (nav.Back)
            {
                prompt.Back();
                return false;
            }
            return base.HandleInput(nav, input);
        }
        // A focused binding row in listen mode takes every input until it captures something or
        // stops listening.
        if (Focus?.Focused is KeyBindingRow listening && listening.IsListening)
        {
            // The first frame of a listen session drains queued presses, such as the Enter that
            // started it, and records whether the wheel is at rest; nothing is captured on that
            // frame.
            if (!ReferenceEquals(_armingBindingRow, listening))
            {
                while (input.Keyboard.TryDequeuePress(out _)) { }
                _armingBindingRow = listening;
                _wheelGateOpen = input.Mouse.WheelDelta == 0f;
                return false;
            }

            // Queued presses are offered in order until one is accepted; presses after the
            // accepted one stay queued.
            while (input.Keyboard.TryDequeuePress(out KeyCode pressed)
                && !listening.TryCaptureKey(pressed))
            {
            }

            if (listening.IsListening)
            {
                // Mouse buttons are tried only if no key finished the session; only the
                // lowest-numbered button pressed this frame is offered.
                for (int index = 0; index < MouseState.ButtonCount; index++)
                {
                    MouseButton button = (MouseButton)index;
                    if (!input.Mouse.WasPressed(button))
                        continue;
                    listening.TryCaptureMouseButton(button);
                    break;
                }
            }

            if (listening.IsListening)
            {
                // A wheel delta is captured only after the wheel has rested once since arming:
                // delta 1 while arming, then 1 is ignored, then 0 opens the gate, then -1 is
                // captured.
                if (input.Mouse.WheelDelta == 0f)
                {
                    _wheelGateOpen = true;
                }
                else if (_wheelGateOpen)
                {
                    listening.TryCaptureMouseWheel(input.Mouse.WheelDelta);
                }
            }

            // Clearing this makes the next listen session drain its queue again.
            if (!listening.IsListening)
                _armingBindingRow = null;
            // While a row listens, every key is swallowed here, so R, brackets, F and Backspace
            // never reach the menu.
            return false;
        }
        _armingBindingRow = null;
        // Skipped while a text box has focus, so typing R there does not reset the tab.
        if (input.Keyboard.WasPressed(KeyCode.R) && !(Focus?.Focused is TextBox))
            ResetCurrentTab();
        if (_tabs is { } strip && !(Focus?.Focused is TextBox))
        {
            int step = input.Keyboard.WasPressed(KeyCode.RightBracket) ? 1 : input.Keyboard.WasPressed(KeyCode.LeftBracket) ? -1 : 0;
            if (step != 0)
            {
                // Wraps in both directions: with 5 tabs at index 0, [ gives (0 - 1 + 5) % 5 = 4.
                strip.SelectedIndex = (strip.SelectedIndex + step + strip.Tabs.Count) % strip.Tabs.Count;
                return false;
            }
        }
        // F applies and Backspace discards only on staged tabs, and neither acts while a text box
        // has focus.
        if (IsStagedTab && input.Keyboard.WasPressed(KeyCode.F) && !(Focus?.Focused is TextBox))
            _flow.Apply();
        if (IsStagedTab && input.Keyboard.WasPressed(KeyCode.Backspace) && !(Focus?.Focused is TextBox))
            _flow.Discard();
        return base.HandleInput(nav, input);
    }

    protected override bool MoveFocus(NavDirection direction)
    {
        // The apply flow gets the first chance, so it can keep direction input for itself.
        if (_flow.TryMoveFocus(direction))
            return true;
        if (direction is NavDirection.Up or NavDirection.Down
            && Focus?.Focused is Control current
            && _activeTab >= 0 && _activeTab < _tabRows.Count)
        {
            // Up and down follow the laid-out order, which is banners first and then each column
            // top to bottom, so Down at the bottom of column 0 moves to the top of column 1.
            List<Control> rows = _tabRows[_activeTab];
            int from = rows.IndexOf(current);
            int to = from + (direction == NavDirection.Down ? 1 : -1);
            // When the control is outside the list or at either end, spatial navigation in the
            // base takes over.
            if (from >= 0 && to >= 0 && to < rows.Count)
            {
                Focus!.Focus(rows[to]);
                return true;
            }
        }
        return base.MoveFocus(direction);
    }

    protected override void OnExit()
    {
        // Settings and profiles are saved before the bindings are disposed and the flow is told to
        // exit.
        Context.Host.SaveSettings();
        Context.Host.SaveProfiles();
        ReleaseBindings();
        _flow.Exit();
    }

    private void ReleaseBindings()
    {
        foreach (IDisposable binding in _bindings)
            binding.Dispose();
        _bindings.Clear();
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        // The flow is updated every frame before the focused control is described.
        _flow.Update(elapsedSeconds);
        Control? control = Focus?.Focused as Control;
        (string Label, string Help, ICVar? Variable) described = control != null ? Describe(control)
            : (string.Empty, string.Empty, null);
        // With a side panel the description is refreshed every frame; without one, the first line
        // of help becomes the control's inline hint.
        if (_about != null)
        {
            (IReadOnlyList<string>? choices, int selected) = Choices(control);
            _about.Show(described.Label, described.Help, Tags(control, described.Variable), choices, selected);
        }
        else if (!ReferenceEquals(_hinted, control))
        {
            if (_hinted != null)
            {
                // The hint this screen set earlier is cleared, so at most one control carries a
                // screen-set hint.
                _hinted.Hint = string.Empty;
                _hinted = null;
            }
            // Only value controls whose Hint is empty are filled, so a hint set elsewhere is never
            // overwritten.
            if (control is { Hint.Length: 0 } && described.Help.Length > 0
                && control is Toggle or Slider or OptionCycler or Dropdown)
            {
                control.Hint = FirstLine(described.Help);
                _hinted = control;
            }
        }
    }

    private (string Label, string Help, ICVar? Variable) Describe(Control control)
    {
        // The label depends on the control type; a tab strip other than the main category strip is
        // captioned as the quality preset.
        string label = control switch
        {
            Toggle toggle => toggle.Label,
            Slider slider => slider.Label,
            OptionCycler cycler => cycler.Caption,
            Dropdown dropdown => dropdown.Label,
            TabStrip tabs when tabs != _tabs => "Quality preset",
            KeyBindingRow bind => bind.Action,
            ActionRow action => action.Caption,
            Button button => button.Text,
            _ => string.Empty,
        };
        // The row builder fills _boundCvars, so a control with no entry has no variable and no
        // default tag.
        _boundCvars.TryGetValue(control, out ICVar? variable);
        // A control's own tooltip takes precedence over the variable's help text.
        string help = control.Tooltip.Length > 0 ? control.Tooltip : variable?.Help ?? string.Empty;
        // A final paragraph with no space is treated as a facts line and dropped: "Sets
        // volume.\n\n0-100" becomes "Sets volume.", while a final "Use with care" is kept.
        int facts = help.LastIndexOf("\n\n", StringComparison.Ordinal);
        if (facts >= 0 && help.IndexOf(' ', facts + 2) < 0)
            help = help[..facts];
        if (control is KeyBindingRow && help.Length == 0)
            help = "Select the row, then press the new key, mouse button or wheel direction. Escape"
                + " cancels.";
        return (label, help.Trim(), variable);
    }

    private static (IReadOnlyList<string> Options, int Selected) Choices(Control? control)
    {
        // Choices are listed only when there are between 2 and 8 options; any other count shows
        // none.
        if (control is OptionCycler { Options.Count: > 1 and <= 8 } cycler)
            return (cycler.Options, cycler.SelectedIndex);
        if (control is Dropdown { Options.Count: > 1 and <= 8 } dropdown)
            return (dropdown.Options, dropdown.SelectedIndex);
        if (control is TabStrip { Tabs.Count: > 1 and <= 8 } strip)
            return (strip.Tabs, strip.SelectedIndex);
        return (Array.Empty<string>(), -1);
    }

    /// <summary>Semantic status tags for the focused control — parametric text, not glyphs.</summary>
    private List<(string Text, Bgra32 Tint)> Tags(Control? control, ICVar? variable)
    {
        List<(string, Bgra32)> tags = [];
        // Buttons and an empty focus get no tags.
        if (control == null || control is Button)
            return tags;
        UiTheme theme = Context.Theme;
        // Exactly one state tag is chosen, by precedence: disabled, then restart-bound, then
        // staged, then instant.
        if (!control.IsEnabled)
            tags.Add(("UNAVAILABLE", theme.Warning));
        else if (variable != null && variable.Flags.HasFlag(CVarOptions.RequiresRestart))
            tags.Add(("FROM THE NEXT LEVEL", theme.Warning));
        else if (IsStagedTab)
            tags.Add(("NEEDS APPLY", theme.Accent));
        else
            tags.Add(("APPLIES INSTANTLY", theme.Success));
        // The default is shown only when its text is 1 to 23 characters, so long defaults do not
        // crowd the panel.
        if (variable != null && variable.DefaultText is { Length: > 0 and < 24 })
            tags.Add(($"DEFAULT: {variable.DefaultText.ToUpperInvariant()}", theme.TextSecondary));
        return tags;
    }

    /// <summary>Switches the visible tab.</summary>
    private void ShowTab(int index)
    {
        // Switching tabs flips visibility only, so built rows and their variables stay live.
        _activeTab = index;
        for (int i = 0; i < _tabPanels.Count; i++)
            _tabPanels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        if (_about != null)
            _about.Visibility = index == _controlsTab ? Visibility.Collapsed : Visibility.Visible;
        // Focus is set again because the previously focused row may now be inside a collapsed
        // panel.
        Focus?.Validate();
        Focus?.FocusFirst();
        // The apply bar and hints depend on whether the new tab is staged.
        _flow.UpdateApplyBar();
        RefreshHints();
    }

    /// <summary>R on the Controls tab wipes custom bindings; everywhere else it restores defaults.</summary>
    private void ResetCurrentTab()
    {
        if (_activeTab == _controlsTab)
        {
            // Controls delegates to the reset action its builder produced, which stays null if
            // none was given.
            _resetBindings?.Invoke();
            return;
        }
        if (_activeTab < 0 || _activeTab >= _tabCvars.Count)
            return;
        // Each variable not at its default is set back from its default text; a failed set is
        // ignored and the loop carries on.
        foreach (ICVar variable in _tabCvars[_activeTab])
            if (!variable.IsDefault)
                variable.TrySetText(variable.DefaultText, out _);
    }

    /// <summary>Lays the groups out in columns, each into the shortest column so far.</summary>
    private ScrollView BuildColumns(UiTheme theme, List<SettingsGroup> groups, int tab)
    {
        List<SettingsGroup> panels_ = [];
        List<SettingsGroup> banners = [];
        foreach (SettingsGroup group in groups)
        {
            // Banners are not split and sit full width above the column grid.
            if (group.Banner != null)
                banners.Add(group);
            else
                for (int start = 0; start < group.Rows.Count; start += MaxRowsPerPanel)
                    panels_.Add(new SettingsGroup(group.Title,
                        group.Rows.GetRange(start, Math.Min(MaxRowsPerPanel, group.Rows.Count - start))));
        }
        // There are never more columns than panels, so one panel gets one column even when two
        // fit; the result stays between 1 and 3.
        int columns = Math.Clamp(
            Math.Min(tab == _controlsTab ? _controlsColumns : _columns, Math.Max(1, panels_.Count)), 1, 3);
        StackPanel[] stacks = new StackPanel[columns];
        // Column heights in row-equivalents: a two-row group is not a one-row group.
        int[] heights = new int[columns];
        // Rows in the order they are laid out, column by column — so up/down walks down a
        // column into the next rather than following the tree.
        List<Control>[] ordered = new List<Control>[columns];
        bool narrow = Size == ShellSize.Compact;
        Grid grid = new() { ColumnSpacing = 20f, Margin = new Thickness(0f, 0f, narrow ? 10f : 18f, 16f), VerticalAlignment = VerticalAlignment.Top };
        grid.RowDefinitions.Add(GridLength.Auto);
        for (int column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(GridLength.Star);
            stacks[column] = new StackPanel { Orientation = Orientation.Vertical, Spacing = narrow ? 10f : 20f, VerticalAlignment = VerticalAlignment.Top };
            ordered[column] = [];
            grid.Add(stacks[column], 0, column);
        }
        foreach (SettingsGroup group in panels_)
        {
            // Each panel goes to the shortest column so far; ties go to the leftmost.
            int shortest = 0;
            for (int column = 1; column < columns; column++)
                if (heights[column] < heights[shortest])
                    shortest = column;
            stacks[shortest].AddChild(Panel(theme, group, narrow));
            // Two extra units stand for the header and padding, so a 12-row panel counts as 14.
            heights[shortest] += group.Rows.Count + 2;
            ordered[shortest].AddRange(group.Rows);
        }
        List<Control> laid = [];
        foreach (SettingsGroup banner in banners)
            laid.AddRange(banner.Rows);
        foreach (List<Control> column in ordered)
            laid.AddRange(column);
        // Tabs are built in order, so the list grows until it has a slot for this tab.
        while (_tabRows.Count <= tab)
            _tabRows.Add([]);
        // Up/down navigation and initial focus read this list for the tab.
        _tabRows[tab] = laid;
        ScrollView scroll = new(theme);
        // A tab with no groups shows a placeholder message instead of an empty grid.
        if (panels_.Count == 0 && banners.Count == 0)
        {
            scroll.SetContent(new Label(theme.Body, "No active profile.", 17f, theme.TextMuted));
            return scroll;
        }
        if (banners.Count == 0)
        {
            scroll.SetContent(grid);
            return scroll;
        }
        StackPanel content = new() { Orientation = Orientation.Vertical, Spacing = narrow ? 10f : 20f, VerticalAlignment = VerticalAlignment.Top };
        foreach (SettingsGroup banner in banners)
        {
            // The banner's right margin matches the grid's, so both line up beside the scroll bar
            // area.
            banner.Banner!.Margin = new Thickness(0f, 0f, narrow ? 10f : 18f, 0f);
            content.AddChild(banner.Banner);
        }
        content.AddChild(grid);
        scroll.SetContent(content);
        return scroll;
    }

    /// <summary>One titled, bounded panel of related rows — glass against the theatre.</summary>
    private static GlassPanel Panel(UiTheme theme, SettingsGroup group, bool compact)
    {
        StackPanel rows = new() { Orientation = Orientation.Vertical };
        rows.AddChild(new GroupHeader(theme, group.Title)
        {
            Margin = compact ? new Thickness(16f, 12f, 16f, 4f) : new Thickness(20f, 28f, 20f, 14f),
        });
        foreach (Control row in group.Rows)
            rows.AddChild(row);
        // The compact layout uses a more opaque tint (235 against 199 alpha).
        GlassPanel panel = new(theme)
        {
            Tint = Bgra32.FromRgba(12, 14, 15, (byte)(compact ? 235 : 199)),
            Border = UiPalette.White(0.12f),
            Padding = compact ? new Thickness(0f, 0f, 0f, 4f) : new Thickness(8f, 0f, 8f, 16f),
            VerticalAlignment = VerticalAlignment.Top,
        };
        panel.AddChild(rows);
        return panel;
    }

    /// <summary>
    /// Gives null when the live registry has no variable by that name.
    /// </summary>
    private ICVar? FindLive(string name) => Context.Cvars.TryGet(name, out ICVar? variable) ? variable : null;

    private static string FirstLine(string text)
    {
        // The text up to the first newline, or all of it when there is none.
        int end = text.IndexOf('\n', StringComparison.Ordinal);
        return end >= 0 ? text[..end] : text;
    }

    /// <summary>
    /// The control whose Hint this screen last filled, so that hint can be cleared when focus
    /// moves.
    /// </summary>
    private Control? _hinted;
    private const float AsideGap = 28f;
    private TabStrip? _tabs;
    /// <summary>The start flow's category, selected once the tabs exist.</summary>
    public string? StartCategory { get; init; }
    /// <summary>
    /// Filled by the row builder, which maps each row control to its variable; Describe and Tags
    /// read it.
    /// </summary>
    private readonly Dictionary<Control, ICVar> _boundCvars = [];
    /// <summary>
    /// Index of the visible tab, set at build time and by ShowTab.
    /// </summary>
    private int _activeTab;
    private SettingsAbout? _about;
    /// <summary>
    /// One panel per tab, in tab order.
    /// </summary>
    private readonly List<UiElement> _tabPanels = [];
    /// <summary>
    /// Per-tab variable lists, collected during the build and walked by ResetCurrentTab.
    /// </summary>
    private readonly List<List<ICVar>> _tabCvars = [];
    // Edge rule gate: the wheel delta that arrives with the listen session is the
    // click that opened it, stale motion that must not capture before any input.
    private bool _wheelGateOpen = true;
    /// <summary>
    /// The listening row whose first, draining frame has passed; null when no session is armed.
    /// </summary>
    private KeyBindingRow? _armingBindingRow;
    /// <summary>
    /// Reset action from the Controls builder, run by R or the Reset button on that tab.
    /// </summary>
    private Action? _resetBindings;
    /// <summary>
    /// Per-tab focusable rows in layout order, indexed by tab.
    /// </summary>
    private readonly List<List<Control>> _tabRows = [];
    private readonly SettingsRowBuilder _rows;
    /// <summary>
    /// Disposables registered by the row builder and released before each rebuild and on exit.
    /// </summary>
    private readonly List<IDisposable> _bindings = [];
    private int _columns = MaxColumns;
    private int _controlsColumns = MaxColumns;
    /// <summary>
    /// Index of the Controls tab, or -1 until the build finds it.
    /// </summary>
    private int _controlsTab = -1;
    /// <summary>
    /// Indices of tabs that edit the draft instead of live variables.
    /// </summary>
    private readonly HashSet<int> _stagedTabs = [];
    private readonly SettingsApplyFlow _flow;

    public SettingsScreen(ShellContext context) : base(context)
    {
        // The builder shares this screen's bindings and variable map, so whatever it registers is
        // disposed and described here.
        _rows = new SettingsRowBuilder(context, _bindings, _boundCvars);
        // The flow gets callbacks instead of values because focus and the active tab change after
        // construction.
        _flow = new SettingsApplyFlow(context, () => Focus, RefreshHints, () => IsStagedTab);
    }

    /// <summary>
    /// True when the visible tab edits the draft, which gates Apply, Discard and the needs-apply
    /// tag.
    /// </summary>
    private bool IsStagedTab => _stagedTabs.Contains(_activeTab);

    /// <summary>True while a row is listening, so queued menu navigation cannot apply or close.</summary>
    public override bool CapturesQueuedNavigation => Focus?.Focused is KeyBindingRow { IsListening: true };
}
