namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Mission <c>AIEVENT_*</c> ordinals (<see cref="Igi2AiConstants"/>) a human sends under the name of
/// the sound it makes.
/// </summary>
public static class Igi2AiEventType
{
    /// <summary><c>AIEVENT_LADDER</c>: the sound of a body climbing a ladder.</summary>
    public const int SoundEntity = 13;
}
