using FentaTec.Game.Multiplayer;

namespace FentaTec.Presentation;

/// <summary>
/// One line of the chat / kill feed.
/// </summary>
public readonly record struct HudChatLine(string Name, string Text, float Opacity, ChatKind Kind = ChatKind.All, bool Enemy = false, bool Dead = false);
