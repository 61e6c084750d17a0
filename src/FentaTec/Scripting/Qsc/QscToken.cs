namespace FentaTec.Scripting.Qsc;

/// <summary>
/// One token together with where it starts in the source.
/// </summary>
/// <param name="Kind">The token's kind.</param>
/// <param name="Text">The token's source text.</param>
/// <param name="Integer">The value of an <see cref="QscTokenKind.Integer"/>; zero otherwise.</param>
/// <param name="Real">The value of a <see cref="QscTokenKind.Real"/>; zero otherwise.</param>
/// <param name="Position">Where the token starts in the source.</param>
public readonly record struct QscToken(
    QscTokenKind Kind,
    string Text,
    int Integer,
    float Real,
    QscSourcePosition Position);
