/*
 * Builds the inspector's property grid from whatever the mission workspace currently has selected,
 * refreshing it on each update. With no primary task, a details object supplied by the workspace
 * fills the grid. Otherwise OnUpdate polls a cheap revision number and the selection contents, and
 * calls Rebuild only when they change. Rebuild picks a row kind for each parameter from its
 * declared base type and the shape of its value. Every edit goes back through workspace commands,
 * combined into one composite when several tasks share the edit, and revert actions restore values
 * recorded in the workspace baseline.
 */
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Engine.Tasks;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

internal sealed class InspectorPanel : EditorElement
{
    private readonly MissionWorkspace _workspace;
    private readonly IEditorHost _host;
    private readonly PropertyGrid _grid;
    /// <summary>
    /// The task the grid was last built for; null while details are shown or nothing is selected.
    /// </summary>
    private MissionTask? _shown;
    /// <summary>
    /// -1 marks that no task grid is built. The condition and key editors set it to int.MinValue,
    /// which no ordinary revision equals, so the next OnUpdate rebuilds.
    /// </summary>
    private int _shownRevision = -1;
    /// <summary>
    /// A copy of the selection as last built, compared item by item so that swapping tasks without
    /// changing the count still triggers a rebuild.
    /// </summary>
    private MissionTask[] _shownSelection = [];
    /// <summary>
    /// Key of the details object currently in the grid; null while task rows are shown.
    /// </summary>
    private string? _shownDetails;
    private const string ConditionParameter = "Condition";

    public InspectorPanel(EditorTheme theme, MissionWorkspace workspace, IEditorHost host)
        : base(theme)
    {
        _workspace = workspace;
        _host = host;
        _grid = new PropertyGrid(theme);
        AddChild(_grid);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        _grid.Measure(context, available);
        // The panel claims the whole space offered rather than the grid's measured size.
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        _grid.Arrange(contentRect);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        // With no task selected, the workspace's node details fill the grid.
        var details = _workspace.Selection.Primary is null ? _workspace.Details : null;
        if (details is not null)
        {
            // The rows built from a details object are kept for as long as its Key stays the same.
            if (details.Key != _shownDetails)
            {
                // Clearing _shown guarantees the task comparison below fails once a task is
                // selected again.
                _shown = null;
                _shownDetails = details.Key;
                _grid.Clear();
                // Drops the previous task's revert-all action so it cannot fire while unrelated
                // details are shown.
                _grid.RevertAll = null;
                details.Build(_grid);
            }
            return;
        }

        // Leaving details mode forgets the built state, so the task grid is rebuilt from scratch.
        if (_shownDetails is not null)
        {
            _shownDetails = null;
            _shownRevision = -1;
            _shown = null;
            Rebuild();
        }

        // Parameters are polled rather than observed: edits reach this property
        // grid from the structure view, undo/redo and file replacement alike,
        // and a frame of latency is invisible while the grid carries keyboard
        // focus — rebuilding under a widget being typed into is not.
        var primary = _workspace.Selection.Primary;
        // Only structural changes need a rebuild, because rows read values through getters on each
        // refresh. For example, 5 parameters with 2 tasks selected give 5 * 4096 + 2 = 20482, and
        // no primary with 0 selected gives -4096.
        var revision = (primary?.Parameters.Count ?? -1) * 4096 + _workspace.Selection.Count;
        if (!ReferenceEquals(primary, _shown) || revision != _shownRevision
            || !_workspace.Selection.Items.SequenceEqual(_shownSelection))
        {
            _shown = primary;
            _shownRevision = revision;
            _shownSelection = _workspace.Selection.Items.ToArray();
            Rebuild();
        }
    }

