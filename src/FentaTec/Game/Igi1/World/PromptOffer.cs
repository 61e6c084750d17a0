namespace FentaTec.Game.Igi1.World;

/// <summary>One open prompt, what retail keeps on <c>continueMenuItem</c> between frames.</summary>
/// <param name="AnchorUnits">The eye's target, the speaker's or the pickup's own point, for the button to stop meaning there.</param>
/// <param name="Activate">The press it was offered for.</param>
public sealed record PromptOffer(string Title, Core.Numerics.Vector3d AnchorUnits, Action Activate);
