namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The rules of one-round-at-a-time play.
/// <para>
/// By default the match goes to the first side to win six rounds, each round
/// lasting at most a hundred and twenty seconds.
/// </para>
/// </summary>
public sealed record RoundSettings
{
    /// <summary>First to this many rounds won takes the match.</summary>
    public int RoundsToWin { get; init; } = 6;

    /// <summary>
    /// The hard cap on a round, in seconds.
    /// </summary>
    public double RoundSeconds { get; init; } = 120.0;

    /// <summary>
    /// How long the round-over screen stands once one side has finished the
    /// round before the clock ran out, in seconds.
    /// </summary>
    public double RoundOverSeconds { get; init; } = 5.0;

    /// <summary>
    /// How long the round-over screen stands once a threat is
    /// <em>detonated</em>, in seconds.
    /// </summary>
    public double DetonatedRoundOverSeconds { get; init; } = 10.0;

    /// <summary>
    /// The pause between two rounds, in seconds.
    /// </summary>
    public double IntermissionSeconds { get; init; } = 15.0;

    /// <summary>
    /// The buy at the start of a whole match, in seconds.
    /// </summary>
    public double BuySeconds { get; init; } = 20.0;

    /// <summary>
    /// The no-contact freeze at the start of a round, in seconds.
    /// </summary>
    public double FreezeSeconds { get; init; } = 10.0;

    /// <summary>
    /// How close, in metres, counts as "around the buy menu" from the buy
    /// machine's position.
    /// </summary>
    public double BuyMetres { get; init; } = 15.0;

    /// <summary>
    /// Whether the teams swap sides between rounds.
    /// </summary>
    public bool SwapSides { get; init; } = true;
}
