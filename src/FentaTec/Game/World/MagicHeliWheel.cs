namespace FentaTec.Game.World;

/// <summary>
///     A rotary craft's hover lift damper: the leg travel and the touch-down point.
/// </summary>
public readonly record struct MagicHeliWheel(float Travel, float BottomOut);
