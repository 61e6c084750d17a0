using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

/// <summary>One tick's camera-facing context for the reactive forest</summary>
public readonly struct ForestFrame
{
    /// <summary>Wind speed driving the vegetation jitter; 0 is still air</summary>
    public required float WindSpeed { get; init; }

    /// <summary>Eye → controller, metres</summary>
    public required Vector3f EyeToController { get; init; }

    /// <summary>View-model adapters and their distance, metres</summary>
    public (int Count, float Distance) ViewModelAdapters { get; init; }

    /// <summary>View arms, metres</summary>
    public float[]? ViewArms { get; init; }

    /// <summary>Counter controllers as (eye→controller, world position), metres</summary>
    public IReadOnlyList<(Vector3f EyeToController, Vector3d Position)>? CounterControllers { get; init; }

    /// <summary>Counter→character vectors, metres</summary>
    public IReadOnlyList<Vector3f>? CounterToCharacter { get; init; }

    /// <summary>The player camera world position, metres</summary>
    public required Vector3d CameraPosition { get; init; }
}

/// <summary>
/// Presenter for the reactive forest.
/// </summary>
public interface IForestPresenter : IDisposable
{
    /// <summary>Trees currently visible</summary>
    int VisibleTreeCount { get; }

    /// <summary>One-line summary of the current frame's forest state</summary>
    string Summary { get; }

    /// <summary>
    /// The frame carries the wind and the camera context for one tick; the optional lists may be
    /// null.
    /// </summary>
    void Draw(in ForestFrame frame);
}
