namespace FentaTec.Rendering.Headless;

/// <summary>One recorded HUD layer request: whether it composed, how many draws preceded it,
/// and the effect settings it carried.</summary>
public sealed record HudLayerEvent(bool Composed, int DrawsBefore, HudFxSettings Fx);
