/*
 * Immutable value holding a status message's text, revealed-character count, frame and cutscene
 * flag.
 */
namespace FentaTec.Game.World;

public readonly record struct StatusMessageDisplay(
    string Text,
    int RevealedCharacters,
    int DisplayFrame,
    bool IsCutscene,
    string Portrait = "");
