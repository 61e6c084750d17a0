/*
 * Shows the mission validator's report as a tree with one group row per check and its problems
 * beneath, plus a detail pane for the picked problem. The report is rebuilt lazily: workspace
 * changes, Analyze Again and applied fixes only set `_stale`, and the next layout pass or read of
 * `Issues` re-runs validation. Validation feeds `Group`, which filters by the Errors and Warnings
 * toggles and rebuilds the rows, then `Rebuild`, which recreates the fix buttons for the selected
 * problem. Fix commands go through the workspace so they can be undone, and they mark the report
 * stale again.
 */
using System.Globalization;
using FentaTec.Core.Collections;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The Problems panel of the mission editor: this mission's
/// <see cref="MissionValidator"/> report in the classic shape,
/// <c>N error(s), M warning(s)</c>, grouped by the check that raised them, with the explanation
/// of the one picked and the buttons that fix it. Activating a problem selects and frames what
/// it is about.
/// </summary>
internal sealed class ProblemsPanel : EditorElement
{
    private readonly MissionWorkspace _workspace;
    private readonly IMissionFacts _facts;
    private readonly TreeView<ProblemRow> _list;
    private readonly Button _errors, _warnings, _analyze, _goTo, _fixAll;
    private readonly Selection<ProblemRow> _selection = new();
    private readonly List<Button> _fixes = new();
    private IReadOnlyList<MissionIssue> _issues = Array.Empty<MissionIssue>();
    private IReadOnlyList<ProblemRow> _groups = Array.Empty<ProblemRow>();
    /// <summary>
    /// Check name to the visible issue rows under that group, rebuilt by each `Group`; the tree's
    /// Children, Detail and Parent callbacks and Fix All read it.
    /// </summary>
    private Dictionary<string, IReadOnlyList<ProblemRow>> _byCheck = new();
    /// <summary>
    /// Issue of the primary selected row, or null when nothing or only a group row is selected;
    /// drives the detail pane, fix buttons and Go To.
    /// </summary>
    private MissionIssue? _shown;
    /// <summary>
    /// Starts true so the first layout or `Issues` read validates; only `Refresh` clears it.
    /// </summary>
    private bool _stale = true;

    public ProblemsPanel(EditorTheme theme, MissionWorkspace workspace, IMissionFacts facts) : base(theme)
    {
        _workspace = workspace;
        _facts = facts;
        // Group rows are `ProblemRow`s with a null issue, so each callback branches on that. For a
        // group the Detail is its visible row count, e.g. "3", formatted invariantly. For an issue
        // the Detail is its task's name, or null when the issue has no task.
        _list = new TreeView<ProblemRow>(theme, new TreeSource<ProblemRow>
        {
            Roots = () => _groups,
            Children = row => row.Issue is null ? _byCheck.GetValueOrDefault(row.Check, Array.Empty<ProblemRow>()) : Array.Empty<ProblemRow>(),
            HasChildren = row => row.Issue is null,
            Parent = row => row.Issue is null ? null : _groups.FirstOrDefault(g => g.Check == row.Check),
            Label = row => row.Issue?.Message ?? row.Check,
            Icon = row => row.Issue is null ? KitIcon.TriangleRight
                : row.Issue.Severity == IssueSeverity.Error ? KitIcon.Stop : KitIcon.TriangleRight,
            Detail = row => row.Issue is { } rowIssue
                ? (rowIssue.Task is { } task ? TaskPresentation.Name(task) : null)
                : string.Create(CultureInfo.InvariantCulture, $"{_byCheck.GetValueOrDefault(row.Check, Array.Empty<ProblemRow>()).Count}"),
            Tint = row => row.Issue is null ? null : row.Issue.Severity == IssueSeverity.Error ? theme.Error : theme.Warning,
        }, _selection) { AllowDrag = false };
        _list.ItemActivated += row => GoToIssue(row.Issue);
        // Any selection change, including pruning in `Group`, rebuilds the detail pane's fix
        // buttons.
        _selection.Changed += Rebuild;

        _errors = ToggleBar("Errors");
        _warnings = ToggleBar("Warnings");
        _analyze = new Button(theme, "Analyze Again", KitIcon.Informations)
        {
            Style = ButtonStyle.Flat,
            Tooltip = "Run every check again, the ones that read the running level too",
        };
        _analyze.Clicked += () => _stale = true;
        _goTo = new Button(theme, "Go To", KitIcon.Searching)
        {
            Tooltip = "Select what the problem is about and frame it",
        };
        _goTo.Clicked += () => GoToIssue(_shown);
        _fixAll = new Button(theme, "Fix All Like This", KitIcon.Confirmations)
        {
            Tooltip = "Apply the first fix to every problem of this check, as one step",
        };
        _fixAll.Clicked += FixAll;
        workspace.Changed += () => _stale = true;

        foreach (var child in new UiElement[] { _list, _errors, _warnings, _analyze, _goTo, _fixAll }) AddChild(child);

        // Builds an Errors or Warnings filter bar that starts checked. A click flips the check
        // state itself and regroups the current report without validating again.
        Button ToggleBar(string text)
        {
            var button = new Button(theme, text, KitIcon.Confirmations)
            {
                IsToggle = true,
                IsChecked = true,
                Style = ButtonStyle.Flat,
            };
            button.Clicked += () =>
            {
                button.IsChecked = !button.IsChecked;
                Group();
            };
            return button;
        }
    }

