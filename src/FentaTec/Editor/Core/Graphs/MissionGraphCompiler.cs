using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
///     One written-back input: the task, the expression it should hold, and which input it is.
/// </summary>
public sealed record ExpressionChange(MissionTask Task, string Parameter, string Text);

/// <summary>
///     Reads a <see cref="MissionGraph" /> back as the edits that would make a document hold it.
/// </summary>
/// <remarks>
///     The comparison has to be <em>canonical</em>: the graph writes an expression back in its own
///     spelling, and the same expression in another spelling is not a change.
/// </remarks>
public static class MissionGraphCompiler
{
    /// <summary>
    ///     Every input whose expression, written out, is not equal to the one the task holds.
    /// </summary>
    /// <remarks>
    ///     Only inputs that hold a single string expression are compared.
    /// </remarks>
    public static IReadOnlyList<ExpressionChange> Changes(MissionGraph graph, LevelExpressionDialect dialect)
    {
        ArgumentNullException.ThrowIfNull(graph);

        List<ExpressionChange> changes = [];

        foreach (TaskGraphNode task in graph.TaskNodes)
        {
            foreach (TaskPin pin in task.Definition.Inputs.Where(p => p.Role is { } role && TaskPinRoles.IsExpression(role)))
            {
                // Inputs in any other shape are left as they are; the graph has no expression to
                // write back for them.
                if (task.Task.FindParameter(pin.Name) is not { Arguments: [QscStringLiteral { Value: { } text }] })
                {
                    continue;
                }

                string written = ExpressionGraphWriter.Write(graph, task.Key, pin.Name);

                // Compared canonically under the task's own name, e.g. "EditVariable_7", so a
                // respelling of the same expression yields no change.
                if (!ExpressionCanonical.Same(text, written, $"{task.Task.TypeName}_{task.Task.Id}", dialect))
                {
                    changes.Add(new(task.Task, pin.Name, written));
                }
            }
        }

        return changes;
    }

    /// <summary>
    ///     The changes as one command, or nothing when there are none, which is what applying the
    ///     graph with nothing changed has to be.
    /// </summary>
    public static IEditorCommand? ToCommand(MissionDocument document, IReadOnlyList<ExpressionChange> changes, string name)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(changes);

        // Null instead of an empty composite, so applying an unchanged graph puts nothing on the
        // undo stack.
        return changes.Count is 0
            ? null
            : new CompositeCommand(name, [.. changes.Select(c => (IEditorCommand)new SetParameterCommand(document, c.Task, c.Parameter, [new QscStringLiteral(c.Text)]))]);
    }
}
