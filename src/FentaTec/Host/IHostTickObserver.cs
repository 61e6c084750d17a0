namespace FentaTec.Host;

/// <summary>
/// Observes the host's tick at points outside the simulation itself:
/// before and after the title's tick, and once every frame at Poll.
/// </summary>
public interface IHostTickObserver
{
    /// <summary>
    /// Runs just before the title's tick, with the title passed untyped.
    /// </summary>
    void BeforeTitleTick(object title);

    void AfterTitleTick(object title);

    /// <summary>
    /// Once per frame. Does nothing by default.
    /// </summary>
    void Poll()
    {
    }
}
