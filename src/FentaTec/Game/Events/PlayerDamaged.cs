using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>The player lost health.</summary>
public readonly record struct PlayerDamaged(float Damage, float RemainingFraction) : IGameEvent;
