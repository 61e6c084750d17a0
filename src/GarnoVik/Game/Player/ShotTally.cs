namespace GarnoVik.Game.Player;

/// <summary>
/// Counts one weapon's hits and kills since the last Load.
/// </summary>
/// <remarks>
/// The count exists for the future analysis consumer and is not yet surfaced.
/// IGI 2's own <c>ProjectPlayer::weaponHit</c> is disabled behind an
/// <c>if (0)</c> guard, so pure parity keeps it out of view.
/// </remarks>
public sealed class ShotTally
{
    /// <summary>Shots that landed on a soldier.</summary>
    public int Hits { get; private set; }

    /// <summary>Shots that killed.</summary>
    public int Kills { get; private set; }

    /// <summary>The last hit hit the head.</summary>
    public bool LastHitHead { get; private set; }

    /// <summary>The last kill was a headshot.</summary>
    public bool LastKillHead { get; private set; }

    /// <summary>Registers a hit.</summary>
    public void Hit(bool head)
    {
        Hits++;
        LastHitHead = head;
    }

    /// <summary>Registers a kill.</summary>
    public void Killed(bool head)
    {
        Kills++;
        LastKillHead = head;
    }
}
