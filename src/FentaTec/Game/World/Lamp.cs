/*
 * Defines lamp sound events, the steady, cooling and warming transition states, and the phases of
 * broken-lamp behaviour. The Lamp struct gathers the per-lamp fields these states drive, such as
 * level, timing values and attempt counts.
 */
namespace FentaTec.Game.World;

public enum LampSound
{
    Switch,
    Starter,
    Ignitor,
    Arc,
    Filament,
    Extinguish,
    Sputter
}

internal enum LampTransition
{
    Steady,
    Cooling,
    Warming
}

internal enum LampBrokenPhase
{
    Run,
    Strike,
    Glow,
    Dark
}

/// <summary>
/// Lamp is a mutable struct, so edits made to a by-value local or a returned copy do not reach the
/// stored instance.
/// </summary>
internal struct Lamp
{
    public LampMode Mode;
    public bool Supplied;
    public LampCharacter Character;
    public bool Sodium;
    public bool WasBroken;
    public float Level;
    public LampTransition Transition;
    public float Elapsed;
    public float From;
    public bool Strikes;
    public bool Cold;
    public bool Arc;
    public bool Fired;
    public int Attempts;
    public float AttemptStart;
    public float Preheat;
    public float Peak;
    public float Glow;
    public float ArcAt;
    public float Ramp;
    public float ColdStart;
    public LampBrokenPhase Broken;
    public float BrokenElapsed;
    public float BrokenLeft;
    public float BrokenRate;
    public float BrokenPeak;
    public uint Rng;
}
