/*
 * Collects the level's computer-map highlights once, at construction, and filters them each time
 * they are asked for. The constructor walks every descendant of the root task and keeps the
 * declared tasks of type "ComputerHilight" whose TaskID parses and resolves to a position. For
 * each one it stores the title resource, the sprite file name and the condition text. Visible
 * re-evaluates every stored condition on each call, so highlights follow changes in script
 * variables without the list being rebuilt.
 */
namespace FentaTec.Presentation.Igi1.World;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

internal sealed class ComputerHighlightCatalog : IComputerHighlightCatalogue
{
    private readonly LevelExpressionRuntime _expressions;
    private readonly List<Entry> _entries = [];
    public ComputerHighlightCatalog(GameTask root, ScriptVarRegistry variables,
        LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);
        _expressions = expressions ?? new LevelExpressionRuntime(variables);
        foreach (var task in root.Descendants())
        {
            // A highlight is dropped silently if its TaskID is missing, is not an integer, or
            // names a task with no position.
            if (task is not DeclaredTask declared ||
                !string.Equals(declared.Type.Name, "ComputerHilight", StringComparison.Ordinal) ||
                !int.TryParse(String(declared, "TaskID"), out var taskId) ||
                !TaskGeometry.TryFindPosition(root, taskId, out var position))
            {
                continue;
            }
            _entries.Add(new Entry(
                declared,
                position,
                String(declared, "Title text resource"),
                FileName(String(declared, "Click to select sprite")),
                String(declared, "Hilight")));
        }
    }

    public IEnumerable<ComputerMapHighlight> Visible()
    {
        foreach (var entry in _entries)
        {
            if (_expressions.EvaluateCondition(entry.Condition, true, entry.Task))
            {
                yield return new ComputerMapHighlight(entry.Position, entry.TitleResource, entry.Sprite);
            }
        }
    }

    /// <summary>
    /// Returns an empty string when the property is absent or holds something other than a string.
    /// </summary>
    private static string String(DeclaredTask task, string name) =>
        task.TryGetValue(name, out var value) && value is string text ? text : string.Empty;

    /// <summary>
    /// Keeps only the text after the last colon, so "a:b:icon.spr" gives "icon.spr". Text without a
    /// colon is returned unchanged.
    /// </summary>
    private static string FileName(string resource)
    {
        var separator = resource.LastIndexOf(':');
        return separator < 0 ? resource : resource[(separator + 1)..];
    }

    private sealed record Entry(DeclaredTask Task, Vector3d Position, string TitleResource, string Sprite,
        string Condition);
}
