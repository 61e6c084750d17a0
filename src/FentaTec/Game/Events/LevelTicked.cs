using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>One logic tick of the level ran.</summary>
public readonly record struct LevelTicked(int Tick) : IGameEvent;
