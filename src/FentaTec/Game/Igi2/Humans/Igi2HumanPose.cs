namespace FentaTec.Game.Igi2.Humans;

/// <summary>The human's three poses.</summary>
public enum Igi2HumanPose
{
    /// <summary>
    /// The values start at 0, with standing as the default.
    /// </summary>
    Standing = 0,
    Crouching = 1,
    LyingFlat = 2,
}
