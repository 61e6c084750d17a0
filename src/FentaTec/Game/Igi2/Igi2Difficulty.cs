namespace FentaTec.Game.Igi2;

/// <summary>
/// The difficulty levels by their index, the order the <c>GD_*</c> constants register in
/// (<see cref="Config.Igi2ConfigConstants.Difficulties"/>).
/// </summary>
public static class Igi2Difficulty
{
    /// <summary><c>GD_1</c>, the easiest level.</summary>
    public const int Easy = 0;
}
