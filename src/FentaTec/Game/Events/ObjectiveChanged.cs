using FentaTec.Engine.Events;
using FentaTec.Game.World;

namespace FentaTec.Game.Events;

/// <summary>A mission objective slot changed.</summary>
public readonly record struct ObjectiveChanged(
    int Slot,
    MissionObjectiveState State,
    string Text) : IGameEvent;
