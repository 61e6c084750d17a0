/*
 * Lists icon choices with explicit values, where None is -1 and drawn icons start at zero.
 */
namespace FentaTec.UI.Kit.Widgets;

public enum PrimaryActionIcon
{
    None = -1,
    Arrow = 0,
    Play = 1,
    Download = 2,
    Pause = 3
}
