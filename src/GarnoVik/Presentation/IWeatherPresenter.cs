/*
 * Draws weather each frame from a read-only, by-reference frame value; disposable.
 */
using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

public interface IWeatherPresenter : IDisposable
{
    void Draw(in WeatherFrame frame);
}
