namespace GarnoVik.Engine.Tasks;

/// <summary>The gated container: updates reach its children only while the tree's dynamic tasks are not frozen.</summary>
public sealed class DynamicTask : GameTask
{
    protected override void OnUpdate()
    {
        // The check runs on every update, so unfreezing resumes the children on the next tick with
        // no catch-up.
        if (Tree.AreDynamicTasksFrozen)
        {
            return;
        }

        ForwardToChildren(TaskMessage.Update);
    }
}
