namespace FentaTec.Engine.Tasks;

/// <summary>
/// Passes each <see cref="TaskMessage.Update"/> to its own children.
/// </summary>
public class ContainerTask : GameTask
{
    protected override void OnUpdate()
    {
        // Children receive Update only through this forward. An override that skips it stops the
        // whole subtree.
        ForwardToChildren(TaskMessage.Update);
    }
}
