using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>One frame of an I.G.I. 2 spline sweep: an orientation and a position, and nothing else.</summary>
public readonly record struct Igi2SplineFrame(Matrix3f Orientation, Vector3f Position);
