/*
 * Kinds of interaction sound event: a one-shot play, and the start or stop of loop and area
 * sounds.
 */
namespace FentaTec.Game.World;

public enum InteractionSound
{
    Played,
    LoopStarted,
    LoopStopped,
    AreaStarted,
    AreaStopped
}
