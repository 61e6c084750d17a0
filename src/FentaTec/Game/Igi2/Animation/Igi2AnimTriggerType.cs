using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Animation;

/// <summary><c>CharacterModel::AnimTriggers</c>, one entry: a declared trigger type.</summary>
/// <param name="Id">The data the clip carries and <see cref="Igi2AnimController"/> fires.</param>
/// <param name="TaskType">The task type id the trigger belongs to, in its low 16 bits.</param>
/// <param name="Parameters">The call's remaining arguments, in order.</param>
public sealed record Igi2AnimTriggerType(
	int Id,
	int TaskType,
	IReadOnlyList<QvmValue> Parameters);
