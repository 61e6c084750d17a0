namespace GarnoVik.Engine.Tasks;

/// <summary>
/// The container tasks `CameraBase` and `Container`: bodies that only forward updates to their
/// children. What distinguishes them is entirely what the script puts under each.
/// </summary>
public class ContainerTask : GameTask
{
    /// <summary>
    /// Updates are only forwarded; other messages reach the empty base handlers.
    /// </summary>
    protected override void OnUpdate() => ForwardToChildren(TaskMessage.Update);
}