    // The type of the task a TargetID parameter points at, or empty.
    private static string TargetType(MissionDocument document, MissionTask task)
    {
        // Both spellings of the parameter name are accepted.
        var target = task.FindParameter("TargetID") ?? task.FindParameter("Target ID");
        // Only a single argument that reads as an integer is followed. The first task whose id
        // matches supplies the type.
        if (target?.Arguments is [{ } argument]
            && ScriptValues.TryGetInteger(argument, out var targetId)
            && document.EnumerateTasks().FirstOrDefault(t => t.Id == targetId) is { } found)
        {
            return found.TypeName;
        }
        return string.Empty;
    }

    // A script name is the task's type and id joined by an underscore.
    private void SelectByScriptName(string name)
    {
        // Splitting at the last underscore lets type names contain underscores: "Gun_Turret_12"
        // gives type "Gun_Turret" and id 12. A result of 0 or -1 rejects a leading underscore or
        // no underscore at all.
        var underscore = name.LastIndexOf('_');
        var document = _workspace.Document;
        if (document is null || underscore <= 0
            || !int.TryParse(name.AsSpan(underscore + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            return;
        }

        var type = name.Substring(0, underscore);
        // Id and type must both match, so a stale name whose id now belongs to another type
        // selects nothing.
        var task = document.EnumerateTasks().FirstOrDefault(t => t.Id == id && t.TypeName == type);
        if (task is not null)
        {
            // Replacing the selection is enough; the next OnUpdate notices it and rebuilds the
            // grid.
            _workspace.Selection.Set([task]);
        }
    }

    private static double[]? Numbers(MissionParameter parameter)
        => parameter.TryGetNumbers(out var numbers) ? numbers : null;

    private void Rebuild()
    {
        // Each rebuild starts empty with no revert-all action. Only the single-task path installs
        // one again.
        _grid.Clear();
        _grid.RevertAll = null;
        var task = _shown;
        var document = _workspace.Document;
        if (task is null || document is null)
        {
            _grid.EmptyText = "Nothing selected";
            return;
        }

        var selected = _workspace.Selection.Items.ToArray();
        if (selected.Length > 1)
        {
            // One value can be typed into every task selected at once, provided
            // the tasks share a type. Positions are left out.
            if (selected.Any(other => other.TypeName != task.TypeName)
                || task.UnnamedArguments is not null)
            {
                _grid.EmptyText = $"{selected.Length} objects of different types selected";
                return;
            }

            _grid.Section($"{selected.Length} × {task.TypeName}");
            // The parameter list of the primary task drives the rows. Each row then reads and
            // writes that parameter on every selected task.
            foreach (var parameter in task.Parameters.Where(p => p.Declaration.Type != ScriptParamType.ObjectPos))
            {
                AddParameter(document, selected, parameter);
            }
            return;
        }

        _grid.Section(task.TypeName);
        _grid.Text("Name", () => task.Label,
            label => _workspace.Execute(new SetIdentityCommand(document, task, label, task.Id)));

        var id = _grid.Number("Id", () => task.Id, (value, final) =>
        {
            // Only the final commit of a changed value is executed, so dragging does not issue a
            // command per step. The cast truncates, for example 12.7 becomes 12.
            if (final && (int)value != task.Id)
            {
                _workspace.Execute(new SetIdentityCommand(document, task, task.Label, (int)value));
            }
        }, "The task's slot in the 4096-entry id table; -1 for none. Scripts find tasks by it.");
        id.Decimals = 0;
        id.Minimum = -1;
        id.Maximum = 4095;

        var unnamed = task.UnnamedArguments;
        // Tasks with unnamed arguments get one printed list and no parameter rows or revert-all
        // action.
        if (unnamed is not null && unnamed.Count > 0)
        {
            _grid.Section("Values");
            _grid.Text("Arguments", () => string.Join(", ", unnamed.Select(QscPrinter.Print)),
                tooltip: "This task's type is not declared by the mission script, so its values are kept exactly as written.");
            return;
        }

        if (task.Parameters.Count > 0)
        {
            _grid.Section("Parameters");
        }

        foreach (var parameter in task.Parameters)
        {
            AddParameter(document, [task], parameter);
        }

        // The collection expression runs when revert-all is invoked, so it picks up the modified
        // parameters at that moment, not at build time.
        _grid.RevertAll = () => Revert(document, task, [.. _workspace.Baseline.ModifiedParameters(task)]);
    }

    // Restoring a whole group of values is one step of history, not one per
    // parameter: reverting a task edited over ten fields is one gesture.
    private void Revert(MissionDocument document, MissionTask task,
        IReadOnlyList<string> parameters)
    {
        var commands = new List<IEditorCommand>();
        foreach (var name in parameters)
        {
            // Parameters with no recorded original are skipped. If none remain, nothing is
            // executed.
            if (_workspace.Baseline.Original(task, name) is { } original)
            {
                commands.Add(new SetParameterCommand(document, task, name, original.ToArray()));
            }
        }
        if (commands.Count > 0)
        {
            // A single command is executed as it is, without a one-item composite. BreakMerge
            // afterwards keeps the next edit from joining the revert step, as in SetNumbers.
            _workspace.Execute(commands.Count == 1 ? commands[0]
                : new CompositeCommand($"Revert {TaskPresentation.Name(task)}", commands));
            _workspace.History.BreakMerge();
        }
    }

    private void AddParameter(MissionDocument document, IReadOnlyList<MissionTask> tasks,
        MissionParameter parameter)
    {
        AddParameterRow(document, tasks, parameter);

        // Revert is offered for this parameter whenever any selected task's
        // value for it differs from the file it was opened from.
        var name = parameter.Name;
        if (tasks.Count > 1)
        {
            // A row is mixed when the tasks' printed arguments differ. A task lacking the
            // parameter prints as an empty string.
            _grid.Mixed(() => tasks
                .Select(t => t.FindParameter(name) is { } found
                    ? string.Join(",", found.Arguments.Select(QscPrinter.Print))
                    : "")
                .Distinct().Count() > 1);
        }
        _grid.Revertible(
            () => tasks.Any(t => _workspace.Baseline.IsModified(t, name)),
            () =>
            {
                // Unlike edits, a per-row revert over several tasks runs one Revert, and so one
                // history step, per task.
                foreach (var task in tasks)
                {
                    Revert(document, task, [name]);
                }
            });
    }

    // One undo step however many tasks were edited.
    private void Execute(IReadOnlyList<MissionTask> tasks,
        Func<MissionTask, IEditorCommand> make)
    {
        // With several tasks, make runs once for the first task just to name the composite, then
        // again for every task including the first.
        _workspace.Execute(tasks.Count == 1 ? make(tasks[0])
            : new CompositeCommand(make(tasks[0]).Name, tasks.Select(make).ToArray()));
    }

    private void AddParameterRow(MissionDocument document, IReadOnlyList<MissionTask> tasks,
        MissionParameter parameter)
    {
        var name = parameter.Name;
        var tooltip = parameter.Declaration.TypeName + " parameter '" + name + "'";
        // Undeclared or None types give null. Null matches no case in either switch and falls
        // through to the text rows.
        var type = parameter.Declaration.Type is { } declaredType and not ScriptParamType.None
            ? ScriptParamTypeInfo.GetBaseType(declaredType) : (ScriptParamType?)null;

        // A value is only treated as numeric when it really is one: a script
        // symbol is not a number, and must stay an editable expression.
        var numeric = Numbers(parameter) is not null;

        void SetNumbers(double[] values, bool final)
        {
            Execute(tasks, each => SetParameterCommand.Numbers(document, each, name, values));
            if (final)
            {
                _workspace.History.BreakMerge();
            }
        }

        switch (type)
        {
            // Stored world units are shown in metres and converted back on write. Missing numbers
            // appear as zeros.
            case ScriptParamType.Real64x3 when numeric && parameter.Declaration.Type == ScriptParamType.ObjectPos:
            {
                // A position is stored in world units and edited in metres.
                foreach (var axis in _grid.Vector(name,
                    () => (Numbers(parameter) ?? new double[3]).Select(WorldUnits.ToMetres).ToArray(),
                    (metres, final) => SetNumbers(metres.Select(WorldUnits.FromMetres).ToArray(), final),
                    null, tooltip + " (metres)")
                    .Fields)
                {
                    axis.Step = 0.01;
                    axis.Decimals = 3;
                }
                return;
            }
            case ScriptParamType.Quat32 when numeric:
            {
                // Euler angles, for which degrees are the only comprehensible
                // unit, converted at this narrow point only.
                foreach (var axis in _grid.Vector(name,
                    () => (Numbers(parameter) ?? new double[3]).Select(r => r * (180 / Math.PI)).ToArray(),
                    (degrees, final) => SetNumbers(degrees.Select(d => d * (Math.PI / 180)).ToArray(), final),
                null, tooltip + " (degrees about X, Y and Z)")
                    .Fields)
                {
                    axis.Step = 0.5;
                    axis.Decimals = 2;
                }
                return;
            }
            case ScriptParamType.Real32x3 when numeric:
            case ScriptParamType.Real64x3 when numeric:
            case ScriptParamType.Real32x9 when numeric:
            {
                // Colours get R, G and B labels and a finer step than other vectors.
                var isColor = parameter.Declaration.Type == ScriptParamType.Rgb;
                foreach (var axis in _grid.Vector(name,
                    () => Numbers(parameter) ?? new double[3],
                    SetNumbers,
                    isColor ? ColorLabels : null, tooltip)
                    .Fields)
                {
                    axis.Step = isColor ? 0.005 : 0.01;
                }
                return;
            }
            case ScriptParamType.Real32 when numeric:
            case ScriptParamType.Angle when numeric:
                // A missing value shows as 0.
                _grid.Number(name, () => (Numbers(parameter) ?? [0])[0],
                    (value, final) => SetNumbers([value], final), tooltip);
                return;
            case ScriptParamType.Int32 when numeric:
            case ScriptParamType.Int16 when numeric:
                _grid.Number(name, () => (Numbers(parameter) ?? [0])[0],
                    (value, final) => SetNumbers([value], final), tooltip).Decimals = 0;
                return;
            // The checkbox only appears when the first argument reads as a bool. A true or false
            // choice is written back as the number 1 or 0.
            case ScriptParamType.Bool8 when ScriptValues.TryGetBool(parameter.Arguments[0], out _):
                _grid.Bool(name, () => ScriptValues.TryGetBool(parameter.Arguments[0], out var b) && b,
                    value => Execute(tasks, each =>
                        SetParameterCommand.Numbers(document, each, name, [value ? 1 : 0])), tooltip);
                return;
        }

        // The condition editor handles one task whose Condition is a single string literal. Its
        // last callback forces the next OnUpdate to rebuild.
        if (tasks.Count == 1 && name == ConditionParameter
            && parameter.Arguments is [QscStringLiteral])
        {
            var editor = new ConditionEditor(Theme, _host,
                () => parameter.Arguments[0] is QscStringLiteral current ? current.Value : "",
                text => Execute(tasks, each => new SetParameterCommand(document, each, name, [new QscStringLiteral(text)])),
                SelectByScriptName,
                () => _shownRevision = int.MinValue);
            _grid.Add(name, editor, editor.Refresh,
                tooltip + ": what must hold for it to run", editor.Lines);
            return;
        }

        // A parameter that holds a script gets a script editor rather than a
        // text box.
        if (tasks.Count == 1 && parameter.Arguments is [QscStringLiteral { Value: { } path }]
            && ScriptField.HoldsScript(path))
        {
            var script = new ScriptField(Theme,
                () => parameter.Arguments[0] is QscStringLiteral current ? current.Value : "",
                text => Execute(tasks, each => new SetParameterCommand(document, each, name,
                    [new QscStringLiteral(text)])));
            _grid.Add(name, script, script.Refresh,
                tooltip + ": script run by the task", script.Lines);
            return;
        }

        if (parameter.Declaration.Type is { } declared && ScriptParamTypeInfo.IsText(declared)
            && parameter.Arguments is [QscStringLiteral])
        {
            // A parameter with a known vocabulary gets a combo filled from the workspace values.
            // Other text parameters get a plain text box.
            if (ValuesOf(tasks[0].TypeName, name) is { } kind)
            {
                _grid.Combo(name,
                    () => parameter.Arguments[0] is QscStringLiteral literal ? literal.Value : "",
                    text => Execute(tasks, each => new SetParameterCommand(document, each, name, [new QscStringLiteral(text)])),
                    () => _workspace.Values.For(kind.Kind, kind.Argument), tooltip);
                return;
            }

            _grid.Text(name, () => parameter.Arguments[0] is QscStringLiteral literal ? literal.Value : "",
                text => Execute(tasks, each => new SetParameterCommand(document, each, name,
                    [new QscStringLiteral(text)])), tooltip);
            return;
        }

        switch (type)
        {
            case ScriptParamType.Graph when numeric && parameter.Arguments.Count == 3:
                // Only the middle of three numbers is editable here. It is rounded and kept at
                // least 1, so 2.6 writes 3 and 0 writes 1, while the other two numbers are
                // rewritten unchanged.
                _grid.Number("Node slots", () => (Numbers(parameter) ?? new double[3])[1],
                    (value, final) => SetNumbers(
                    [(Numbers(parameter) ?? new double[3])[0], Math.Max(1, Math.Round(value)), (Numbers(parameter) ?? new double[3])[2]], final),
                    tooltip + ": the nodes the graph has room for before it reads graphs/graph<id>.dat, which can grow it").Decimals = 0;
                return;
            case ScriptParamType.AnimData when tasks.Count == 1 && AnimDataEditor.Takes(parameter.Arguments):
            {
                // Key editing only applies to one task. TargetType is passed as a callback so that
                // it is looked up again each time the editor needs it.
                var task = tasks[0];
                var keys = new AnimDataEditor(Theme,
                    () => parameter.Arguments,
                    arguments => Execute(tasks, each => new SetParameterCommand(document, each, name, arguments)),
                    () => TargetType(document, task),
                    () => _shownRevision = int.MinValue);
                _grid.Add("Keys", keys, keys.Refresh,
                    tooltip + ": values set on the target's channels over time", keys.Lines);
                return;
            }
        }

        // This fallback prints every argument joined by commas.
        _grid.Text(name, () => string.Join(", ", parameter.Arguments.Select(QscPrinter.Print)),
            tooltip: tooltip);
    }

    private static readonly string[] ColorLabels = ["R", "G", "B"];

    // The vocabulary a text parameter's value is picked from, if it has one.
    private static (ValueKind Kind, string? Argument)? ValuesOf(string taskType, string parameter) => true switch
    {
        _ when parameter.Contains("Model", StringComparison.OrdinalIgnoreCase) => (ValueKind.Model, null),
        _ when parameter.Contains("Sound", StringComparison.OrdinalIgnoreCase) => (ValueKind.Sound, null),
        _ when parameter is "AI Type" => (ValueKind.Constant, "AITYPE_"),
        _ when parameter is "Weapon ID" => (ValueKind.Constant, "WEAPON_ID_"),
        _ when parameter is "ID" && taskType == "AmmoPickup" => (ValueKind.Constant, "AMMO_ID_"),
        _ when parameter is "ID" && taskType.StartsWith("Gun", StringComparison.Ordinal) => (ValueKind.Constant, "WEAPON_ID_"),
        _ when parameter is "Criteria" => (ValueKind.Constant, "CRITERIA_"),
        // Parameters that name a text resource entry.
        _ when parameter is "Text" && taskType == "StatusMessage" => (ValueKind.TextKey, null),
        _ when parameter.EndsWith("Text Resource", StringComparison.Ordinal) => (ValueKind.TextKey, null),
        _ when parameter is "Sprite" or "Texture File Name" => (ValueKind.Texture, null),
        _ => null,
    };
}
