namespace FentaTec.Engine.Flow;

/// <summary>
/// A no-op scheduler that records nothing, for use where no renderer is attached.
/// </summary>
public sealed class NullRenderScheduler : IRenderScheduler
{
    /// <summary>
    /// The single shared Instance is stateless, so every loop built without a renderer can use it.
    /// </summary>
    private NullRenderScheduler()
    {
    }

    /// <inheritdoc />
    public void Flush()
    {
    }

    /// <inheritdoc />
    public void Reset()
    {
    }

    /// <inheritdoc />
    public void SetFirstFrame(bool isFirstFrame)
    {
    }

    /// <inheritdoc />
    public void SetTickRate(int tickRate)
    {
    }

    /// <summary>
    /// Gets the shared no-op scheduler.
    /// </summary>
    public static NullRenderScheduler Instance { get; } = new();
}
