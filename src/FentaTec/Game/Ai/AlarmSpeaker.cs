using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Ai;

/// <summary>
/// The two-state speaker element: the mission task's activation, its
/// destroyed state and the damage the rules accumulate on it.
/// </summary>
public sealed class AlarmSpeaker(
    DeclaredTask Task, Vector3d PositionUnits,
    string AlarmExpression, string SirenSound,
    string DestructionSound, bool FollowsAnyAlarm = false,
    bool CanBeDestroyed = true,
    string FaultySound = "") : IExchangedState
{
    /// <summary>
    /// These are compared against Damage; DestroyThreshold picks between them by task type name.
    /// </summary>
    public const float CameraDestroyThreshold = 0.5f;
    public const float SirenDestroyThreshold = 1f;

    /// <summary>
    /// The state recorded by MarkLevelStart, which ResetToLevelStart restores.
    /// </summary>
    private (Vector3d mark, bool wasOn, bool showsOff, bool isDestroyed, float damage) _start;

    /// <summary>The mission task this element belongs to.</summary>
    public DeclaredTask Task { get; } = Task;

    /// <summary>The element's position in level units.</summary>
    public Vector3d PositionUnits { get; set; } = PositionUnits;

    /// <summary>The alarm's own expression, for the rules.</summary>
    public string AlarmExpression { get; } = AlarmExpression;

    /// <summary>The siren's looping sound; empty for the camera.</summary>
    public string SirenSound { get; } = SirenSound;

    /// <summary>The sound played when the element is destroyed.</summary>
    public string DestructionSound { get; } = DestructionSound;

    /// <summary>The sound of a faulty element; empty where there is none.</summary>
    public string FaultySound { get; } = FaultySound;

    /// <summary>
    /// True where the element follows any of the level's alarms rather
    /// than an expression of its own.
    /// </summary>
    public bool FollowsAnyAlarm { get; } = FollowsAnyAlarm;

    /// <summary>False for elements the rules can never destroy.</summary>
    public bool CanBeDestroyed { get; } = CanBeDestroyed;

    /// <summary>The alarm state that showed last tick, for edge cues.</summary>
    public bool WasOn { get; set; }

    public bool ShowsOff { get; set; }
    public bool IsDestroyed { get; set; }

    /// <summary>True where the element takes damage at all.</summary>
    public bool AccumulatesDamage => DestroyThreshold > 0;

    /// <summary>
    /// The damage that destroys the element: 0.5 for a camera, 1 for a
    /// siren, zero for any other task type.
    /// </summary>
    public float DestroyThreshold => Task.Type.Name switch
    {
        "SCamera" => CameraDestroyThreshold,
        "Siren" => SirenDestroyThreshold,
        _ => 0,
    };

    /// <summary>The damage the rules have written on the element.</summary>
    public float Damage { get; set; }

    /// <summary>The explosion contact radius; 1 unless set otherwise.</summary>
    public float ExplosionContactRadiusUnits { get; set; } = 1f;

    /// <summary>Records the element's state at the level start.</summary>
    public void MarkLevelStart() => _start = (PositionUnits, WasOn,
        ShowsOff, IsDestroyed, Damage);

    /// <summary>
    /// Restores all five recorded members together, including position and damage.
    /// </summary>
    public void ResetToLevelStart() =>
        (PositionUnits, WasOn, ShowsOff, IsDestroyed, Damage) = _start;

    /// <summary>
    /// The save carries the live state, not the level-start record. The live state is staged in
    /// _start, exchanged, applied on read, and then the original start record is put back.
    /// </summary>
    void IExchangedState.Exchange(StateExchange exchange)
    {
        // Kept so the level-start record survives the exchange unchanged.
        var start = _start;
        MarkLevelStart();
        _start = (exchange.Position(_start.mark), exchange.Bool(_start.wasOn),
            exchange.Bool(_start.showsOff), exchange.Bool(_start.isDestroyed),
            exchange.Real(_start.damage));
        if (exchange.IsReading)
            ResetToLevelStart();
        _start = start;
    }
}
