using System.Collections.Generic;
using GarnoVik.Game.Ai;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>
/// The orders one soldier's script hands its unit.
/// </summary>
/// <remarks>
/// <c>0</c> is a real patrol id, so ids are nullable.
/// </remarks>
public sealed record Igi2SoldierOrders
{
    /// <summary>
    /// The patrol id, or absent to clear it.
    /// </summary>
    public int? PatrolPathId { get; init; }

    /// <summary>
    /// The waypoint the patrol of <see cref="PatrolPathId"/> starts from.
    /// </summary>
    public int PatrolStart { get; init; }

    /// <summary>The route an alarmed soldier runs.</summary>
    public int? AlarmPatrolPathId { get; init; }

    /// <summary>The waypoint the alarm route starts from.</summary>
    public int AlarmPatrolStart { get; init; }

    /// <summary>
    /// The gunner id, or absent to clear it.
    /// </summary>
    public int? GunnerId { get; init; }

    /// <summary>
    /// The alarm access, or absent to leave it at its default.
    /// </summary>
    public GarnoVik.Game.Ai.AiAlarmAccess? AlarmAccess { get; init; }

    /// <summary>The vision range.</summary>
    public float? ViewLength { get; init; }

    /// <summary>The vision gamma.</summary>
    public float? ViewGamma { get; init; }

    /// <summary>
    /// Whether the soldier takes no damage.
    /// </summary>
    public bool? IsInvulnerable { get; init; }

    /// <summary>Named tuning values.</summary>
    public IReadOnlyList<(string Name, float Value)> Tunings { get; init; } = [];
}
