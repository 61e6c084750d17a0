/*
 * Block-compressed texture formats; each value equals its BC number, and None is zero.
 */
namespace FentaTec.Core.Graphics;

public enum BlockFormat
{
    None = 0,
    Bc1 = 1,
    Bc7 = 7,
}
