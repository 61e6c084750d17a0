using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Frontend.Settings;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

// The staged side of the screen: the draft every staged row writes to, the
// bar that reverts or applies what the draft holds, the keep-or-go-back
// timer a display-mode apply runs on, and the prompts that stand in for
// backing out or closing over unapplied changes. Kept out of the page
// because none of it touches the page's layout or drawing.
internal sealed class SettingsApplyFlow
{
    // How long a display-mode apply waits for its buttons before going back.
    internal const float KeepSeconds = 15f;

    // Both of these change the window or the swapchain, so applying them asks
    // before they stick and puts the old values back if nobody answers.
    private static readonly string[] DisplayModeVariables = ["r_window_mode", "r_resolution"];

    private readonly ShellContext _context;
    private readonly Func<FocusManager?> _focus;
    private readonly Action _refreshHints;
    private readonly Func<bool> _isStagedTab;

    private SettingsDraft? _draft;

    private UiElement? _page;
    private UiElement? _applyBar;
    private Label? _applyNote;
    private Button? _apply;
    private Button? _discard;

    private SettingsPrompt? _prompt;
    private Panel? _promptLayer;
    private Label? _promptMessage;
    private readonly List<Button> _promptButtons = [];

    public SettingsApplyFlow(ShellContext context, Func<FocusManager?> focus, Action refreshHints,
        Func<bool> isStagedTab)
    {
        _context = context;
        _focus = focus;
        _refreshHints = refreshHints;
        _isStagedTab = isStagedTab;
    }

    public SettingsPrompt? Prompt => _prompt;

    /// <summary>
    /// False while no draft exists.
    /// </summary>
    public bool HasChanges => _draft?.HasChanges == true;

    private FocusManager? Focus => _focus();

    // Created the first time something is staged rather than at entry: until
    // then there is nothing to revert.
    public SettingsDraft EnsureDraft() => _draft ??= CreateDraft();

    public void Discard() => _draft?.Discard();

    // The page element and the layer its prompts are placed in, once both
    // exist.
    public void Attach(UiElement page, Panel promptLayer)
    {
        _page = page;
        _promptLayer = promptLayer;
        UpdateApplyBar();
        ShowPrompt(_prompt);
    }

    public void FocusPrompt()
    {
        if (_prompt is not null && _promptButtons.Count > 0)
            Focus?.Focus(_promptButtons[0]);
    }

    // While a prompt is up, every direction moves between its buttons, never
    // to the page under it.
    public bool TryMoveFocus(NavDirection direction)
    {
        if (_prompt is null || _promptButtons.Count == 0) return false;
        // When focus is on no prompt button, any direction lands on the first one. Otherwise the
        // index wraps around both ends.
        var at = Focus?.Focused is Button current ? _promptButtons.IndexOf(current) : -1;
        var step = direction == NavDirection.Left || direction == NavDirection.Up ? -1 : 1;
        Focus?.Focus(_promptButtons[at < 0 ? 0 : (at + step + _promptButtons.Count) % _promptButtons.Count]);
        return true;
    }

    // Whether a departure has to wait on a prompt, which then carries it.
    public bool HoldDeparture(Action leave)
    {
        // A keep prompt already up is answered with Keep and the departure
        // goes on; any other prompt holds it.
        if (_prompt is not null)
        {
            if (_prompt.Kind == SettingsPromptKind.Keep)
            {
                // The first choice of a keep prompt is Keep, so leaving accepts the new display
                // settings rather than reverting them.
                _prompt.Choices[0].Chosen();
                return false;
            }
            return true;
        }
        if (_draft is not { HasChanges: true }) return false;
        ShowPrompt(new SettingsPrompt(SettingsPromptKind.Leave, "Unapplied changes", "Apply your changes?",
            _ => "Graphics or display settings were changed and not applied.", "Cancel",
            [
                new SettingsPromptChoice("Apply", ButtonAccent.Affirm, () => Apply(leave)),
                new SettingsPromptChoice("Discard", ButtonAccent.Negative, () =>
                {
                    ShowPrompt(null);
                    _draft?.Discard();
                    leave();
                }),
                new SettingsPromptChoice("Cancel", ButtonAccent.Negative, () => ShowPrompt(null))
            ]));
        return true;
    }

