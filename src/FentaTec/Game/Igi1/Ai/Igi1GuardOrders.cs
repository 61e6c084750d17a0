using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// A guard's orders to restore over its catalogue state: patrol paths,
/// alarm wiring, gunner, view and invulnerability.
/// </summary>
public sealed record Igi1GuardOrders
{
    public int? PatrolPathId { get; init; }

    /// <summary>
    /// Starting index on the patrol path; it is only meaningful when PatrolPathId is set.
    /// </summary>
    public int PatrolStart { get; init; }

    public int? AlarmPatrolPathId { get; init; }

    public int AlarmPatrolStart { get; init; }

    public int? AlarmControlId { get; init; }

    public int? AlarmTriggerId { get; init; }

    public AiAlarmAccess? AlarmAccess { get; init; }

    public int? GunnerId { get; init; }

    public float? ViewLength { get; init; }

    public float? ViewGamma { get; init; }

    public bool? IsInvulnerable { get; init; }

    /// <summary>
    /// The shared empty orders.
    /// </summary>
    public static Igi1GuardOrders None { get; } = new();

    /// <summary>True when there is nothing to restore over the catalogue state.
    /// </summary>
    public bool IsEmpty => this == None;
}
