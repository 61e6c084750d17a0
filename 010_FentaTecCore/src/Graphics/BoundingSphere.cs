using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics;

/// <summary>
/// A sphere, given by its centre and radius, that bounds a piece of geometry.
/// </summary>
public readonly record struct BoundingSphere(Vector3f Centre, float Radius);
