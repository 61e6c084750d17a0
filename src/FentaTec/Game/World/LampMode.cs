/*
 * Lamp states: on, off or broken.
 */
namespace FentaTec.Game.World;

public enum LampMode
{
    On,
    Off,
    Broken
}