    // The keep-or-revert timer runs on real time, and a prompt left to lapse
    // goes back.
    public void Update(float elapsedSeconds)
    {
        var prompt = _prompt;
        if (prompt is null) return;
        // The message is rebuilt every frame so the countdown ticks down. Back is taken once the
        // time is up.
        prompt.Elapsed += elapsedSeconds;
        if (_promptMessage is not null) _promptMessage.Text = prompt.Message(prompt.Elapsed);
        if (prompt.Expires is { } expires && prompt.Elapsed >= expires) prompt.Back();
    }

    public void Exit()
    {
        _draft?.Dispose();
        _draft = null;
        // The prompt layer's children are not cleared here.
        _prompt = null;
    }

    // The bar that reverts or applies what is staged; hidden while nothing is.
    public UiElement BuildApplyBar(UiTheme theme, bool compact)
    {
        _applyNote = new Label(theme.Body, "Changes waiting", compact ? 15f : 18f, theme.Text)
            { VerticalAlignment = VerticalAlignment.Center };
        _discard = new Button(theme, "Revert")
        {
            Accent = ButtonAccent.Negative,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 16f : 20f, 0f),
            Height = 44f,
            Key = compact || _context.Host.TouchScreen ? string.Empty : "Backspace"
        };
        _discard.Activated += _ => _draft?.Discard();
        _apply = new Button(theme, "Apply")
        {
            Accent = ButtonAccent.Affirm,
            CutCorner = 10f,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 20f : 24f, 0f),
            Height = 44f,
            Key = compact || _context.Host.TouchScreen ? string.Empty : "F"
        };
        _apply.Activated += _ => Apply();
        var row = new FlexPanel
            { Orientation = Orientation.Horizontal, Gap = 10f, Padding = new Thickness(compact ? 12f : 20f, compact ? 8f : 14f) };
        row.Add(_applyNote);
        row.Add(new Panel(), 1f);
        row.Add(_discard);
        row.Add(_apply);
        var bar = new GlassPanel(theme)
        {
            Tint = Bgra32.FromRgba(12, 14, 15, 235),
            Border = UiPalette.AccentAt(0.45f),
            Margin = new Thickness(0f, 0f, 0f, compact ? 8f : 16f)
        };
        bar.AddChild(row);
        _applyBar = bar;
        return bar;
    }

    public void UpdateApplyBar()
    {
        // The bar is shown only on the staged tab; the note still counts changes on other tabs.
        var changed = _isStagedTab() && (_draft?.HasChanges ?? false);
        if (_applyNote is not null && _draft is { } draft)
        {
            var count = draft.Pending.Count;
            _applyNote.Text = count == 1
                ? "1 change waiting. Nothing changes until you apply."
                : $"{count} changes waiting. Nothing changes until you apply.";
        }
        if (_applyBar is not null) _applyBar.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        Focus?.Validate();
        // A prompt that is up keeps its own hints.
        if (_prompt is null) _refreshHints();
    }

    // Commits every staged value together, so settings that only take effect
    // on a mode change all land across one mode change. A display-mode change
    // also asks the player to keep what they asked for, unless a renderer
    // change is part of the same apply.
    public void Apply(Action? then = null)
    {
        // The confirmation prompt is part of the change being applied: once
        // Apply runs it is answered, because what came before is either about
        // to take effect or about to be put back.
        ShowPrompt(null);
        if (_draft is not { HasChanges: true })
        {
            then?.Invoke();
            return;
        }
        // A renderer change is left out of the commit but skips the keep prompt: the display
        // change then takes effect without a timed revert.
        var resizes = _draft.Pending.Any(change => change.Variable.Name == "r_renderer");
        var committed = _draft.Commit(variable => variable.Name == "r_renderer");
        // Presets are detected again after the commit, so the preset matches the committed values
        // before they are saved.
        _context.Presets.Detect();
        _context.Host.SaveSettings();
        var displayModeChanges = committed
            .Where(change => DisplayModeVariables.Contains(change.Variable.Name)).ToList();
        // Passing then to AskToKeep would be needed for a departure to finish; here it is invoked
        // only when there is no keep prompt.
        if (displayModeChanges.Count > 0 && !resizes) AskToKeep(displayModeChanges);
        else then?.Invoke();
    }

    private SettingsDraft CreateDraft()
    {
        var draft = new SettingsDraft(_context.Cvars);
        draft.Changed += (_, _) => UpdateApplyBar();
        return draft;
    }

    // Keeping has to be acted on: a prompt left to lapse puts the previous
    // settings back.
    private void AskToKeep(List<(ICVar Variable, string Previous)> previous) => ShowPrompt(new SettingsPrompt(
        SettingsPromptKind.Keep, "Display", "Keep these display settings?",
        elapsed => $"The previous ones come back in {Math.Max(0, (int)MathF.Ceiling(KeepSeconds - elapsed))} s.",
        "Revert",
        [
            new SettingsPromptChoice("Keep", ButtonAccent.Affirm, () => ShowPrompt(null)),
            new SettingsPromptChoice("Revert", ButtonAccent.Negative, () =>
            {
                ShowPrompt(null);
                // The values are put back one at a time from the text they held before the commit,
                // then saved.
                foreach (var (variable, value) in previous) variable.TrySetText(value, out _);
                _context.Host.SaveSettings();
            })
        ],
        KeepSeconds));

    // The page under a prompt hit-tests nothing while it is up; a prompt
    // takes focus and refreshes the hints.
    private void ShowPrompt(SettingsPrompt? prompt)
    {
        _prompt = prompt;
        _promptButtons.Clear();
        _promptMessage = null;
        // Hit-testing is turned off even before the layer exists, so the page never takes clicks
        // under a pending prompt.
        if (_page is not null) _page.IsHitTestVisible = prompt is null;
        // With no layer yet, the prompt is only kept; Attach shows it later.
        if (_promptLayer is null) return;
        _promptLayer.ClearChildren();
        if (prompt is null)
        {
            Focus?.Validate();
            Focus?.FocusFirst();
            _refreshHints();
            return;
        }
        var theme = _context.Theme;
        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14f };
        content.AddChild(new SectionTitle(theme, prompt.Eyebrow, prompt.Title)
            { HorizontalAlignment = HorizontalAlignment.Left, TitleSize = 34f, Margin = new Thickness(0f, 0f, 0f, 4f) });
        _promptMessage = new Label(theme.Body, prompt.Message(prompt.Elapsed), 17f, UiPalette.TextBody) { Wrap = true };
        content.AddChild(_promptMessage);
        var choices = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 12f, Margin = new Thickness(0f, 10f, 0f, 0f) };
        foreach (var choice in prompt.Choices)
        {
            var button = new Button(theme, choice.Caption)
            {
                Accent = choice.Accent,
                TextSize = 17f,
                Tracking = 0.18f,
                Padding = new Thickness(26f, 14f)
            };
            if (choice.Accent == ButtonAccent.Affirm) button.CutCorner = 10f;
            button.Activated += _ => choice.Chosen();
            button.PlayEnter(_promptButtons.Count * 0.04f);
            choices.Add(button);
            _promptButtons.Add(button);
        }
        content.AddChild(choices);
        var panel = new GlassPanel(theme)
        {
            Padding = new Thickness(44f, 32f),
            Width = 640f,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.AddChild(content);
        _promptLayer.AddChild(panel);
        // Every prompt built here has at least one choice, so index 0 exists.
        Focus?.Focus(_promptButtons[0]);
        _refreshHints();
    }
}
