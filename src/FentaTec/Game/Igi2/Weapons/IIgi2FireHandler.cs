namespace FentaTec.Game.Igi2.Weapons;
/// <summary>One firing mode of a tracked weapon.</summary>
public interface IIgi2FireHandler
{
    /// <summary>
    /// Starts the firing mode for one request and reports the outcome.
    /// </summary>
    Igi2FireResult Fire(in Igi2FireRequest request);

    /// <summary>
    /// Whether the fire type has a release method at all, for the
    /// controller to latch the channel.
    /// </summary>
    bool HasRelease { get; }

    /// <summary>
    /// Paired with HasRelease, which says whether this fire type has a release at all.
    /// </summary>
    Igi2FireResult Release(in Igi2FireRequest request);
}
