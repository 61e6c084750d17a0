/*
 * Chooses how the display window is presented: windowed, borderless or fullscreen.
 */
namespace FentaTec.Rendering;

public enum DisplayWindowMode
{
    Windowed,
    Borderless,
    Fullscreen,
}
