namespace FentaTec.Game.Player;

/// <summary>
/// A title's mouse-look arithmetic: the gamma and pitch that one input frame's mouse turns the
/// given ones into (<see cref="TitleLookPreview"/>).
/// </summary>
public delegate (float Gamma, float Pitch) TitleLookTurn(
    float mouseX, float mouseY, float sensitivity, bool invertMouse, float gamma, float pitch);