    /// <summary>Raised to select and frame a problem's task.</summary>
    public event Action<MissionTask>? GoTo;

    /// <summary>
    /// The current report, refreshed first if the mission changed since it was built.
    /// </summary>
    public IReadOnlyList<MissionIssue> Issues
    {
        // Validates first if stale, so callers never get a report older than the last workspace
        // change.
        get
        {
            Refresh();
            return _issues;
        }
    }

    /// <summary>Errors among <see cref="Issues"/>.</summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == IssueSeverity.Error);

    /// <summary>
    /// Height of the top strip that holds the summary and filter bars; the tree and detail pane
    /// start below it.
    /// </summary>
    private float Bar => Theme.ControlHeight + Theme.Px(10f);

    /// <summary>
    /// Takes all offered space; the panel sizes nothing to its content.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // Layout is the usual place the report is refreshed, so the overlay drawn after it sees
        // current `_issues` and `_shown`.
        Refresh();
        var gap = Theme.Px(6f);
        var y = contentRect.Y + Theme.Px(5f);
        var right = contentRect.Right - gap;
        // Placed right to left: Analyze Again at the far right, then Warnings, then Errors. Each
        // width is the text width plus padding, 44 px for Analyze Again and 24 for the others,
        // with 4 px between bars.
        foreach (var bar in new[] { _analyze, _warnings, _errors })
        {
            var width = Theme.Font.MeasureWidth(bar.Text, Theme.TextSize) + Theme.Px(bar == _analyze ? 44f : 24f);
            right -= width;
            bar.Place(context, new UiRect(right, y, width, Theme.ControlHeight));
            right -= Theme.Px(4f);
        }

        // The list takes the left, the explanation and the fixes the right.
        var split = contentRect.X + MathF.Round(contentRect.Width * 0.58f);
        _list.Place(context, UiRect.FromEdges(contentRect.X, contentRect.Y + Bar, split, contentRect.Bottom));

