using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The frustum and the eye that the terrain's visibility decision is made from,
/// carried together so the two always belong to the same frame.
/// </summary>
public readonly struct Igi2TerrainView(Vector3d eye, ReadOnlySpan<Vector3f> planeNormals)
{
    /// <summary>
    /// The span is copied, so the view keeps its planes after the caller's buffer is reused.
    /// </summary>
    private readonly Vector3f[]? _normals = planeNormals.IsEmpty ? null : planeNormals.ToArray();

    public Vector3d Eye { get; } = eye;

    /// <summary>
    /// An empty span is returned when there are no planes, including for a default instance.
    /// </summary>
    public ReadOnlySpan<Vector3f> PlaneNormals => _normals ?? [];
}
