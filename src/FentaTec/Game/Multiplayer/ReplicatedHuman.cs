/*
 * Holds one human's replicated fields as an immutable value, with position kept in whole world
 * units through Int3 and velocity as floats; the five trailing fields default to zero, so callers
 * may omit them.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// One human's replicated state fields: position, velocity, angles, state, action, weapon, health,
/// team, condition flags and the trailing extension fields.
/// </summary>
public readonly record struct ReplicatedHuman(
    int Id,
    Int3 Position,
    Vector3f Velocity,
    ushort Yaw,
    ushort Pitch,
    ushort State,
    ushort Action,
    ushort Weapon,
    byte Health,
    byte Team,
    ReplicatedHumanCondition Flags,
    byte Shots = 0,
    byte ActionSequence = 0,
    ushort ClipTime = 0,
    ushort Source = 0,
    byte Platform = 0)
{
    /// <summary>
    /// Declaring a property with a parameter's name keeps the record from making its own; each one
    /// here is set from its parameter and stays init-only, so with-expressions can still change it.
    /// </summary>
    public Int3 Position { get; init; } = Position;

    public Vector3f Velocity { get; init; } = Velocity;

    public ushort Yaw { get; init; } = Yaw;

    public ushort Pitch { get; init; } = Pitch;

    public ushort State { get; init; } = State;

    public ushort Action { get; init; } = Action;

    public ushort Weapon { get; init; } = Weapon;

    public byte Health { get; init; } = Health;

    public byte Team { get; init; } = Team;

    public ReplicatedHumanCondition Flags { get; init; } = Flags;

    public byte Shots { get; init; } = Shots;

    public byte ActionSequence { get; init; } = ActionSequence;

    public ushort ClipTime { get; init; } = ClipTime;

    public ushort Source { get; init; } = Source;

    public byte Platform { get; init; } = Platform;
}
