using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World
{
    /// <summary>
    /// Read-only task-tree geometry lookups.
    /// </summary>
    public static class TaskGeometry
    {
        /// <summary>The value named <paramref name="name"/> on the first task with id
        /// <paramref name="taskId"/> that declares it, searched depth first.</summary>
        public static bool TryFindValue(GameTask root, int taskId, string name, out object value)
        {
            // A task with the id but without the name does not end the search; its own children
            // and later siblings are still searched.
            if (root.Id == taskId && root is DeclaredTask declared
                && declared.TryGetValue(name, out value))
                return true;
            // Depth first, so a match in an earlier child wins over a later sibling or a deeper
            // task in a later branch.
            foreach (var child in root.Children)
                if (TryFindValue(child, taskId, name, out value))
                    return true;
            // The out value is reset here because a failed child call may have left it null or set
            // it to a value that was then discarded.
            value = null;
            return false;
        }

        /// <summary>The graph position stored on a task, falling back to a plain Position;
        /// zero when neither is found.</summary>
        public static Vector3d FindPosition(GameTask root, int taskId)
            => TryFindPosition(root, taskId, out var position) ? position : default;

        public static bool TryFindPosition(GameTask root, int taskId, out Vector3d position)
            => TryFindPositionIn(root, taskId, out position);

        internal static bool TryFindPositionIn(GameTask task, int id, out Vector3d found)
        {
            // The first task with the id ends the search whether or not it holds a position, so a
            // later task with the same id is never consulted.
            if (task.Id == id)
            {
                if (task is DeclaredTask declared)
                {
                    // "Graph position" wins over "Position" when both are present; a value of any
                    // other type counts as absent.
                    if (declared.TryGetValue("Graph position", out var value)
                        && value is Vector3d vector)
                    {
                        found = vector;
                        return true;
                    }
                    if (declared.TryGetValue("Position", out var plain)
                        && plain is Vector3d plainVector)
                    {
                        found = plainVector;
                        return true;
                    }
                }
                // A matching task that is not declared, or holds neither value, returns false
                // without searching its children.
                found = default;
                return false;
            }
            foreach (var child in task.Children)
                if (TryFindPositionIn(child, id, out found))
                    return true;
            found = default;
            return false;
        }

    }
    /// <summary>One placed area task.</summary>
    /// <param name="Id">The task id.</param>
    /// <param name="TaskType">Which area kind is placed.</param>
    /// <param name="PositionMetres">The placement in world metres.</param>
    /// <param name="Declaration">The task's declared properties.</param>
    /// <param name="Values">Task-local integers.</param>
    /// <param name="Name">The area's name.</param>
    public sealed record TerrainArea(
        int Id,
        string TaskType,
        Vector3d PositionMetres,
        IReadOnlyList<KeyValuePair<string, string>> Declaration,
        IReadOnlyList<KeyValuePair<string, int>> Values,
        string Name);
}
