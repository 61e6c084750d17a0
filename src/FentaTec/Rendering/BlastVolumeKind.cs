namespace FentaTec.Rendering;

/// <summary>
/// What the volume being compiled is, which fixes both the noise field and the contour semantics.
/// </summary>
/// <remarks>
/// A fireball is a conserved mass: it keeps roughly its volume as it cools instead of shrinking
/// away, so its plume coefficient carries no decay and its degree falls with breakup rather than
/// with height from the start. Collapse dust is the opposite - its total mass genuinely decays,
/// so its coefficient is additionally weighted by the game's own ten-slot decay table.
///
/// The distinction matters because it decides whether the volume is a solid body you can see your
/// way through or a haze that obscures whatever is behind it. A fireball that relaxed as fast as
/// dust would be semi-transparent within the first second instead of holding its shape; a dust
/// cloud that never decayed would hang forever.
///
/// The two fields also differ spatially. A fireball is a sphere whose turbulence scales off its
/// own size. Dust is a rising, expanding deposit: a low base ellipsoid that widens as it climbs
/// and thins with height, with <c>blastCenterDip</c> giving the max-slot cluster a sunken centre.
/// The placement, anchoring to the ground and dip table are identical for both kinds - what the
/// game derived once is the scene, and the kind only chooses how that scene is contoured.
/// </remarks>
public enum BlastVolumeKind
{
    /// <summary>A conserved fireball.</summary>
    Fireball = 0,

    /// <summary>A collapse's dust deposit, carrying the ledger's decay weighting.</summary>
    CollapseDust = 1,
}
