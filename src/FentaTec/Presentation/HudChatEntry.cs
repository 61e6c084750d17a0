namespace FentaTec.Presentation;

/// <summary>
/// State of the chat compose box. <c>Caret</c> is a char index into <see cref="Text"/>.
/// </summary>
public sealed record HudChatEntry(
    string Text, int Caret, bool Team,
    int Scroll, bool CaretOn,
    bool Touch,
    float KeyboardInset);
