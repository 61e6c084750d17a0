namespace FentaTec.Game.Igi2.World;

using FentaTec.Engine.Tasks;

/// <summary>A magic-object parameterisation: the object to load, its behaviour task, and its animation tasks.</summary>
public sealed record Igi2MagicObjType(string Name, string Model, string TaskType, IReadOnlyList<GameTask> Settings);
