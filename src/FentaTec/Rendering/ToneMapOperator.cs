/*
 * Tone-mapping operator selection: none, neutral, ACES or AgX.
 */
namespace FentaTec.Rendering;

public enum ToneMapOperator
{
    None = 0,
    Neutral = 1,
    Aces = 2,
    Agx = 3,
}
