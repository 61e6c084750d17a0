/*
 * Index element width, either 16-bit or 32-bit unsigned.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiIndexFormat
{
    Uint16,
    Uint32
}
