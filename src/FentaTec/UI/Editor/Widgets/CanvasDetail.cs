namespace FentaTec.UI.Editor.Widgets;

/// <summary>One labelled fact shown beside a canvas — a dimension, a frame
/// rate, a memory total. It is plain data: the host names the fact, so a
/// canvas reports <see cref="IEditorCanvas.Details"/> without knowing
/// anything about labels, and the chrome lays them all out the same way.</summary>
/// <remarks>
/// <para>
/// <see cref="Tooltip"/> says more than the value can: what a
/// pixel counter's "Time" is measured on, or why "FPS" is twice the game's.
/// </para>
/// </remarks>
public sealed record CanvasDetail(string Label, string Value, string Tooltip);
