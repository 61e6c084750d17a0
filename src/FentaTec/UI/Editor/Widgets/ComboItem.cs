namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// One known value a <see cref="ComboField"/> offers: the text a pick commits, and an optional note drawn muted
/// beside it (what a constant means, which folder a file sits in) that the filter also matches, less strongly.
/// </summary>
/// <param name="Value">The text committed when the entry is picked.</param>
/// <param name="Detail">The muted note beside the value, or <see langword="null"/> for none.</param>
public sealed record ComboItem(string Value, string? Detail = null);
