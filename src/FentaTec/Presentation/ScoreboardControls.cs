namespace FentaTec.Presentation;

/// <summary>The scoreboard's live interaction, built afresh each frame.</summary>
/// <param name="Removable">Squads that may be confirmed for removal.</param>
/// <param name="PointerX">Pointer x in screen pixels.</param>
/// <param name="PointerY">Pointer y in screen pixels.</param>
/// <param name="Confirming">The squad awaiting confirmation, if any.</param>
public sealed record ScoreboardControls(IReadOnlySet<int> Removable,
    float PointerX, float PointerY, int? Confirming);
