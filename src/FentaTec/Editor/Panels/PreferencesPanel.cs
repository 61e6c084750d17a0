/*
 * Shows the editor's settings as rows of a property grid, filled on the first update that finds
 * the grid empty. Each row pairs a getter and a setter: most read and write editor console
 * variables, while camera speed goes through the host's current camera. Shortcut rows come from
 * the action table. Each rebind saves the whole binding set into the key-bindings variable and
 * warns through the notify callback when another action already uses the chord. Reverting
 * everything resets the table and clears that saved variable.
 */
using FentaTec.Host.Editor;
using FentaTec.Presentation.Cameras;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>The editor's preferences: look, scene view behaviour and key shortcuts, held in a property grid.</summary>
internal sealed class PreferencesPanel : EditorElement
{
    /// <summary>
    /// Index 0 is the dark theme and index 1 the light one; the theme row turns this index into the
    /// light-theme flag.
    /// </summary>
    private static readonly string[] Themes = ["Dark", "Light"];

    private readonly PropertyGrid _grid;
    private readonly ActionTable _actions;
    private readonly IEditorHost _host;
    /// <summary>
    /// The flag is true for the shortcut-clash warning and false for the plain message after
    /// reverting every shortcut.
    /// </summary>
    private readonly Action<string, bool> _notify;

    /// <summary>Creates the panel and its property grid.</summary>
    public PreferencesPanel(EditorTheme theme, ActionTable actions, IEditorHost host, Action<string, bool> notify)
        : base(theme)
    {
        _actions = actions;
        _host = host;
        _notify = notify;

        _grid = new PropertyGrid(theme);
        AddChild(_grid);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        // The rows are built here, during an update, rather than in the constructor. This happens
        // whenever the grid's count is zero, which is normally just the first update.
        if (_grid.Count == 0)
            Build();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        _grid.Measure(context, available);
        // Returns the whole available size rather than the grid's measured size, so the panel
        // always fills the space it is offered.
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect) => _grid.Arrange(contentRect);

