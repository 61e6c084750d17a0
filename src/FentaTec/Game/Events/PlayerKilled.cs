using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>The player was killed.</summary>
public readonly record struct PlayerKilled() : IGameEvent;
