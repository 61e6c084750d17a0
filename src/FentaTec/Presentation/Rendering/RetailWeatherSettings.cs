using FentaTec.Core.Graphics;

namespace FentaTec.Presentation.Rendering;

/// <summary>What to rain or snow, where the levels disagree.</summary>
public readonly record struct RetailWeatherSettings(
    bool Rain, float StartMetres, float EndMetres, Bgra32 Colour, Func<bool> Falling);
