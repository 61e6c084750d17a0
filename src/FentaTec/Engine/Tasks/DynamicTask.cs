namespace FentaTec.Engine.Tasks;

/// <summary>
/// The container an imported level's moving, interactive objects live under. It
/// passes each update to its children unless the tree's dynamic tasks are frozen.
/// </summary>
public sealed class DynamicTask : GameTask
{
    protected override void OnUpdate()
    {
        // While frozen, no child of this task receives Update.
        if (Tree.AreDynamicTasksFrozen)
        {
            return;
        }

        ForwardToChildren(TaskMessage.Update);
    }
}
