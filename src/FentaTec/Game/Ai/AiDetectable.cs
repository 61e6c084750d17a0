using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>
/// The detection cycle's view of an offered human.
/// </summary>
public readonly record struct AiDetectable(object Key, Vector3d Mark, Vector3d Origin,
    int Team, bool Alive, GameTask? Task = null);
