using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>
/// A level AI event as the human AI tasks see it.
/// </summary>
/// <param name="Type">The event type.</param>
/// <param name="Team">The source's allegiance.</param>
/// <param name="Flags">The source's modifiers.</param>
/// <param name="Radius">The hearing radius in the level's units.</param>
/// <param name="Position">The event's position, or null where the event
/// carries none.</param>
/// <param name="Source">The task whose action raised the event, or null
/// where it was untracked.</param>
/// <param name="Subject">The task the event concerns, or null where
/// none.</param>
/// <param name="Context">Extra state a chained event carries, or null.</param>
/// <param name="Direction">The event's direction, when it carries one.</param>
public readonly record struct HumanAiEvent(
    int Type, int Team, int Flags, float Radius,
    Vector3d? Position, GameTask? Source, GameTask? Subject, object? Context,
    Vector3f Direction = default);
