namespace FentaTec.Game.Player;

/// <summary>
/// Hits and kills from the player's shots, kept separately for soldiers and in total.
/// </summary>
public sealed class ShotTally
{
    public int Hits { get; private set; }

    public int Kills { get; private set; }

    /// <summary>
    /// Shots that struck a soldier. Hits recorded through <see cref="HitPlayer"/> count toward Hits only.
    /// </summary>
    public int SoldierHits { get; private set; }

    public int SoldierKills { get; private set; }

    public bool LastHitHead { get; private set; }

    public bool LastKillHead { get; private set; }

    /// <summary>
    /// A soldier hit counts toward both the soldier and the total tallies.
    /// </summary>
    public void Hit(bool head)
    {
        SoldierHits++;
        Hits++;
        LastHitHead = head;
    }

    public void HitPlayer(bool head)
    {
        Hits++;
        LastHitHead = head;
    }

    /// <summary>
    /// Kills recorded here count toward Kills only, not toward SoldierKills.
    /// </summary>
    public void KilledPlayer(bool head)
    {
        Kills++;
        LastKillHead = head;
    }

    public void Killed(bool head)
    {
        SoldierKills++;
        Kills++;
        LastKillHead = head;
    }
}
