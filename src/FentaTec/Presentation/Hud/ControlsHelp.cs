namespace FentaTec.Presentation.Hud;

/// <summary>
/// The help popup's content (CE's <c>CCtrlsHelpWin</c>): the grid of command/key rows plus the wide-screen
/// expanded-view footer lines, resolved from the live ini bindings. Render-free and unit-testable.
/// </summary>
/// <param name="HoldKey">Footer line 1 — driving-cam and third-person zoom controls.</param>
/// <param name="Mode">Footer line 3 — aim mode, auto-pickup and drive-mouse-look state.</param>
public sealed record ControlsHelp(IReadOnlyList<ControlsSection> Sections, string HoldKey, string Mode);