    private void Build()
    {
        _grid.Section("General");
        // The getter gives 1 when the light-theme flag is set; the setter sets the flag only for
        // choice 1, so any other index means dark.
        _grid.Choice("Theme",
            Themes,
            () => EditorCVars.LightTheme.Value ? 1 : 0,
            choice => EditorCVars.LightTheme.Value = choice == 1);

        // The setter ignores its second argument and narrows the double to float, which is how
        // every number row below writes its value.
        var interfaceSize = _grid.Number("Interface Size",
                () => EditorCVars.UiScale.Value,
                (value, _) => EditorCVars.UiScale.Value = (float)value,
                "0 sizes the editor from the screen; otherwise a multiple of its normal size.");
        // The minimum is 0 rather than a positive scale because 0 has its own meaning: size from
        // the screen.
        interfaceSize.Minimum = 0;
        interfaceSize.Maximum = 2.5; interfaceSize.Step = 0.05; interfaceSize.Decimals = 2;

        _grid.Section("Scene View");
        var cameraSpeed = _grid.Number("Camera Speed",
                () => _host.Camera?.Speed ?? 0,
                (value, _) =>
                {
                    // With no camera the row reads 0 and edits are dropped. The clamp repeats the
                    // row's limits, so a value of 500 is stored as 400.
                    if (_host.Camera is { } camera) camera.Speed = (float)Math.Clamp(value, 0.5, 400.0);
                },
                "Metres a second while flying (right mouse and W A S D); the wheel changes it while flying.");
        cameraSpeed.Minimum = 0.5;
        cameraSpeed.Maximum = 400; cameraSpeed.Decimals = 1;
        var sensitivity = _grid.Number("Mouse Sensitivity",
                () => EditorCVars.MouseSensitivity.Value,
                (value, _) => EditorCVars.MouseSensitivity.Value = (float)value,
                "How fast the mouse turns the camera, as a multiple of the normal rate.");
        sensitivity.Minimum = 0.1;
        sensitivity.Maximum = 5.0; sensitivity.Step = 0.05; sensitivity.Decimals = 2;
        var smoothing = _grid.Number("Camera Smoothing",
                () => EditorCVars.CameraSmoothing.Value,
                (value, _) => EditorCVars.CameraSmoothing.Value = (float)value,
                "Seconds the camera takes to catch up when flying; 0 moves it at once.");
        smoothing.Minimum = 0;
        smoothing.Maximum = 0.5; smoothing.Step = 0.01; smoothing.Decimals = 2;
        _grid.Bool("Invert Pan",
            () => EditorCVars.InvertPan.Value,
            value => EditorCVars.InvertPan.Value = value,
            "Middle-button panning moves the view the way the mouse goes, rather than dragging the world.");
        var gizmoSize = _grid.Number("Gizmo Size",
                () => EditorCVars.GizmoScale.Value,
                (value, _) => EditorCVars.GizmoScale.Value = (float)value,
                "How large the move and rotate gizmos are drawn.");
        gizmoSize.Minimum = 0.5;
        gizmoSize.Maximum = 3.0; gizmoSize.Step = 0.05; gizmoSize.Decimals = 2;
        var gridStep = _grid.Number("Grid Step",
                () => EditorCVars.GridStep.Value,
                (value, _) => EditorCVars.GridStep.Value = (float)value,
                "Metres: what moving snaps to, and the viewport grid's spacing.");
        // One sixteenth is 0.0625, so four decimals are needed to show the step and the minimum
        // exactly.
        gridStep.Minimum = 1.0 / 16.0;
        gridStep.Maximum = 64.0; gridStep.Step = 1.0 / 16.0; gridStep.Decimals = 4;
        var angleStep = _grid.Number("Angle Step",
                () => EditorCVars.AngleStep.Value,
                (value, _) => EditorCVars.AngleStep.Value = (float)value,
                "Degrees: what turning snaps to.");
        angleStep.Minimum = 1;
        angleStep.Maximum = 90; angleStep.Decimals = 1;
        _grid.Bool("Snap to Grid",
            () => EditorCVars.GridSnap.Value,
            value => EditorCVars.GridSnap.Value = value);
        _grid.Bool("Snap Angles",
            () => EditorCVars.AngleSnap.Value,
            value => EditorCVars.AngleSnap.Value = value);
        _grid.Bool("Local Space",
            () => EditorCVars.LocalSpace.Value,
            value => EditorCVars.LocalSpace.Value = value);
        _grid.Bool("Show Grid",
            () => EditorCVars.ShowGrid.Value,
            value => EditorCVars.ShowGrid.Value = value);
        _grid.Bool("Show Gizmos",
            () => EditorCVars.ShowGizmos.Value,
            value => EditorCVars.ShowGizmos.Value = value);
        _grid.Bool("Move Contents With Objects",
            () => EditorCVars.MoveContents.Value,
            value => EditorCVars.MoveContents.Value = value);

        // One row per shortcut, grouped by category; each row captures a chord and can go back to the default.
        foreach (var category in _actions.All.Where(a => a.Category.Length > 0 && a.Id != "edit.redo-alt").GroupBy(a => a.Category).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            _grid.Section("Keys: " + category.Key);

            foreach (var action in category.OrderBy(a => a.Title, StringComparer.Ordinal))
            {
                var field = new KeyChordField(Theme)
                {
                    Tooltip = $"{action.Title}. Click, then press the keys.",
                };

                // Each handler captures its own action, so a chord typed into this field rebinds
                // only this action.
                field.Changed += chord => Rebind(action, chord);

                // The refresh callback rereads the live shortcut each time. It marks the field
                // modified whenever that shortcut differs from the table's default for the action.
                _grid.Add(action.Title, field, () =>
                {
                    field.Chord = action.Shortcut;
                    field.IsModified = action.Shortcut != _actions.DefaultShortcut(action.Id);
                });

                // Reverting a single row goes through the same rebind path as typing a chord, so
                // the saved bindings and any clash warning stay consistent.
                _grid.Revertible(() => action.Shortcut != _actions.DefaultShortcut(action.Id), () => Rebind(action, _actions.DefaultShortcut(action.Id)));
            }
        }

        _grid.RevertAll = () =>
        {
            _actions.ResetBindings();
            // An empty string is stored, so nothing is left of the earlier custom bindings in the
            // saved variable.
            EditorCVars.KeyBindings.Value = string.Empty;
            _notify("Every shortcut is back to its default.", false);
        };
    }

    /// <summary>Rebinds an action and says when the new chord is one another action already uses, naming that one.</summary>
    private void Rebind(EditorAction action, KeyChord? chord)
    {
        // The returned collection lists the other actions that already use this chord; it is empty
        // when there is no clash.
        var taken = _actions.Rebind(action.Id, chord);
        // The whole binding set is saved after every single change, not just this action's chord.
        EditorCVars.KeyBindings.Value = _actions.SaveBindings();

        if (taken.Count > 0)
            _notify($"{chord} is also {string.Join(", ", taken.Select(c => c.Title))}; whichever is listed first runs.", true);
    }
}
