using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

/// <summary>One tick's camera-facing context for the weather fields the loaded level activated</summary>
public readonly struct WeatherFrame
{
    /// <summary>The level's pinned milepostTime00</summary>
    public required float MilepostTime00 { get; init; }

    /// <summary>The player camera world position, metres</summary>
    public required Vector3d CameraPosition { get; init; }

    /// <summary>The environment scroll displacement</summary>
    public required Vector3d Scroll { get; init; }
}

/// <summary>
/// Presenter for the weather fields the loaded level activated.
/// </summary>
public interface IWeatherPresenter : IDisposable
{
    /// <summary>
    /// Only the fields activated by the loaded level are drawn; the frame carries the time, the
    /// camera position and the scroll.
    /// </summary>
    void Draw(in WeatherFrame frame);
}
