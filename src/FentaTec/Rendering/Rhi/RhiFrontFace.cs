/*
 * Winding order that counts as front-facing; CounterClockwise is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiFrontFace
{
    CounterClockwise,
    Clockwise
}
