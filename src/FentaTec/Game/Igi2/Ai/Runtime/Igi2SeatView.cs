using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>Seat placement as the AI consumer sees it: a world position and an orientation triple.</summary>
public sealed record Igi2SeatView(Vector3d Position, float[] Orientation);
