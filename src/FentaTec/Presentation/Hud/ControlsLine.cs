namespace FentaTec.Presentation.Hud;

/// <summary>One row of the controls reference: the key(s) and the action they perform.</summary>
public sealed record ControlsLine(IReadOnlyList<string> Keys, string Action);
