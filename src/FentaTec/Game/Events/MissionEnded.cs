using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>A mission ended.</summary>
public readonly record struct MissionEnded(int MissionId, bool Completed) : IGameEvent;
