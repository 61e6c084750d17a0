using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>
/// Ties a pickup task's taken state to its <c>isPickedUp</c> script variable: a taken pickup
/// is deleted, or, while it withdraws, unbound from the variable and exported again once it
/// is no longer taken.
/// </summary>
public static class TakenPickupTask
{
    /// <summary>The variable whose taken state rides with the binding.</summary>
    internal const string PickedUpField = "isPickedUp";

    /// <summary>
    /// Update-only binding: a taken pickup is deleted, never withdrawn, and nothing is exported.
    /// </summary>
    public static void BindUpdate(
        LevelRun walker,
        GameTask task,
        Func<bool> isTaken,
        ScriptVarRegistry variables)
    {
        // Withdrawal never holds, so a taken pickup is always deleted.
        BindUpdate(walker, task, isTaken, () => false, variables, export: null);
    }

    /// <summary>
    /// The full binding: a taken pickup is deleted unless <paramref name="withdraws"/> holds, in
    /// which case its variable is unbound, and <paramref name="export"/> runs once the pickup is no
    /// longer taken after a withdrawal.
    /// </summary>
    public static void BindUpdate(
        LevelRun walker,
        GameTask task,
        Func<bool> isTaken,
        Func<bool> withdraws,
        ScriptVarRegistry variables,
        Action export)
    {
        // Only pickup tasks take the binding; any other task is left unchanged.
        if (LevelTaskClass.TryAs<PickupTask>(task, walker, out PickupTask pickup))
        {
            pickup.Taken = new TakenPickupUpdate(isTaken, withdraws, variables, export);
        }
    }

    /// <summary>
    /// Binds the task's <c>isPickedUp</c> variable to the given accessors, for a task with an id.
    /// </summary>
    public static void Export(ScriptVarRegistry variables, GameTask task, Func<bool> get, Action<bool> set)
    {
        // A task with a negative id gets no variable.
        if (task.Id >= 0)
        {
            variables.BindBool(task, PickedUpField, get, set);
        }
    }

    /// <summary>
    /// Deletes the task with its <c>isPickedUp</c> registration removed first, so a deleted
    /// pickup never reads back through a later variable read.
    /// </summary>
    public static void Delete(GameTask task, ScriptVarRegistry variables)
    {
        // Deleting twice does nothing.
        if (task.IsDeleted)
        {
            return;
        }

        if (task.Id >= 0)
        {
            // The variable is unbound before deletion, so no read can reach a deleted task.
            variables?.Unbind(task, PickedUpField);
        }

        task.Tree.Delete(task);
    }
}

internal sealed class TakenPickupUpdate
{
    private readonly Func<bool> _isTaken;
    private readonly Func<bool> _withdraws;
    private readonly ScriptVarRegistry _variables;
    private readonly Action _export;
    private bool _withdrawn;

    public TakenPickupUpdate(Func<bool> isTaken, Func<bool> withdraws, ScriptVarRegistry variables, Action export)
    {
        _isTaken = isTaken;
        _withdraws = withdraws;
        _variables = variables;
        _export = export;
    }

    public void Run(GameTask owned)
    {
        if (!_isTaken())
        {
            // Export runs only on the first update that finds the pickup untaken after a
            // withdrawal, not every time it is untaken.
            if (_withdrawn)
            {
                _withdrawn = false;
                _export?.Invoke();
            }

            return;
        }

        if (!_withdraws())
        {
            TakenPickupTask.Delete(owned, _variables);
            return;
        }

        // The variable is unbound only once per withdrawal, however long the pickup stays taken.
        if (!_withdrawn)
        {
            _withdrawn = true;
            if (owned.Id >= 0)
            {
                _variables?.Unbind(owned, TakenPickupTask.PickedUpField);
            }
        }
    }
}
