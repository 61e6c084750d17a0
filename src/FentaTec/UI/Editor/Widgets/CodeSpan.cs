using FentaTec.Core.Graphics;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>One coloured run of a line in a <see cref="CodeEditor"/>: <paramref name="Length"/>
/// characters from <paramref name="Start"/>, drawn in <paramref name="Colour"/>. Characters no
/// span covers take the theme's text colour.</summary>
public readonly record struct CodeSpan(int Start, int Length, Bgra32 Colour);
