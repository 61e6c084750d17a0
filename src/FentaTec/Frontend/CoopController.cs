namespace FentaTec.Frontend;

/// <summary>Where the session stands, for the Co-Op screen to show.</summary>
public enum CoopPhase
{
    None,
    Connecting,
    Playing,
    Failed,
}

/// <summary>
/// Members of a party panel; the int passed to Kick and Promote identifies a party member, and
/// CopyInvite returns text to copy.
/// </summary>
public interface IPartyPanel
{
    PartyView Party { get; }
    string Failure { get; }
    string OrderError { get; }
    void Create();
    void Join(string code);
    void Leave();
    void Kick(int member);
    void Promote(int member);
    string CopyInvite();
}
