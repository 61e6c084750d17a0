namespace FentaTec.Engine.Flow;

/// <summary>
/// A host that reports every hook done instantly, so the flow runs pure.
/// </summary>
public sealed class NullFlowHost : IFlowHost
{
    /// <summary>
    /// The private constructor leaves Instance as the only object, so it can be shared by every
    /// loop built without a host.
    /// </summary>
    private NullFlowHost()
    {
    }

    /// <inheritdoc />
    public void ShowIntroScreens()
    {
    }

    /// <inheritdoc />
    public void ShowMainMenu()
    {
    }

    /// <inheritdoc />
    public void ShowOutroScreens()
    {
    }

    /// <inheritdoc />
    public void ShowAttractScreens()
    {
    }

    /// <inheritdoc />
    public void BeginGame(FlowTask flow)
    {
    }

    /// <inheritdoc />
    public void LoadLevel()
    {
    }

    /// <inheritdoc />
    public void EndGame()
    {
    }

    /// <summary>
    /// Gets the shared no-op host.
    /// </summary>
    public static NullFlowHost Instance { get; } = new();
}
