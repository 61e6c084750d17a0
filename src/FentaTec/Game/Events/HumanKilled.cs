using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>A human character died.</summary>
public readonly record struct HumanKilled(int TaskId, int Team) : IGameEvent;
