using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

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
