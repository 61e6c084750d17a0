using System;
using FentaTec.Core.Graphics;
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

    /// <summary>
    /// The view from <paramref name="camera"/>: its position is the eye, and the four side planes
    /// of a frustum <paramref name="verticalFieldOfView"/> radians high and
    /// <paramref name="aspectRatio"/> times as wide pass through it, each normal pointing out of
    /// the view, so a point lies outside a plane when its offset from the eye dots positive.
    /// </summary>
    public static Igi2TerrainView FromCamera(in Camera3D camera, float verticalFieldOfView, float aspectRatio)
    {
        // The camera's rows are its right, up and forward directions.
        Vector3f right = camera.Orientation.Row1;
        Vector3f up = camera.Orientation.Row2;
        Vector3f forward = camera.Orientation.Row3;
        float tanY = MathF.Tan(verticalFieldOfView * 0.5f);
        float tanX = tanY * aspectRatio;
        ReadOnlySpan<Vector3f> normals =
        [
            (right - forward * tanX).NormalizedOrSelf(),
            (-right - forward * tanX).NormalizedOrSelf(),
            (up - forward * tanY).NormalizedOrSelf(),
            (-up - forward * tanY).NormalizedOrSelf(),
        ];
        return new Igi2TerrainView(camera.Position, normals);
    }
}
