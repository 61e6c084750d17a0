using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// Where the rounds land: the muzzle flash, the impact marks and the
/// bomb's blast.
/// </summary>
[CVarContainer]
public static class CombatEffectCVars
{
    /// <summary>
    /// Every setting here registers its per-quality values with the shared default registry.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// The muzzle flash's brightness: 1 is the original's.
    /// </summary>
    public static readonly NumericCVar<float> MuzzleFlash = Presets.Define(
        CVar.Float("r_muzzle_flash", 1.0f, 0.0f, 1.0f, CVarOptions.Archive,
            "Muzzle flash brightness. 1 is the original's, 0 removes it."),
        "1", "0.45", "0.45", "0.45");

    /// <summary>
    /// Whether the original's impact dust, surface chips and blood are drawn.
    /// </summary>
    public static readonly BoolCVar ImpactEffects = Presets.Define(
        CVar.Bool("r_impact_effects", true, CVarOptions.Archive,
            "Draw the original's impact dust, surface chips and blood."),
        "1", "1", "1", "1");

    /// <summary>
    /// The particle bursts at each impact: sparks, dust and debris,
    /// picked by the surface the round struck. 0 turns them off.
    /// </summary>
    public static readonly NumericCVar<float> ImpactParticles = Presets.Define(
        CVar.Float("r_impact_particles", 1.0f, 0.0f, 2.0f, CVarOptions.Archive,
            "Particle bursts where rounds land: sparks, dust and debris by surface. 0 turns them off."),
        "0", "1", "1", "1");

    /// <summary>
    /// Whether rounds leave marks on surfaces.
    /// </summary>
    public static readonly BoolCVar BulletMarks = Presets.Define(
        CVar.Bool("r_bulletmarks", true, CVarOptions.Archive,
            "Draw the marks rounds leave on surfaces."),
        "1", "1", "1", "1");

    /// <summary>
    /// How the search and destroy bomb explodes: 0 the original's rocket
    /// fire, 1 adds the light, shockwave, shake and debris, 2 the
    /// volumetric fireball.
    /// </summary>
    public static readonly NumericCVar<int> BlastQuality = Presets.Define(
        CVar.Int("r_blast_quality", 2, 0, 2, CVarOptions.Archive,
            "The search and destroy bomb's blast: 0 the original's rocket fire, 1 adds light, shockwave, shake and debris, 2 the volumetric fireball."),
        "0", "1", "2", "2");

    /// <summary>
    /// How hard the blast shakes the view, 0 to 1.
    /// </summary>
    public static readonly NumericCVar<float> BlastShake = Presets.Define(
        CVar.Float("r_blast_shake", 1.0f, 0.0f, 1.0f, CVarOptions.Archive,
            "How hard the bomb's blast shakes the view, 0 to 1. The original's own explosion shake is unaffected."),
        "0", "1", "1", "1");
}
