/*
 * Edits a condition string in one of two ways: as a tree of widget rows, or as script text in a
 * code box. It also shows whether the condition holds against the live script variables. Text
 * comes from the get delegate and is parsed into a ConditionGroup tree. Rebuild then discards
 * every row widget and makes one Row per node, depth first. Each row edit goes through Change,
 * which mutates the tree, prints it back, and pushes the text out through set. Code edits go
 * through CommitCode, which keeps only text that parses.
 */
using FentaTec.Core.Graphics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Runtime;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>A check's condition, as the tests it makes and how they compose.</summary>
/// <remarks>
/// One row per test — <c>AlarmControl.m_State == 1.0</c> — with any scripted check kept beside
/// the built ones. It shows whether each condition holds in the loaded game.
/// </remarks>
internal sealed class ConditionEditor : EditorElement
{
    readonly IEditorHost _host;
    readonly Func<string> _get;
    readonly Action<string> _set;
    readonly Action<string> _goTo;
    readonly Action _relayout;
    readonly Button _modeButton;
    readonly CodeEditor _code;
    readonly List<Row> _rows = [];

    /// <summary>
    /// The parsed tree. Rows capture its nodes, so row edits mutate it in place until Load or
    /// CommitCode replaces it.
    /// </summary>
    ConditionGroup _root = new();
    /// <summary>
    /// Message from the last failed parse, or null. While it is set, the toggle cannot leave code
    /// mode.
    /// </summary>
    string? _error;
    bool _codeMode;

    /// <summary>
    /// The text most recently loaded or written out. Load compares against it to skip reloads, and
    /// entering code mode copies it into the code box.
    /// </summary>
    string _shownText = string.Empty;

    public ConditionEditor(
        EditorTheme theme, IEditorHost host,
        Func<string> get, Action<string> set, Action<string> goTo, Action relayout)
        : base(theme)
    {
        _host = host;
        _get = get;
        _set = set;
        _goTo = goTo;
        _relayout = relayout;

        _modeButton = new Button(theme, "Code", KitIcon.None)
        {
            Style = ButtonStyle.Flat, IsToggle = true,
            Tooltip = "Edit the condition as script code",
        };
        _modeButton.Clicked += () =>
        {
            // Edits made with the rows are carried into the code box on entering code mode.
            if (!_codeMode)
            {
                _code.Text = _shownText;
            }
            // With a parse error pending, the editor stays in code mode. For example, with
            // _codeMode true and _error set, !true || true gives true, because rows cannot show
            // text that does not parse.
            _codeMode = !_codeMode || _error is not null;
            Rebuild();
            _relayout();
        };
        _code = new CodeEditor(theme) { Highlight = line => QscHighlighter.Line(theme, line) };
        // Runs on every keystroke, not only when the box loses focus.
        _code.TextChanged += CommitCode;

        AddChild(_modeButton);
        AddChild(_code);
        // With announce false, the early return for unchanged text is skipped and no relayout is
        // requested during construction.
        Load(announce: false);
    }

    /// <summary>The lines the control needs below its heading.</summary>
    public int Lines => 1 + (_codeMode
        ? Math.Clamp(_code.LineCount + 1, 3, 10)
        : Math.Max(1, _rows.Sum(r => r.Lines.Count)));

    public void Refresh() => Load(announce: true);

