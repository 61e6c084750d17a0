namespace FentaTec.Rendering;

/// <summary>
/// The loading backdrop's material, and the clock that drives its moving parts.
/// </summary>
/// <remarks>
/// <see cref="TimeSeconds"/> is the clock the moving parts are keyed to: the other
/// inputs may all be unchanged between two frames.
/// </remarks>
public readonly record struct LoadingBackdropSettings(
    float TimeSeconds,
    float Blur,
    float Desaturation,
    float Vignette,
    float Zoom,
    float Grain,
    float Scanlines,
    float Opacity,
    float Letterbox,
    bool HasPicture,
    float AspectRatio,
    float Sweep);
