/*
 * One sampled input snapshot, which ITitlePlayer.Tick takes by in reference.
 */
namespace FentaTec.Game.Player;

/// <summary>
/// Trailing parameters default to off, zero or None, so callers may omit them.
/// </summary>
public readonly record struct TitlePlayerInput(
    float MouseX, float MouseY, PlayerAction Held, PlayerAction Pressed, float MouseSensitivity,
    bool InvertMouse, bool BreakCutscene = false, bool UnfilteredMouse = false,
    ulong TitleHeld = 0, ulong TitlePressed = 0, TitleRawKeys Raw = TitleRawKeys.None);