    void Load(bool announce)
    {
        var text = _get();
        // Nothing about this changed, so the rows stay as they are.
        if (announce && text == _shownText)
        {
            return;
        }
        _shownText = text;
        var parsed = ConditionModel.TryParse(text, out _root, out _error);

        // A failed parse forces code mode. Because of |=, a successful parse never turns code mode
        // off here.
        _codeMode |= !parsed;
        // Text is not replaced while the user is typing in the code box.
        if (_code.Text != text && !_code.IsFocusWithin)
        {
            _code.Text = text;
        }

        // Lines is one heading line plus either the code's line count + 1 clamped to 3..10 (a
        // 12-line script gives 13, so 10) or the rows' total line count, at least 1.
        var before = Lines;
        Rebuild();
        if (Lines != before && announce)
        {
            _relayout();
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var row = Theme.RowHeight + Theme.Px(4);
        var controlH = Theme.ControlHeight;

        // The mode button takes the top-right 52 px, and everything else starts one row lower.
        _modeButton.Place(context, new UiRect(contentRect.Right - Theme.Px(52), contentRect.Y, Theme.Px(52), controlH));
        var below = UiRect.FromEdges(contentRect.X, contentRect.Y + row, contentRect.Right, contentRect.Bottom);
        // In row mode the code box gets an empty rect.
        _code.Place(context, _codeMode ? below : default);
        if (_codeMode)
        {
            return;
        }

        var y = below.Y;
        var gap = Theme.Px(4);
        foreach (var entry in _rows)
        {
            entry.Top = y;
            // Each row's remove button sits in the rightmost 20 px of its first line.
            entry.Remove?.Place(context, new UiRect(below.Right - Theme.Px(20), y, Theme.Px(20), Theme.ControlHeight));

            for (var l = 0; l < entry.Lines.Count; l++)
            {
                var column = entry.Lines[l];
                // Each nesting level indents by 12 px, and continuation lines of a row indent a
                // further 38.
                var x = below.X + (entry.Depth * Theme.Px(12)) + (l > 0 ? Theme.Px(38) : 0);
                var trailing = below.Right - Theme.Px(38);   // room for the hold dot
                // Fixed widths plus the gaps between widgets. For a term's first line (36, -1.4,
                // 20, -1), this is px(36) + px(20) + 3 gaps, with fluid = 2.4.
                var reserved = column.Where(i => i.Width > 0).Sum(i => Theme.Px(i.Width)) + (gap * Math.Max(0, column.Count - 1));
                var fluid = column.Where(i => i.Width < 0).Sum(i => -i.Width);
                var stretch = MathF.Max(0, trailing - x - reserved);

                foreach (var (widget, width) in column)
                {
                    // A negative width takes its share of what is left.
                    var w = width > 0 ? Theme.Px(width) : stretch * (-width / MathF.Max(fluid, 0.001f));
                    widget.Place(context, new UiRect(x, y, MathF.Max(0, w), Theme.ControlHeight));
                    x += w + gap;
                }

                // y advances once per line, so a term with two lines takes two rows of height.
                y += row;
            }
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // The status text leaves 56 px free for the mode button.
        var read = new UiRect(Bounds.X, Bounds.Y, Bounds.Width - Theme.Px(56), Theme.ControlHeight);
        if (_error is not null)
        {
            EditorDraw.Label(painter, Theme, $"Not a condition: {_error}", read, Theme.Error);
        }
        else if (_root.Items.Count == 0)
        {
            EditorDraw.Label(painter, Theme, "No condition: always runs", read, Theme.TextMuted);
        }
        else
        {
            var state = Evaluate(_root);
            Dot(painter, new UiVec2(read.X + Theme.Px(6), read.Center.Y), state);
            EditorDraw.Label(
                painter, Theme,
                state switch { true => "True now", false => "False now", _ => "Not known until the level runs" },
                read with { X = read.X + Theme.Px(16) }, Theme.TextMuted);
        }

        if (_codeMode)
        {
            return;
        }

        foreach (var row in _rows)
        {
            // Group rows get no dot, and code rows always evaluate to null, so their dot is grey.
            if (row.Node is ConditionTerm or ConditionCode)
            {
                Dot(painter, new UiVec2(Bounds.Right - Theme.Px(30), row.Top + (Theme.ControlHeight * 0.5f)), Evaluate(row.Node));
            }
        }
    }

    void Dot(UiPainter painter, UiVec2 at, bool? state)
    {
        var color = state switch
        {
            true => Bgra32.FromRgb(90, 200, 120),
            false => Bgra32.FromRgb(200, 90, 80),
            null => Theme.TextDisabled,
        };
        painter.FillDot(at, Theme.Px(3.5f), color, UiBlend.Over);
    }

    /// <summary>
    /// Every widget is recreated from _root, so click handlers always capture the current nodes.
    /// The old ones are detached first so none are left as children.
    /// </summary>
    void Rebuild()
    {
        foreach (var row in _rows)
        {
            foreach (var (widget, _) in row.Lines.SelectMany(l => l))
            {
                RemoveChild(widget);
            }
            if (row.Remove is not null)
            {
                RemoveChild(row.Remove);
            }
        }
        _rows.Clear();
        _modeButton.IsChecked = _codeMode;

        if (_codeMode)
        {
            return;
        }
        AddGroup(_root, parent: null, depth: 0);
    }

    /// <summary>
    /// The root group is called with a null parent, so it has no "not" toggle and no remove button.
    /// </summary>
    void AddGroup(ConditionGroup group, ConditionGroup? parent, int depth)
    {
        var row = new Row(group, depth);
        var join = new Button(Theme, group.Any ? "Any of these" : "All of these", KitIcon.None)
        {
            Tooltip = "Click to switch between every test below holding, and any one of them",
        };
        join.Clicked += () => Change(() => group.Any = !group.Any);

        if (parent is not null)
        {
            // A group negates as a whole.
            row.Add(Not(group), width: 36);
        }
        row.Add(join, width: -1f);

        var add = new Button(Theme, string.Empty, KitIcon.Plus)
        {
            Style = ButtonStyle.Flat, Tooltip = "Add a test of a task's field",
        };
        // A new term starts on the subject's first known field, or "isRun" when none is bound.
        add.Clicked += () => PickSubject(subject => Change(() => group.Items.Add(new ConditionTerm
        {
            Subject = subject,
            Field = FieldsOf(subject).FirstOrDefault() ?? "isRun",
        })));
        var nest = new Button(Theme, "( )", KitIcon.None)
        {
            Style = ButtonStyle.Flat, Tooltip = "Add a group of tests joined their own way",
        };
        // A nested group starts with the opposite join, so inside "All of these" it becomes "Any
        // of these".
        nest.Clicked += () => Change(() => group.Items.Add(new ConditionGroup { Any = !group.Any }));
        row.Add(add, width: 24);
        row.Add(nest, width: 30);

        if (parent is not null)
        {
            row.Remove = RemoveButton(() => parent.Items.Remove(group));
        }
        // Keeping the group's row before recursing puts it ahead of its children in _rows, and
        // layout stacks rows in that order.
        Keep(row);

        foreach (var item in group.Items)
        {
            switch (item)
            {
                case ConditionGroup g: AddGroup(g, group, depth + 1); break;
                case ConditionTerm t: AddTerm(t, group, depth + 1); break;
                case ConditionCode c: AddCode(c, group, depth + 1); break;
            }
        }
    }

    void AddTerm(ConditionTerm term, ConditionGroup parent, int depth)
    {
        var row = new Row(term, depth);
        var subject = new Button(Theme, term.Subject, KitIcon.None)
        {
            Tooltip = "The task; click to pick another. Right of it, the field it is tested on.",
        };
        subject.Clicked += () => PickSubject(picked => Change(() =>
        {
            term.Subject = picked;
            // Changing the subject keeps the field if the new subject has it. Otherwise it takes
            // the first field, or keeps the old one when the subject lists none.
            if (!FieldsOf(picked).Contains(term.Field))
            {
                term.Field = FieldsOf(picked).FirstOrDefault() ?? term.Field;
            }
        }));

        // The current field is appended so the dropdown can still select it when no bound name
        // matches. Distinct drops it again if it was already listed.
        var fields = FieldsOf(term.Subject).Append(term.Field).Distinct(StringComparer.Ordinal).ToArray();
        var field = new Dropdown(Theme) { Options = fields, SelectedIndex = Array.IndexOf(fields, term.Field) };
        field.SelectionChanged += i => Change(() => term.Field = fields[i]);

        var names = new List<string> { "is true" };
        names.AddRange(ConditionModel.ComparisonOperators.Select(ConditionModel.Text));
        var comparison = names.ToArray();
        // Option 0 is "is true", so each operator sits one index past its place in
        // ComparisonOperators.
        var operation = new Dropdown(Theme) { Options = comparison, SelectedIndex = term.Compare is { } op ? 1 + ConditionModel.ComparisonOperators.ToList().IndexOf(op) : 0 };
        operation.SelectionChanged += i => Change(() =>
        {
            // Choosing "is true" clears both operator and value. Any operator keeps an existing
            // value or starts from integer 0. Passing false skips Rebuild, so the current widgets
            // stay in place.
            term.Compare = i == 0 ? null : ConditionModel.ComparisonOperators[i - 1];
            term.Value = i == 0 ? null : term.Value ?? new QscIntLiteral(0);
        }, false);

        var follow = new Button(Theme, string.Empty, KitIcon.ChevronRight)
        {
            Style = ButtonStyle.Flat, Tooltip = $"Select {term.Subject}",
        };
        follow.Clicked += () => _goTo(term.Subject);

        row.Add(Not(term), width: 36);
        row.Add(subject, width: -1.4f);
        row.Add(follow, width: 20);
        row.Add(field, width: -1f);
        row.NewLine();
        row.Add(operation, width: 64);

        if (term.Compare is not null)
        {
            var value = new TextField(Theme) { Text = term.Value is { } v ? QscPrinter.Print(v) : "0", Monospace = true, Validate = Parses };
            value.Committed += text => Change(() => term.Value = QscParser.ParseExpression(text));
            row.Add(value, width: -1f);
        }

        row.Remove = RemoveButton(() => parent.Items.Remove(term));
        Keep(row);
    }

    void AddCode(ConditionCode code, ConditionGroup parent, int depth)
    {
        var row = new Row(code, depth);
        var text = new TextField(Theme)
        {
            Text = QscPrinter.Print(code.Expression), Monospace = true, Validate = Parses,
            Tooltip = "An expression the builder keeps as written",
        };
        text.Committed += value => Change(() => code.Expression = QscParser.ParseExpression(value));

        row.Add(Not(code), width: 36);
        row.Add(text, width: -1f);
        row.Remove = RemoveButton(() => parent.Items.Remove(code));
        Keep(row);
    }

    Button Not(ConditionNode node)
    {
        var toggle = new Button(Theme, "not", KitIcon.None)
        {
            IsToggle = true, IsChecked = node.Negated,
            Tooltip = "Holds when this does not",
        };
        // Shared by groups, terms and code rows: the flag flips on whichever node was passed.
        toggle.Clicked += () => Change(() => node.Negated = !node.Negated);
        return toggle;
    }

    Button RemoveButton(Action remove)
    {
        var remove_ = new Button(Theme, string.Empty, KitIcon.Delete) { Style = ButtonStyle.Flat, Tooltip = "Remove" };
        remove_.Clicked += () => Change(remove);
        return remove_;
    }

    void Keep(Row row)
    {
        foreach (var (widget, _) in row.Lines.SelectMany(l => l))
        {
            AddChild(widget);
        }
        if (row.Remove is not null)
        {
            AddChild(row.Remove);
        }
        _rows.Add(row);
    }

    /// <summary>
    /// Every row edit follows this order: mutate the tree, print it, store the text, push it out.
    /// </summary>
    void Change(Action change, bool shape = true)
    {
        change();
        // _shownText is set before _set, so a Refresh carrying the same text returns early instead
        // of reparsing.
        _shownText = ConditionModel.Print(_root);
        _set(_shownText);
        if (shape)
        {
            var before = Lines;
            Rebuild();
            if (Lines != before)
            {
                _relayout();
            }
        }
    }

    void CommitCode()
    {
        var text = _code.Text;
        // A failed parse leaves _root and _shownText at their last good values, but _error is
        // overwritten either way.
        var parsed = ConditionModel.TryParse(text, out var root, out _error);
        _code.ErrorLine = parsed ? null : 0;
        if (parsed)
        {
            _root = root;
            _shownText = text;
            _set(text);
        }
    }

    void PickSubject(Action<string> picked)
    {
        // The palette needs the element tree's root; without one, picking does nothing.
        var root = Root;
        if (root is null)
        {
            return;
        }
        // "this" is always first. Each entry's detail lists up to four of its fields.
        var entries = Subjects().Prepend("this").Select(s => new PaletteEntry(s, () => picked(s)) { Detail = string.Join(", ", FieldsOf(s).Take(4)) }).ToArray();
        CommandPalette.Open(root, entries, "Pick a task by name: CutScene, AlarmControl, HumanSoldier…");
    }

    /// <summary>
    /// Subjects are bound names cut at their last dot: "AlarmControl.m_State" gives "AlarmControl",
    /// and "a.b.c" gives "a.b".
    /// </summary>
    IEnumerable<string> Subjects() =>
        _host.ScriptVariables.BoundNames.Where(n => n.Contains('.'))
            .Select(n => n[..n.LastIndexOf('.')])
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// "this" offers only isRun. Otherwise a field is whatever follows "subject.", so
    /// "AlarmControl.m_State" gives "m_State", and a bare "AlarmControl." is skipped by the length
    /// check.
    /// </summary>
    IEnumerable<string> FieldsOf(string subject) => subject == "this"
        ? ["isRun"]
        : _host.ScriptVariables.BoundNames
              .Where(n => n.Length > subject.Length + 1 && n.StartsWith(subject + ".", StringComparison.Ordinal))
              .Select(n => n[(subject.Length + 1)..])
              .Distinct(StringComparer.Ordinal);

    static bool Parses(string text)
    {
        try
        {
            QscParser.ParseExpression(text);
            return true;
        }
        catch (QscParseException)
        {
            return false;
        }
    }

    /// <summary>Whether a condition holds in the loaded game, when that can be said.</summary>
    bool? Evaluate(ConditionNode node)
    {
        // Three-valued logic. Any is true if any child is true, false if all are false, and
        // otherwise null; All mirrors it. An empty Any gives false, an empty All gives true, and
        // All of [true, null] gives null.
        var state = node switch
        {
            ConditionGroup g => g.Any
                ? g.Items.Select(Evaluate).Aggregate<bool?, bool?>(false, (a, b) => a is true || b is true ? true : a is null || b is null ? null : false)
                : g.Items.Select(Evaluate).Aggregate<bool?, bool?>(true, (a, b) => a is false || b is false ? false : a is null || b is null ? null : true),
            ConditionTerm term => Test(term),
            _ => null,
        };
        // Negation flips a known result and leaves an unknown one unknown.
        return node.Negated && state is { } s ? !s : state;
    }

    bool? Test(ConditionTerm term)
    {
        // Unknown when the symbol cannot be read or holds a non-number.
        if (!_host.ScriptVariables.TryRead(term.Symbol, out QvmValue value) || !value.IsNumber)
        {
            return null;
        }
        var number = value.Kind == QvmValueKind.Integer ? value.Integer : value.Number;
        if (term.Compare is not { } op)
        {
            // Without an operator, any non-zero value holds: 2.5 is true and 0 is false.
            return number != 0;
        }
        // Only integer and real literals can be compared; any other expression makes the test
        // unknown.
        var to = term.Value switch { QscIntLiteral i => i.Value, QscRealLiteral r => r.Value, _ => (double?)null };
        if (to is not { } t)
        {
            return null;
        }
        return op switch
        {
            QscBinaryOperator.Equal => number == t,
            QscBinaryOperator.NotEqual => number != t,
            QscBinaryOperator.Less => number < t,
            QscBinaryOperator.LessOrEqual => number <= t,
            QscBinaryOperator.Greater => number > t,
            _ => number >= t,
        };
    }

    /// <summary>A line of the rendered description and what it configures.</summary>
    sealed class Row(ConditionNode node, int depth)
    {
        public ConditionNode Node { get; } = node;
        public int Depth { get; } = depth;
        /// <summary>
        /// Starts with one empty line. Add appends to the last line and NewLine opens another. A
        /// positive width is fixed theme pixels; a negative one is a share of the leftover space.
        /// </summary>
        public List<List<(EditorElement Widget, float Width)>> Lines { get; } = [[]];
        public Button? Remove { get; set; }
        /// <summary>
        /// Set during arrange and read by OnDraw to place the row's dot.
        /// </summary>
        public float Top { get; set; }

        public void Add(EditorElement widget, float width) => Lines[^1].Add((widget, width));
        public void NewLine() => Lines.Add([]);
    }
}
