namespace FentaTec.UI.Editor.Input;

/// <summary>
/// The typed payload of a drag session: what is carried from the source that began the drag to whatever target the
/// pointer releases over. <see cref="Payload"/> is genuinely open-typed, so the target casts against the kind of
/// drag it understands — an asset arrives carrying its id, a constructor carrying the constructor itself — and
/// enforces its policy by returning rather than casting at all.
/// </summary>
/// <param name="Payload">The carried value; cast against the source's own <c>Kind</c> constant.</param>
/// <param name="Label">Drawn while the drag is in flight, beside the cursor.</param>
public sealed record DragDropData(object Payload, string Label);
