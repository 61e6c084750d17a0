using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>An alarm was raised or cleared.</summary>
public readonly record struct AlarmChanged(bool On) : IGameEvent;
