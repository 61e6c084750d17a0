namespace FentaTec.Game.Multiplayer;

/// <summary>One objective of a multiplayer round (<see cref="ObjectiveRound"/>), taken in <see cref="Order"/>.</summary>
public interface IRoundObjective
{
    /// <summary>Where the objective stands in the round's sequence.</summary>
    int Order { get; }

    /// <summary>The team the objective is for.</summary>
    int Team { get; }

    /// <summary>Whether the objective has been met now.</summary>
    bool IsCompleted();

    /// <summary>Whether the objective has failed now.</summary>
    bool IsFailed();
}
