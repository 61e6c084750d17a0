/*
 * Builds the configuration screen and supports settings-tab rows and prompts. SettingsScreen
 * records the current touch, scale, frame-cap, render, look-inversion and FPS-counter values when
 * constructed. Its controls then write each change straight to the host, CVars or global layout
 * scales while the screen is open. OK asks the host to save and Cancel writes the recorded values
 * back; both then reset the screen stack to the pause or main menu. SettingsRowBuilder resolves
 * setting names to CVars through its Find delegate, creates bound controls, and adds CVar change
 * subscriptions to a shared disposable list so they can be released together.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.Frontend.Settings;
using GarnoVik.Game.Config;
using GarnoVik.Input;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Kit.Widgets;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Screens;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

/// <summary>A prompt shown over the settings pane: an eyebrow, a title, a message laid out for a given width,
/// a back caption and the choices offered, with an optional expiry.</summary>
internal sealed record SettingsPrompt(SettingsPromptKind Kind, string Eyebrow, string Title,
    Func<float, string> Message, string BackCaption, IReadOnlyList<SettingsPromptChoice> Choices,
    float? Expires = default)
{
    /// <summary>Seconds the prompt has been shown.</summary>
    public float Elapsed { get; set; }

    /// <summary>Backs out of the prompt by running its last choice.</summary>
    public void Back() => Choices[^1].Chosen();
}

    /// <summary>Builds the rows of a settings tab from the CVar catalog and tracks the CVars it binds.</summary>
    internal sealed class SettingsRowBuilder
    {
        /// <summary>
        /// Shared host services; Host and Cvars are read from it for availability, restart flags
        /// and change subscriptions.
        /// </summary>
        private readonly ShellContext _context;
        /// <summary>
        /// Shared with CVarBinding.CreateControl and WhileShown, so disposing these entries
        /// releases both control bindings and change handlers.
        /// </summary>
        private readonly List<IDisposable> _bindings;
        /// <summary>
        /// Passed in and exposed through BoundCvars, but none of the methods here read or write it.
        /// </summary>
        private readonly Dictionary<Control, ICVar> _boundCvars;

        /// <summary>Looks a CVar up by name; <c>null</c> when the name is unknown.</summary>
        public Func<string, ICVar?> Find { get; set; } = _ => null;
        /// <summary>The CVars the current tab binds.</summary>
        public List<ICVar> TabCvars { get; set; } = new List<ICVar>();

        /// <summary>
        /// The owner supplies the bindings list and map, so their contents outlive this builder and
        /// are disposed or cleared by the owner.
        /// </summary>
        public SettingsRowBuilder(ShellContext context, List<IDisposable> bindings,
            Dictionary<Control, ICVar> boundCvars)
        {
            _context = context;
            _bindings = bindings;
            _boundCvars = boundCvars;
        }

        /// <summary>
        /// These accessors expose the same instances given to the constructor, not copies.
        /// </summary>
        public ShellContext Context => _context;
        public List<IDisposable> Bindings => _bindings;
        public Dictionary<Control, ICVar> BoundCvars => _boundCvars;

        /// <summary>The host's reason for the first unavailable setting among <paramref name="names"/>,
        /// or an empty string when all of them are available.</summary>
        public string Unavailable(IReadOnlyList<string> names)
        {
            // Stops at the first name with a non-empty reason, so later reasons are never
            // reported; an empty list yields an empty string.
            foreach (var name in names)
            {
                var reason = Context.Host.SettingUnavailable(name);
                // The trailing blank line lets DescribeRow put the setting's help text directly
                // after the reason.
                if (reason.Length > 0) return "Unavailable: " + reason + ".\n\n";
            }
            return string.Empty;
        }

        /// <summary>Whether any of <paramref name="names"/> is a setting that only applies on the next level.</summary>
        public bool NamesRequiringRestart(IReadOnlyList<string> names)
        {
            // Looks names up in the context's CVar registry rather than through Find, so it does
            // not depend on that delegate being set.
            foreach (var name in names)
            {
                if (Context.Cvars.TryGet(name, out var cvar) &&
                    cvar is not null &&
                    cvar.Flags.HasFlag(CVarOptions.RequiresReboot))
                    return true;
            }

            // Also reached when the list is empty or no name resolves.
            return false;
        }

        /// <summary>Adds each known CVar among <paramref name="names"/> to the tab's list.</summary>
        public void TrackForReset(IReadOnlyList<string> names)
        {
            // Names that Find cannot resolve are skipped silently. The list is not checked for
            // entries already present.
            foreach (var name in names)
            {
                var tracked = Find(name);
                if (tracked is not null) TabCvars.Add(tracked);
            }
        }

        /// <summary>Creates a bound control for each setting that resolves to a bindable CVar.</summary>
        public List<Control> SettingRows(UiTheme theme, IReadOnlyList<GraphicsSetting> settings)
        {
            // Result order follows the order of the settings passed in, minus any that were
            // skipped.
            var controls = new List<Control>();
            foreach (var setting in settings)
            {
                var cvar = Find(setting.Variable);
                // A setting is dropped when its variable is unknown or its CVar type has no
                // binding; no row is produced for it.
                if (cvar is null || !CVarBinding.CanBind(cvar)) continue;
                var control = CVarBinding.CreateControl(theme, cvar, setting.Caption, Bindings, setting.Choices);
                // CreateControl can still return null, and those settings are also skipped without
                // being tracked.
                if (control is null) continue;
                DescribeRow(control, cvar, setting);
                controls.Add(control);
                // A CVar is added to TabCvars only once a control exists for it.
                TabCvars.Add(cvar);
            }
            return controls;
        }

        /// <summary>Sets a row's tooltip and enabled state: the unavailable reason, the setting's help, a note
        /// when it only applies on the next level, and the variable name.</summary>
        public void DescribeRow(Control control, ICVar cvar, GraphicsSetting setting)
        {
            // Leading spaces separate the restart note from the help text on the same tooltip
            // line.
            var note = cvar.Flags.HasFlag(CVarOptions.RequiresReboot)
                ? "   [takes effect on the next level]"
                : string.Empty;
            // If the reason is non-empty, the row is disabled and the reason leads the tooltip.
            // Otherwise the tooltip starts with the help text.
            var why = Unavailable([setting.Variable]);
            control.IsEnabled = why.Length == 0;
            // The result is the reason, then the help and note, then a blank line and the variable
            // name.
            control.Tooltip = $"{why}{setting.Help}{note}\n\n{setting.Variable}";
        }

        /// <summary>Runs <paramref name="action"/> whenever <paramref name="variable"/> changes, until the
        /// bindings are disposed.</summary>
        public void WhileShown(string variable, System.Action action)
        {
            // Unknown variables are ignored, so no handler and no disposable are added.
            if (!(Context.Cvars.TryGet(variable, out var cvar) && cvar is not null)) return;
            // The event arguments are discarded; the action runs on every change without being
            // told the new value.
            EventHandler<CVarChangedEventArgs> changed = (_, _) => action();
            cvar.Changed += changed;
            // The handler is held in a local so that disposing the Unsubscribe entry removes
            // exactly this delegate.
            Bindings.Add(new Unsubscribe(() => cvar.Changed -= changed));
        }
    }

    /// <summary>The configuration screen: touch controls, interface and text size, frame-rate cap, render
    /// quality, look inversion and the FPS counter. OK saves the settings; Cancel restores the values the
    /// screen opened with.</summary>
    public sealed class SettingsScreen : ShellScreen
    {
        /// <summary>
        /// These two arrays are parallel: the label at an index describes the frame limit at the
        /// same index, and 0 is shown as uncapped.
        /// </summary>
        private static readonly int[] FpsCapValues = { 30, 60, 90, 120, 0 };
        private static readonly string[] FpsCapLabels = { "30 FPS", "60 FPS", "90 FPS", "120 FPS", "UNCAPPED" };
        /// <summary>
        /// The three labels map to render-scale modes 0, 1 and 2, by position.
        /// </summary>
        private static readonly string[] RenderScaleLabels = { "720P (PERFORMANCE)", "900P (BALANCED)", "NATIVE (MAX)" };

        /// <summary>
        /// Values captured at construction, written back by Cancel.
        /// </summary>
        private readonly float _initialOpacity;
        private readonly float _initialSensitivity;
        private readonly int _initialFpsCap;
        private readonly bool _initialInvert;
        private readonly float _initialUiScale;
        private readonly float _initialTextScale;
        private readonly int _initialRenderScale;
        private readonly bool _initialShowFps;

        /// <summary>
        /// Snapshots are taken here, before BuildContent runs, so later edits made through the
        /// controls cannot alter them.
        /// </summary>
        public SettingsScreen(ShellContext context) : base(context)
        {
            _initialOpacity = context.Host.TouchOpacity;
            _initialSensitivity = context.Host.TouchSensitivity;
            _initialFpsCap = ReconstructionCVars.FrameLimit.Value;
            // Without an active profile the recorded inversion is false.
            _initialInvert = context.Config.Active?.InvertMouse ?? false;
            _initialUiScale = LayoutContext.GlobalUiScale;
            _initialTextScale = LayoutContext.GlobalTextScale;
            _initialRenderScale = context.Host.RenderScaleMode;
            _initialShowFps = DisplayCVars.ShowFps.Value;
        }

        protected override bool HasChrome => false;
        protected override ShellTab Tab => ShellTab.Settings;
        public override float BackdropBlur => 0f;

        /// <summary>
        /// Each control below applies its value immediately when changed; nothing is buffered until
        /// OK.
        /// </summary>
        protected override UiElement BuildContent(LayoutContext context)
        {
            var theme = Context.Theme;
            var root = new Canvas();

            var logo = new IgiLogo(theme)
            {
                Margin = new Thickness(0f, 20f, 0f, 0f),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // The logo is anchored to the top fifth of the canvas, spanning its full width.
            root.Add(logo, new Anchor(UiVec2.Zero, new UiVec2(1f, 0.2f), Thickness.Zero));

            var frame = new IgiTacticalFrame(theme, "Configuration")
            {
                Width = 1100f,
                Height = 940f,
                Margin = new Thickness(0f, 15f, 0f, 0f),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var rows = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 14f,
                Width = 980f,
                Margin = new Thickness(60f, 42f, 60f, 42f),
            };

            var touchRow = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 16f, Width = 980f };
            var customize = new Button(theme, "CUSTOMIZE ON-SCREEN CONTROLS")
            {
                Accent = ButtonAccent.Primary,
                Width = 980f,
                Height = 66f,
                TextSize = 24f,
            };
            ((Control)customize).Activated += _ => Context.Host.CustomizeTouchControls();
            // A grow factor of 0 keeps the button at its fixed 980 width.
            touchRow.Add(customize, 0f);
            rows.AddChild(touchRow);

            // Host values are fractions and sliders work in percent. For example, opacity 0.734
            // becomes round(73.4) = 73.
            var opacityPercent = (int)Math.Round(Context.Host.TouchOpacity * 100f);
            var opacity = new Slider(theme, "Controls Alpha", 20f, 100f, opacityPercent, 5f) { Width = 980f, Height = 56f };
            // Converting back divides by 100, and the clamp keeps the host value between 0.2 and 1
            // even if the slider reports outside its range; for example, 85 becomes 0.85.
            opacity.ValueChanged += value => Context.Host.TouchOpacity = Math.Clamp(value / 100f, 0.2f, 1f);
            rows.AddChild(opacity);

            var sensitivityPercent = (int)Math.Round(Context.Host.TouchSensitivity * 100f);
            var sensitivity = new Slider(theme, "Touch Sensitivity", 20f, 300f, sensitivityPercent, 5f) { Width = 980f, Height = 56f };
            // Sensitivity uses the same percent conversion, with a range of 0.2 to 3.0.
            sensitivity.ValueChanged += value => Context.Host.TouchSensitivity = Math.Clamp(value / 100f, 0.2f, 3f);
            rows.AddChild(sensitivity);

            var uiScalePercent = (int)Math.Round(LayoutContext.GlobalUiScale * 100f);
            var uiScale = new Slider(theme, "UI Size", 80f, 150f, uiScalePercent, 5f) { Width = 980f, Height = 56f };
            // The UI and text scales are process-wide statics on LayoutContext, so any change
            // applies beyond this screen.
            uiScale.ValueChanged += value => LayoutContext.GlobalUiScale = Math.Clamp(value / 100f, 0.8f, 1.5f);
            rows.AddChild(uiScale);

            var textScalePercent = (int)Math.Round(LayoutContext.GlobalTextScale * 100f);
            var textScale = new Slider(theme, "Text Size", 80f, 150f, textScalePercent, 5f) { Width = 980f, Height = 56f };
            textScale.ValueChanged += value => LayoutContext.GlobalTextScale = Math.Clamp(value / 100f, 0.8f, 1.5f);
            rows.AddChild(textScale);

            // An unlisted frame limit, for example 75, gives -1 and falls back to index 4. The
            // cycler then reads UNCAPPED while the CVar stays 75 until a choice is made.
            var capIndex = Array.IndexOf(FpsCapValues, ReconstructionCVars.FrameLimit.Value);
            if (capIndex < 0) capIndex = 4;
            var fpsCap = new OptionCycler(theme, "Max Frame Rate", FpsCapLabels, capIndex)
            {
                Width = 980f,
                Height = 56f,
                ContentWidth = 320f,
            };
            // The selected index reads FpsCapValues directly, which relies on the two arrays
            // keeping the same length and order.
            fpsCap.SelectionChanged += index => ReconstructionCVars.FrameLimit.Value = FpsCapValues[index];
            rows.AddChild(fpsCap);

            // The clamp keeps the starting index within the three labels; a mode of 5 would start
            // on NATIVE.
            var renderScale = new OptionCycler(theme, "Resolution Quality", RenderScaleLabels,
                Math.Clamp(Context.Host.RenderScaleMode, 0, 2))
            {
                Width = 980f,
                Height = 56f,
                ContentWidth = 320f,
            };
            renderScale.SelectionChanged += index => Context.Host.RenderScaleMode = index;
            rows.AddChild(renderScale);

            var invert = new Toggle(theme, "Invert Look / Mouse", Context.Config.Active?.InvertMouse ?? false)
            {
                Width = 980f,
                Height = 56f,
            };
            // With no active profile, changes to this toggle are discarded.
            invert.ValueChanged += val =>
            {
                var profile = Context.Config.Active;
                if (profile is not null) profile.InvertMouse = val;
            };
            rows.AddChild(invert);

            var showFps = new Toggle(theme, "Show FPS Counter", DisplayCVars.ShowFps.Value) { Width = 980f, Height = 56f };
            showFps.ValueChanged += val => DisplayCVars.ShowFps.Value = val;
            rows.AddChild(showFps);

            frame.AddChild(rows);

            var buttons = new FlexPanel
            {
                Orientation = Orientation.Horizontal,
                Gap = 28f,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0f, 0f, 32f, 16f),
            };

            var ok = new IgiMenuButton(theme, "OK")
            {
                TextSize = 30f,
                Height = 60f,
                Width = 180f,
                NormalColor = Bgra32.FromRgb(60, 230, 95),
                HoverColor = Bgra32.FromRgb(220, 255, 220),
            };
            // Saving happens before the screen is replaced, while the live values are still in
            // place.
            ok.Activated += () =>
            {
                Context.Host.SaveSettings();
                CloseConfig();
            };
            buttons.Add(ok, 0f);

            var cancel = new IgiMenuButton(theme, "Cancel")
            {
                TextSize = 30f,
                Height = 60f,
                Width = 180f,
                NormalColor = Bgra32.FromRgb(60, 230, 95),
                HoverColor = Bgra32.FromRgb(220, 255, 220),
            };
            // Every snapshot value is restored before closing, including the frame cap and the
            // global layout scales.
            cancel.Activated += () =>
            {
                Context.Host.TouchOpacity = _initialOpacity;
                Context.Host.TouchSensitivity = _initialSensitivity;
                Context.Host.RenderScaleMode = _initialRenderScale;
                ReconstructionCVars.FrameLimit.Value = _initialFpsCap;
                LayoutContext.GlobalUiScale = _initialUiScale;
                LayoutContext.GlobalTextScale = _initialTextScale;
                DisplayCVars.ShowFps.Value = _initialShowFps;
                var profile = Context.Config.Active;
                if (profile is not null) profile.InvertMouse = _initialInvert;
                CloseConfig();
            };
            buttons.Add(cancel, 0f);

            frame.AddChild(buttons);
            // The frame's anchor covers the whole canvas, and its fixed size and centre alignment
            // place it within that area.
            root.Add(frame, new Anchor(UiVec2.Zero, UiVec2.One, Thickness.Zero));
            return root;
        }

        /// <summary>Returns to the pause menu in game, otherwise to the main menu.</summary>
        private void CloseConfig()
        {
            // Reset is called with true in both branches, and the destination depends only on
            // whether a game is in progress.
            if (Context.InGame)
            {
                Context.Stack.Reset(new PauseScreen(Context), true);
                return;
            }
            Context.Stack.Reset(new MainMenuScreen(Context), true);
        }

        protected override bool HandleInput(UiNavigation nav, InputState input)
        {
            // Back closes the screen without restoring the snapshot or calling SaveSettings, so
            // edits made so far stay applied.
            if (nav.Back)
            {
                CloseConfig();
                // Returns false here and skips the base handler for this input.
                return false;
            }
            return base.HandleInput(nav, input);
        }
    }
