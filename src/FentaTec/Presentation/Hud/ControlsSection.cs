namespace FentaTec.Presentation.Hud;

/// <summary>A labelled group of controls lines.</summary>
public sealed record ControlsSection(string Title, IReadOnlyList<ControlsLine> Lines);
