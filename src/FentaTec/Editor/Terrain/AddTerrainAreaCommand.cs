using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Game.World;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Terrain;

/// <summary>
/// Adds a zone drawn in the viewport: its task goes into the mission tree, with the
/// declaration of its type when the mission has none yet, and the terrain grid holds the
/// area. Undo takes the task, the declaration it added, and the area from the grid.
/// </summary>
internal sealed class AddTerrainAreaCommand : IEditorCommand
{
    private readonly MissionDocument _document;
    private readonly IEditableTerrain _terrain;
    private readonly TerrainArea _area;
    private readonly MissionTask _task;
    private readonly TaskLocation _location;
    private readonly TaskDeclaration? _declaration;
    private bool _laid;

    public AddTerrainAreaCommand(MissionDocument document, IEditableTerrain terrain, TerrainArea area,
        MissionTask task, TaskLocation location, TaskDeclaration? declaration)
    {
        _document = document;
        _terrain = terrain;
        _area = area;
        _task = task;
        _location = location;
        _declaration = declaration;
        // The session has already laid the area in the grid when the command is built, so the
        // first Apply must not add it again.
        _laid = true;
    }

    /// <summary>Gets the task that stands for the area, for selection and the viewport map.</summary>
    public MissionTask Task => _task;

    public string Name => "Add Sculptable Area";

    /// <summary>Builds the command for an area the session has already laid in the grid.</summary>
    public static AddTerrainAreaCommand For(MissionDocument document, IEditableTerrain terrain, TerrainArea area)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(area);
        // The declaration the area's type needs when the mission has none.
        var typeName = area.TaskType;
        var parameters = new List<TaskParameterDeclaration>();
        parameters.AddRange(area.Declaration.Select(p => new TaskParameterDeclaration(p.Key, p.Value)));
        var declaration = new TaskDeclaration(typeName, parameters);

        return new AddTerrainAreaCommand(document, terrain, area,
            NewTask(document, area, document.Declarations.ContainsKey(area.TaskType)
                ? document.Declarations[area.TaskType]
                : declaration),
            Location(document, area.TaskType),
            document.Declarations.ContainsKey(area.TaskType) ? null : declaration);
    }

    private static MissionTask NewTask(MissionDocument document, TerrainArea area,
        TaskDeclaration declaration)
    {
        var task = new MissionTask(area.TaskType, string.Empty);
        // A throwaway declaration, so the task comes out with its declared parameters
        // rather than as an anonymous parameter list.
        var had = document.Declarations.ContainsKey(area.TaskType);
        // The declaration is swapped in only for a moment and then removed when it was new, so
        // building the task leaves the document's declarations as they were.
        document.Declarations[area.TaskType] = declaration;
        document.ApplyDeclaration(task);
        if (!had)
        {
            document.Declarations.Remove(area.TaskType);
        }

        // The area's own values replace the declared ones.
        foreach (var (name, value) in area.Values)
        {
            var parameter = task.FindParameter(name);
            if (parameter is not null)
            {
                parameter.Arguments.Clear();
                parameter.Arguments.Add(new QscIntLiteral(value));
            }
        }

        // The position is written in world units.
        var position = TaskPresentation.Position(task);
        if (position is not null)
        {
            Span<double> read = stackalloc double[3];
            read[0] = FentaTec.Core.Numerics.WorldUnits.FromMetres(area.PositionMetres.X);
            read[1] = FentaTec.Core.Numerics.WorldUnits.FromMetres(area.PositionMetres.Y);
            read[2] = FentaTec.Core.Numerics.WorldUnits.FromMetres(area.PositionMetres.Z);
            position.SetNumbers(read);
        }
        return task;
    }

    /// <summary>
    /// Where the new task goes: with the other tasks of its type, else at the end of the
    /// height map container, else at the end of the terrain modifiers container, else at
    /// the end of the trunk.
    /// </summary>
    private static TaskLocation Location(MissionDocument document, string type)
    {
        var sibling = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == type);
        // An existing sibling of the same type comes first. Container labels are matched by
        // substring, ignoring case, with and without the space.
        var container = sibling?.Parent ?? FindContainer(document, "heightmap", "height map")
            ?? FindContainer(document, "terrainmodifiers", "terrain modifiers");
        return container is not null
            ? new TaskLocation(container, container.Children.Count)
            : new TaskLocation(null, document.Statements.Count);
    }

    private static MissionTask? FindContainer(MissionDocument document, params string[] names) =>
        document.EnumerateTasks().FirstOrDefault(t =>
            t.TypeName == "Container"
                && names.Any(n => t.Label.Contains(n, StringComparison.OrdinalIgnoreCase)));

    public void Apply()
    {
        if (!_laid)
        {
            // The area is re-laid from its position and id after an Undo, so a redo brings back
            // the same area.
            _terrain.AddArea(_area.PositionMetres, _area.Id);
            _laid = true;
        }
        if (_declaration is not null)
        {
            // The declaration must come before the insert, so the task is declared when it enters
            // the tree.
            _document.Declare(_declaration);
        }
        _document.Insert(_task, _location);
    }

    public void Undo()
    {
        // Undo runs in the reverse order of Apply: the task is removed before its declaration.
        _document.Remove(_task);
        if (_declaration is not null)
        {
            _document.Undeclare(_declaration.TypeName);
        }
        _terrain.RemoveArea(_area);
        _laid = false;
    }
}