        var textX = split + Theme.Px(12f);
        // Skips the four text rows the overlay draws (severity, message, task, explanation) plus
        // 16 px, so the fix buttons sit below the explanation.
        var textY = contentRect.Y + Bar + Theme.RowHeight * 4f + Theme.Px(16f);
        var buttonWidth = MathF.Max(Theme.Px(120f), contentRect.Right - textX - Theme.Px(12f));
        for (var i = 0; i < _fixes.Count; i++)
        {
            _fixes[i].Place(context, new UiRect(textX, textY + i * (Theme.ControlHeight + Theme.Px(4f)),
                MathF.Min(buttonWidth, Theme.Px(260f)), Theme.ControlHeight));
        }
        var fixY = textY + _fixes.Count * (Theme.ControlHeight + Theme.Px(4f)) + Theme.Px(6f);
        // Fix All appears only when the shown issue has a fix and its check has more than one
        // visible row. Otherwise it gets an empty rect.
        _fixAll.Place(context, _shown is { Fixes.Count: > 0 } shown && _byCheck.GetValueOrDefault(shown.Check, Array.Empty<ProblemRow>()).Count > 1
            ? new UiRect(textX, fixY, MathF.Min(buttonWidth, Theme.Px(260f)), Theme.ControlHeight)
            : default);
        // Go To appears only for issues with a task, one row further down when Fix All was placed.
        _goTo.Place(context, _shown?.Task is null ? default
            : new UiRect(textX, fixY + (_fixAll.Bounds.Height > 0 ? Theme.ControlHeight + Theme.Px(4f) : 0f), Theme.Px(120f), Theme.ControlHeight));
    }

    protected override void OnDrawOverlay(UiPainter painter)
    {
        var pad = Theme.Px(8f);
        // The summary counts the whole report, so problems hidden by the toggles still appear in
        // it. For example, 2 errors among 5 issues gives "2 error(s), 3 warning(s)".
        var errors = _issues.Count(i => i.Severity == IssueSeverity.Error);
        var summary = _workspace.Document is null ? "No mission open"
            : _issues.Count == 0 ? "No problems found"
            : string.Create(CultureInfo.InvariantCulture, $"{errors} error(s), {_issues.Count - errors} warning(s)");
        EditorDraw.Label(painter, Theme, summary,
            new UiRect(Bounds.X + pad, Bounds.Y + Theme.Px(5f), Theme.Px(260f), Theme.ControlHeight),
            _issues.Count == 0 ? Theme.TextDisabled : Theme.Text, _issues.Count > 0);

        // Same 58% split as `ArrangeContent`, so the divider lines up with the tree's right edge.
        var split = Bounds.X + MathF.Round(Bounds.Width * 0.58f);
        painter.FillRect(new UiRect(split, Bounds.Y + Bar, Theme.Hairline, Bounds.Height - Bar),
            Theme.Border, UiBlend.Opaque);

        var textX = split + Theme.Px(12f);
        var textWidth = Bounds.Right - textX - Theme.Px(12f);
        var y = Bounds.Y + Bar + Theme.Px(6f);
        // A group row or no selection leaves `_shown` null, and only the prompt is drawn.
        if (_shown is not { } issue)
        {
            EditorDraw.Label(painter, Theme, _issues.Count == 0 ? string.Empty
                : "Select a problem to see what it means and how to fix it.",
                new UiRect(textX, y, textWidth, Theme.RowHeight), Theme.TextDisabled, false);
            return;
        }

        EditorDraw.Label(painter, Theme, issue.Severity == IssueSeverity.Error ? "Error" : "Warning",
            new UiRect(textX, y, textWidth, Theme.RowHeight),
            issue.Severity == IssueSeverity.Error ? Theme.Error : Theme.Warning, true);
        y += Theme.RowHeight;
        EditorDraw.Label(painter, Theme, issue.Message, new UiRect(textX, y, textWidth, Theme.RowHeight), Theme.Text, false);
        y += Theme.RowHeight;
        if (issue.Task is { } task)
        {
            EditorDraw.Label(painter, Theme, $"{TaskPresentation.Name(task)}  •  {task.TypeName}",
                new UiRect(textX, y, textWidth, Theme.RowHeight), Theme.TextMuted, false);
        }
        // The row advances even with no task, keeping the explanation at the same height the fix
        // buttons are laid out below.
        y += Theme.RowHeight;
        // The explanation is looked up by check name among the validator's checks, and is empty if
        // none matches.
        var explanation = MissionValidator.Checks.FirstOrDefault(c => c.Name == issue.Check)?.Explanation ?? string.Empty;
        EditorDraw.Label(painter, Theme, explanation, new UiRect(textX, y, textWidth, Theme.RowHeight), Theme.TextDisabled, false);
        if (issue.Fixes.Count == 0)
        {
            // Drawn where the fix buttons would stand, since there are none in this case.
            EditorDraw.Label(painter, Theme, "No automatic fix: go to it and change it by hand.",
                new UiRect(textX, y + Theme.RowHeight + Theme.Px(10f), textWidth, Theme.RowHeight), Theme.TextDisabled, false);
        }
    }

    private void Refresh()
    {
        if (!_stale) return;
        _stale = false;
        // With no document open the report is empty rather than validated.
        _issues = _workspace.Document is null ? Array.Empty<MissionIssue>()
            : MissionValidator.Validate(_workspace.Document, _facts);
        Group();
    }

    private void Group()
    {
        // The toggles only filter what the tree shows; `_issues` keeps every problem.
        var visible = _issues.Where(i => i.Severity == IssueSeverity.Error ? _errors.IsChecked : _warnings.IsChecked);
        _byCheck = visible.GroupBy(i => i.Check).ToDictionary(
            g => g.Key,
            g =>
            {
                var rows = new List<ProblemRow>();
                rows.AddRange(g.Select(i => new ProblemRow(g.Key, i)));
                return rows as IReadOnlyList<ProblemRow>;
            });
        // One group row per check that still has visible issues. Each is expanded so its problems
        // show at once.
        _groups = new List<ProblemRow>(_byCheck.Keys.Select(check => new ProblemRow(check, null)));
        foreach (var group in _groups) _list.SetExpanded(group, true);
        // Drops group rows from the selection, and keeps issue rows only when their issue is in
        // the new report.
        _selection.Prune(row => row.Issue is not null && _issues.Contains(row.Issue));
        _list.Invalidate();
        Rebuild();
    }

    private void Rebuild()
    {
        // Old fix buttons are removed before new ones are made, so each fix button belongs to the
        // shown issue. The first fix is styled as primary.
        _shown = _selection.Primary?.Issue;
        foreach (var button in _fixes) RemoveChild(button);
        _fixes.Clear();
        foreach (var fix in _shown?.Fixes ?? Array.Empty<IssueFix>())
        {
            var button = new Button(Theme, fix.Label, KitIcon.Confirmations)
            {
                Style = _fixes.Count == 0 ? ButtonStyle.Primary : ButtonStyle.Standard,
            };
            button.Clicked += () => Apply(fix);
            AddChild(button);
            _fixes.Add(button);
        }
    }

    private void Apply(IssueFix fix)
    {
        var command = fix.Make();
        // A fix that yields no command does nothing and leaves the report as it was.
        if (command is null) return;
        _workspace.Execute(command);
        _stale = true;
    }

    private void FixAll()
    {
        if (_shown is not { } issue) return;
        // Takes the first fix of each visible issue under the same check and drops fixes that
        // yield no command. Three commands, for example, become one undo step labelled "Fix 3
        // <check> Problem(s)".
        var commands = _byCheck.GetValueOrDefault(issue.Check, Array.Empty<ProblemRow>())
            .Select(row => row.Issue is { Fixes.Count: > 0 } i ? i.Fixes[0].Make() : null)
            .OfType<IEditorCommand>().ToArray();
        if (commands.Length == 0) return;
        _workspace.Execute(new CompositeCommand($"Fix {commands.Length} {issue.Check} Problem(s)", commands));
        _stale = true;
    }

    private void GoToIssue(MissionIssue? issue)
    {
        // Only issues tied to a task can be navigated. The workspace selection is set before
        // `GoTo` is raised.
        if (issue?.Task is not { } task) return;
        _workspace.Selection.Set(task);
        GoTo?.Invoke(task);
    }
}
