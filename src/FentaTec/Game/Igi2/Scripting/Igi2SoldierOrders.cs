using System.Collections.Generic;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// The confirmed subset of a script soldier's editor task variables: the soldier pass's
/// humanAI measurement, then sceneSoldier's ai_init and per-loop assignments.
/// </summary>
public sealed record Igi2SoldierOrders
{
    /// <summary>The humanAI.patrol_path list.</summary>
    public int? PatrolPathId { get; init; }
    /// <summary>The humanAI.patrol_start index.</summary>
    public int PatrolStart { get; init; }
    /// <summary>The humanAI.alarm_patrol_path list.</summary>
    public int? AlarmPatrolPathId { get; init; }
    /// <summary>The humanAI.alarm_patrol_start index.</summary>
    public int AlarmPatrolStart { get; init; }
    /// <summary>The humanAI.gunner id.</summary>
    public int? GunnerId { get; init; }
    /// <summary>The humanAI.alarm_can_access value.</summary>
    public AiAlarmAccess? AlarmAccess { get; init; }
    /// <summary>The humanAI.t_view_len value.</summary>
    public float? ViewLength { get; init; }
    /// <summary>The humanAI.t_view_gamma value.</summary>
    public float? ViewGamma { get; init; }
    /// <summary>The humanAI.t_invulnerable value.</summary>
    public bool? IsInvulnerable { get; init; }
    /// <summary>The humanAI direct tuning floats.</summary>
    public IReadOnlyList<(string Name, float Value)> Tunings { get; init; } = [];
}
