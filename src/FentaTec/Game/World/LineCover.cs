/*
 * Cover classes along a line with explicit values, rising from open through moving object to
 * solid.
 */
namespace FentaTec.Game.World;

public enum LineCover
{
    Open = 0,
    MovingObject = 1,
    Solid = 2
}
