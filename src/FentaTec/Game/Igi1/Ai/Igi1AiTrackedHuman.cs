using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>One tracked human: a stably-identified candidate plus its detection diary.</summary>
internal sealed class Igi1AiTrackedHuman
{
    // The candidate last described, and the reference it is described from on demand.
    private AiDetectionCandidate _candidate;
    /// <summary>
    /// The reference is read only while _pending is true; once the candidate has been described or
    /// set, the copy kept here is never used again.
    /// </summary>
    private AiHumanReference _reference;

    // Whether the offered reference has not been described into the candidate yet.
    private bool _pending;

    public Igi1AiTrackedHuman(AiDetectionCandidate candidate)
    {
        _candidate = candidate;
        Id = candidate.Id;
    }

    /// <summary>
    /// Built from a reference, the object starts pending, with its Id known but no candidate
    /// described until Candidate is first read.
    /// </summary>
    public Igi1AiTrackedHuman(AiHumanReference reference)
    {
        Offer(reference);
    }

    public int Id { get; private set; }

    /// <summary>
    /// The described candidate. An offered reference is described only when the
    /// candidate is first requested after the offer.
    /// </summary>
    public AiDetectionCandidate Candidate
    {
        get
        {
            if (_pending)
            {
                // Describe runs at most once per offer, because the flag is cleared right after it
                // returns.
                _candidate = _reference.Describe();
                _pending = false;
            }

            return _candidate;
        }
        set
        {
            // Setting the candidate drops any pending reference and takes the Id from the new
            // value.
            _candidate = value;
            _pending = false;
            Id = value.Id;
        }
    }

    /// <summary>
    /// While pending, these are read from the reference, so checking side or life does not force a
    /// full description.
    /// </summary>
    public bool OtherSide => _pending ? _reference.OtherSide : _candidate.OtherSide;

    public bool Alive => _pending ? _reference.IsAlive() : _candidate.Alive;

    /// <summary>
    /// Replaces the held target with a reference, taking its identity at once and
    /// deferring its description until the candidate is requested.
    /// </summary>
    public void Offer(in AiHumanReference reference)
    {
        _reference = reference;
        // The Id changes as soon as a reference is offered, so a lookup by Id finds the new target
        // even before it has been described.
        Id = reference.Id;
        _pending = true;
    }

    /// <summary>Describes a pending reference now.</summary>
    public void Settle()
    {
        // Reading the property is what performs the description; the value itself is discarded.
        _ = Candidate;
    }

    /// <summary>Whether the detection sweep found it this pass.</summary>
    public bool SweepVisible { get; set; }

    /// <summary>The detection slot kept for this target.</summary>
    public AiDetectionSlot Slot { get; } = new();
}
