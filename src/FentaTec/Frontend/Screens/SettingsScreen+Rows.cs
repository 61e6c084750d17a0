using FentaTec.Core.Configuration;
using FentaTec.Frontend.Settings;
using FentaTec.UI;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

internal sealed record SettingsGroup(string Title, List<Control> Rows)
{
    // An optional element shown with the group's rows.
    public UiElement? Banner { get; init; }

    public static SettingsGroup Of(string title, params IEnumerable<Control> rows) =>
        new(title, rows.ToList());
}

// Helpers shared by the settings tabs: how cvar-backed rows are made, bound,
// dimmed, and described.
internal sealed class SettingsRowBuilder(
    ShellContext context,
    List<IDisposable> bindings,
    Dictionary<Control, ICVar> boundCvars)
{
    // Looks up a cvar by name, and every cvar the tab's rows are bound to
    // (Reset All reaches each of them).
    public Func<string, ICVar?> Find { get; set; } = _ => null;

    /// <summary>
    /// This list only grows here; nothing in this class clears it.
    /// </summary>
    public List<ICVar> TabCvars { get; set; } = [];

    public ShellContext Context => context;
    public List<IDisposable> Bindings => bindings;
    public Dictionary<Control, ICVar> BoundCvars => boundCvars;

    // A tab's "unavailable" notice for the cvars NAMES - the first reason any
    // of them fails is quoted.
    public string Unavailable(IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            string reason = context.Host.SettingUnavailable(name);
            // An empty reason means the cvar is available; the first non-empty reason wins and
            // later names are not checked.
            if (reason.Length > 0)
            {
                return $"Unavailable: {reason}.\n\n";
            }
        }

        return string.Empty;
    }

    // Whether any of the cvars NAMES only takes effect on the next level.
    public bool NamesRequiringRestart(IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            // This goes through context.Cvars rather than Find, so a name Find cannot resolve can
            // still require a restart here.
            if (context.Cvars.TryGet(name, out var cvar)
                && cvar is not null
                && cvar.Flags.HasFlag(CVarOptions.RequiresRestart))
            {
                return true;
            }
        }

        return false;
    }

    // The tab's actionable cvar rows (slider, dropdown, or toggle) in settings
    // order, each bound and tooltipped; rows whose cvar is missing or not
    // bindable are omitted.
    public List<Control> SettingRows(UiTheme theme, IReadOnlyList<GraphicsSetting> settings)
    {
        List<Control> rows = [];
        foreach (var setting in settings)
        {
            var cvar = Find(setting.Variable);
            // Unbindable cvars are skipped before CreateControl runs, so no binding is added for
            // them.
            if (cvar is null || !CVarBinding.CanBind(cvar))
            {
                continue;
            }

            Control? control = CVarBinding.CreateControl(
                theme,
                cvar,
                setting.Caption,
                bindings,
                setting.Choices,
                setting.Step);
            // A cvar whose control comes back null is left out of TabCvars, so Reset All does not
            // reach it.
            if (control is null)
            {
                continue;
            }

            DescribeRow(control, cvar, setting);
            rows.Add(control);
            // The cvar is recorded only once its row exists. A variable listed twice, or also
            // passed to TrackForReset, is added more than once.
            TabCvars.Add(cvar);
        }

        return rows;
    }

    // A row's tooltip: the setting's blurb, why the row is dimmed (if it is),
    // and when its value applies - so a hovered row says all three at once.
    public void DescribeRow(Control control, ICVar cvar, GraphicsSetting setting)
    {
        string takesEffect = cvar.Flags.HasFlag(CVarOptions.RequiresRestart)
            ? "   [takes effect on the next level]"
            : string.Empty;
        string reason = Unavailable([setting.Variable]);
        // Dimmed rows are still returned and tracked for reset. They are only disabled.
        control.IsEnabled = reason.Length == 0;
        // With reason "Unavailable: R.\n\n", help "H" and a restart flag, this gives "Unavailable:
        // R.\n\nH   [takes effect on the next level]\n\nvar".
        control.Tooltip = $"{reason}{setting.Help}{takesEffect}\n\n{setting.Variable}";
    }

    // Runs ACTION whenever the cvar named VARIABLE changes, until the
    // bindings are disposed - so a revert (Reset All) or an outside change
    // can rebuild a row.
    public void WhileShown(string variable, Action action)
    {
        // An unknown name subscribes nothing, and the action never runs.
        if (!context.Cvars.TryGet(variable, out var cvar) || cvar is null)
        {
            return;
        }

        void CheckTheRow(object? sender, CVarChangedEventArgs e) => action();
        cvar.Changed += CheckTheRow;
        // Disposing the bindings removes the handler, so a hidden tab stops reacting to changes.
        bindings.Add(new Unsubscribe(() => cvar.Changed -= CheckTheRow));
    }

    // Tab-owned controls outside SettingRows (a dropdown of provider cells, a
    // free-form entry) record their cvar names so Reset All reaches them here.
    public void TrackForReset(IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            var cvar = Find(name);
            if (cvar is not null)
            {
                TabCvars.Add(cvar);
            }
        }
    }
}
