/*
 * Holds a destructible level object's settings and progress, and snapshots the changing fields so
 * the level can be restarted or saved. MarkLevelStart copies position, orientation, damage and the
 * destruction and explosion progress fields into a private Start record, and ResetToLevelStart
 * writes them back. Exchange sends the same twelve fields through a StateExchange; when reading,
 * it loads them into the live properties and keeps the level-start snapshot as it was.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

/// <summary>A level object that an explosion can destroy.</summary>
public sealed class DestructibleObject : IExchangedState, ISavedState
{
    /// <summary>
    /// Holds default values until MarkLevelStart runs, so an earlier reset sets Countdown and
    /// DestructionTicks to 0 rather than their -1 initialisers.
    /// </summary>
    private Start _start;

    public DestructibleObject(
        DestructibleObjectKind kind,
        GameTask? owner,
        WorldPlacement? placement,
        string typeName,
        Vector3d positionUnits)
    {
        Kind = kind;
        Owner = owner;
        Placement = placement;
        TypeName = typeName;
        PositionUnits = positionUnits;
        // The model's marker bound gives the contact radius; 1 when there is no model.
        ExplosionContactRadiusUnits = placement?.Model?.NativeMarkerBound ?? 1f;
    }

    public DestructibleObjectKind Kind { get; }
    public GameTask? Owner { get; }
    public WorldPlacement? Placement { get; }
    public string TypeName { get; }
    public Vector3d PositionUnits { get; set; }

    public float ExplosionContactRadiusUnits { get; }
    public float ExplosionRadiusUnits { get; set; }
    public float ExplosionFalloffUnits { get; set; }
    public string DestroyedModelName { get; set; } = string.Empty;
    public float ExplosionDamageFactor { get; set; }
    public float ExplosionDamageThreshold { get; set; } = 1f;
    public float ExplosionDamageAccumulated { get; set; }
    public float ExplosionFireballs { get; set; }
    public int ExplosionFragments { get; set; }
    public bool HasExplosionSmoke { get; set; }
    public int ExplosionDelayTicks { get; set; }
    public string ExplosionSound { get; set; } = string.Empty;
    public string ExplosionExpression { get; set; } = string.Empty;

    public bool IsDestroyed { get; set; }
    public bool KeepsModelWhenDestroyed { get; set; }
    public bool ExplodesOnCountdown { get; set; }
    public int Countdown { get; set; } = -1;
    public bool BlastDue { get; set; }
    public bool IsLastDestroyed { get; set; }
    public bool IsDying { get; set; }
    public Matrix3f Orientation { get; set; } = Matrix3f.Identity;
    public IReadOnlyList<int> ExplosionPoints { get; set; } = Array.Empty<int>();

    public int PendingExplosionTicks { get; set; }
    public bool ExplosionStarted { get; set; }
    public bool ExplosionReady { get; set; }
    public int DestructionTicks { get; set; } = -1;

    /// <summary>
    /// Only the twelve progress fields are captured; explosion settings such as radii, sound and
    /// fragments are left as they are on reset.
    /// </summary>
    public void MarkLevelStart() => _start = new Start(PositionUnits, Orientation,
        ExplosionDamageAccumulated, IsDestroyed, Countdown, BlastDue, IsLastDestroyed, IsDying,
        DestructionTicks, PendingExplosionTicks, ExplosionStarted, ExplosionReady);

    /// <summary>Restores the state recorded by <see cref="MarkLevelStart"/>.</summary>
    public void ResetToLevelStart()
    {
        PositionUnits = _start.PositionUnits; Orientation = _start.Orientation;
        ExplosionDamageAccumulated = _start.Damage; IsDestroyed = _start.IsDestroyed;
        Countdown = _start.Countdown; BlastDue = _start.BlastDue;
        IsLastDestroyed = _start.IsLastDestroyed; IsDying = _start.IsDying;
        DestructionTicks = _start.DestructionTicks; PendingExplosionTicks = _start.PendingExplosionTicks;
        ExplosionStarted = _start.ExplosionStarted; ExplosionReady = _start.ExplosionReady;
    }

    void IExchangedState.Exchange(StateExchange exchange)
    {
        // The level-start snapshot is kept aside because _start serves as scratch space below and
        // is put back at the end.
        Start was = _start;
        // This copies the current live values into _start so that writing sends them, not the
        // level-start ones.
        MarkLevelStart();
        // C# evaluates these arguments left to right, so the exchange always sees the fields in
        // this order; moving or adding one changes how stored data lines up.
        _start = new Start(exchange.Position(_start.PositionUnits), exchange.Frame(_start.Orientation),
            exchange.Real(_start.Damage), exchange.Bool(_start.IsDestroyed), exchange.Int(_start.Countdown),
            exchange.Bool(_start.BlastDue), exchange.Bool(_start.IsLastDestroyed), exchange.Bool(_start.IsDying),
            exchange.Int(_start.DestructionTicks), exchange.Int(_start.PendingExplosionTicks),
            exchange.Bool(_start.ExplosionStarted), exchange.Bool(_start.ExplosionReady));
        // Only on reading are the exchanged values copied into the live properties;
        // ResetToLevelStart reads them from _start.
        if (exchange.IsReading) ResetToLevelStart();
        _start = was;
    }

    /// <summary>
    /// Holds the same fields as the mutable properties above; Damage maps to
    /// ExplosionDamageAccumulated.
    /// </summary>
    private readonly record struct Start(
        Vector3d PositionUnits,
        Matrix3f Orientation,
        float Damage,
        bool IsDestroyed,
        int Countdown,
        bool BlastDue,
        bool IsLastDestroyed,
        bool IsDying,
        int DestructionTicks,
        int PendingExplosionTicks,
        bool ExplosionStarted,
        bool ExplosionReady);
}
