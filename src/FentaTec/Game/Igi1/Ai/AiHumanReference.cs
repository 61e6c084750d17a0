using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The engaged human with its current liveness answer. A soldier's identity and body outlive
/// death, so low-level systems can forget a dead reference, but high-level target selection
/// must not choose it before that moment.
/// </summary>
internal readonly struct AiHumanReference
{
    /// <summary>
    /// Filled only by the snapshot constructor; the live constructor leaves it default and reads
    /// the source instead.
    /// </summary>
    private readonly AiDetectionCandidate _known;
    private readonly SoldierSightQueries? _queries;
    private readonly AiHumanSource? _source;
    private readonly bool _otherSide;

    public AiHumanReference(in AiDetectionCandidate known)
    {
        _known = known;
        Id = known.Id;
    }

    public AiHumanReference(SoldierSightQueries queries, AiHumanSource source, bool otherSide)
    {
        _queries = queries;
        _source = source;
        _otherSide = otherSide;
        Id = source.Id;
    }

    public int Id { get; }

    /// <summary>
    /// A live reference answers from its source; a snapshot answers with the side it was given.
    /// </summary>
    public bool OtherSide => _source is null ? _known.OtherSide : _otherSide;

    /// <summary>
    /// A snapshot keeps whatever liveness it was built with, while a live reference asks the source
    /// again on each call.
    /// </summary>
    public bool IsAlive() => _source is { } source ? SoldierSightQueries.IsAlive(source) : _known.Alive;

    /// <summary>
    /// Only the live constructor sets both the source and the queries, so a non-null source means
    /// the queries are set too.
    /// </summary>
    public AiDetectionCandidate Describe()
        => _source is { } source ? _queries!.Describe(source, _otherSide) : _known;
}

/// <summary>
/// One simulated human's AI/combat-side source. The views retain direct rendering
/// compatibility; <see cref="Brain"/> and <see cref="Health"/> become authoritative here as
/// the Soldier/Human boundary lands.
/// </summary>
internal sealed class AiHumanSource
{
    public AiHumanSource(SoldierView view, Igi1HumanAi brain)
    {
        View = view;
        Brain = brain;
    }

    public SoldierView View { get; }

    /// <summary>The behaviour-owning half of the soldier.</summary>
    public Igi1HumanAi Brain { get; set; }

    /// <summary>Live top-half health, attached at human registration.</summary>
    public FentaTec.Game.Player.HumanHealth? Health { get; set; }

    /// <summary>
    /// The identity comes from the view's soldier, so it stays the same however the brain is
    /// replaced.
    /// </summary>
    public int Id => View.Soldier.Id;
}
