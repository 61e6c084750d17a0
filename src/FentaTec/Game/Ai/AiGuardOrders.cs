using System;
using System.Collections.Generic;

namespace FentaTec.Game.Ai;

/// <summary>
/// The caller-requested state a guard begins with: one record per settable field, left at null to
/// leave the field at its compiled default.
/// </summary>
public sealed record AiGuardOrders()
{
    /// <summary>
    /// The patrol path and the point on it the guard starts from.
    /// </summary>
    public int? PatrolPathId { get; init; }
    /// <summary>
    /// Ignored unless PatrolPathId is set; 0 by default.
    /// </summary>
    public int PatrolStart { get; init; }

    /// <summary>
    /// The patrol path used once the alarm is raised and the point on it the guard starts from.
    /// </summary>
    public int? AlarmPatrolPathId { get; init; }
    public int AlarmPatrolStart { get; init; }

    /// <summary>
    /// The control and trigger for the alarm coupling.
    /// </summary>
    public int? AlarmControlId { get; init; }
    public int? AlarmTriggerId { get; init; }

    /// <summary>
    /// Overrides the team's access to the alarm control.
    /// </summary>
    public AiAlarmAccess? AlarmAccess { get; init; }
    /// <summary>
    /// Shared empty instance used as the baseline for IsEmpty.
    /// </summary>
    public static AiGuardOrders None { get; } = new();

    /// <summary>
    /// The gunner the guard is tied to.
    /// </summary>
    public int? GunnerId { get; init; }

    /// <summary>
    /// Overrides of the compiled view defaults.
    /// </summary>
    public float? ViewLength { get; init; }
    public float? ViewGamma { get; init; }
    public bool? IsInvulnerable { get; init; }

    /// <summary>
    /// Named tuning values for the guard.
    /// </summary>
    public IReadOnlyList<(string Name, float Value)> Tunings { get; init; } =
        Array.Empty<(string Name, float Value)>();

    /// <summary>
    /// Tunings are swapped for None's before the record comparison because a list compares by
    /// reference; an empty list other than None's still counts as empty through the count check.
    /// </summary>
    public bool IsEmpty => this with {Tunings = None.Tunings} == None && Tunings.Count == 0;
}
