namespace GarnoVik.Engine.Tasks;

/// <summary>
/// The root container and the idle task's host — the stock no-op body. Overrides nothing.
/// </summary>
public sealed class RootTask : GameTask;
