using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// The CVars that decide what the HUD shows. While <see cref="InSession"/> is set, the hit
/// markers and hit sounds are shown whatever the viewer's choice.
/// </summary>
[CVarContainer]
public static class HudCVars
{
    /// <summary>
    /// Every access reads GraphicsPresetRegistry.Default again. Because the static field
    /// initialisers below run once, each CVar is registered with whatever registry is default at
    /// that moment.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>Whether a session is running.</summary>
    public static bool InSession { get; set; }

    /// <summary>
    /// Whether hits are marked: always in a session, otherwise as the viewer chose.
    /// </summary>
    public static bool ShowsHitMarkers => InSession || HitMarkers.Value;

    /// <summary>
    /// Whether hits are heard: always in a session, otherwise as the viewer chose.
    /// </summary>
    public static bool SoundsHits => InSession || HitSounds.Value;

    /// <summary>
    /// Presets.Define pairs a CVar with one value per preset, v0 to v3, given as strings in the
    /// CVar's own syntax ("0"/"1", a number, or a choice name such as "contextual"). Every value
    /// has to parse for that CVar's type and lie within its range. In this class v0 mostly restores
    /// the original look: features off, full density and a damage flash of "1". v1 to v3 match the
    /// defaults. RetailHudScale is created with CVar.Int directly, so presets never change it. The
    /// binocular ranges use the same number in all four presets, so picking a preset resets them to
    /// 150 and 250.
    /// </summary>
    public static readonly BoolCVar RemasteredHud = Presets.Define(
        CVar.Bool(
            "r_remastered_hud",
            defaultValue: true,
            help: "Draw the remaster HUD. Off uses IGI1's original health, weapon, action and timer display."),
        "0", "1", "1", "1");

    /// <summary>
    /// The original HUD's magnification: 0 fits it to the screen's height, 1 draws it at its
    /// own size.
    /// </summary>
    public static readonly NumericCVar<int> RetailHudScale = CVar.Int(
        "hud_retail_scale",
        defaultValue: 0,
        minimum: 0,
        maximum: 8,
        help:
            "Magnify the original HUD: 0 fits it to the screen's height, 1 draws it at its own size as the original does.");

    /// <summary>
    /// The remaster HUD's visor: project it as on a visor - curvature, fringe, scanlines, glow
    /// and hit effects.
    /// </summary>
    public static readonly BoolCVar HudFx = Presets.Define(
        CVar.Bool(
            "r_hud_fx",
            defaultValue: true,
            help:
                "With the remaster HUD, project it as on a visor: curvature, fringe, scanlines, glow and hit effects."),
        "0", "1", "1", "1");

    /// <summary>How strong the visor effects are, 0 to 1.</summary>
    public static readonly NumericCVar<float> HudFxIntensity = Presets.Define(
        CVar.Float(
            "r_hud_fx_intensity",
            defaultValue: 1.0f,
            minimum: 0.0f,
            maximum: 1.0f,
            help: "Strength of the remaster HUD's visor effects, 0 to 1."),
        "0", "1", "1", "1");

    /// <summary>How much of the remaster HUD stays up: full, contextual or minimal.</summary>
    public static readonly EnumCVar<HudDensity> HudDensity = Presets.Define(
        CVar.Choice(
            "r_hud_density",
            FentaTec.Rendering.HudDensity.Contextual,
            help: "How much of the remaster HUD stays up: full, contextual or minimal."),
        "full", "contextual", "contextual", "contextual");

    /// <summary>
    /// The remaster HUD trails the view a few pixels as it turns, then settles.
    /// </summary>
    public static readonly BoolCVar HudSway = Presets.Define(
        CVar.Bool(
            "r_hud_sway",
            defaultValue: true,
            help:
                "With the remaster HUD, let it trail the view a few pixels as it turns, then settle."),
        "0", "1", "1", "1");

    /// <summary>
    /// Say at the top of the screen how far the soldiers are onto the player.
    /// </summary>
    public static readonly BoolCVar HudThreat = Presets.Define(
        CVar.Bool(
            "r_hud_threat",
            defaultValue: true,
            help:
                "With the remaster HUD, say at the top of the screen how far the soldiers are onto you: searching, suspicious, alarm, detected."),
        "0", "1", "1", "1");

    /// <summary>
    /// The remaster HUD's crosshair: a clean mark shaped to each kind of weapon, which opens as
    /// the operative fires and turns red over an enemy.
    /// </summary>
    public static readonly BoolCVar Crosshair = Presets.Define(
        CVar.Bool(
            "r_crosshair",
            defaultValue: true,
            help:
                "With the remaster HUD, a clean crosshair shaped to each kind of weapon that opens as you fire and turns red over an enemy."),
        "0", "1", "1", "1");

    /// <summary>
    /// Mark on the crosshair when a round hits and when it kills. Shown in a session whatever
    /// this says; see <see cref="ShowsHitMarkers"/>.
    /// </summary>
    public static readonly BoolCVar HitMarkers = Presets.Define(
        CVar.Bool(
            "r_hit_markers",
            defaultValue: true,
            help:
                "On the crosshair, either display's, a mark when a round hits and a red cross when it kills: soldiers and other players."),
        "0", "1", "1", "1");

    /// <summary>
    /// Play a tick when a round hits and a deeper one when it kills. Played in a session
    /// whatever this says; see <see cref="SoundsHits"/>.
    /// </summary>
    public static readonly BoolCVar HitSounds = Presets.Define(
        CVar.Bool(
            "r_hit_sounds",
            defaultValue: true,
            help:
                "A short tick when a round hits and a deeper one when it kills, in either display: soldiers and other players."),
        "0", "1", "1", "1");

    /// <summary>Show the glint of a hostile sniper's scope on you in the remaster HUD.</summary>
    public static readonly BoolCVar ScopeGlint = Presets.Define(
        CVar.Bool(
            "r_scope_glint",
            defaultValue: true,
            help:
                "With the remaster HUD, a sniper who has you in his sights shows the glint of his scope."),
        "0", "1", "1", "1");

    /// <summary>
    /// Mark the current objective's place in the level.
    /// </summary>
    public static readonly BoolCVar WorldObjective = Presets.Define(
        CVar.Bool(
            "r_world_objective",
            defaultValue: true,
            help:
                "With the remaster HUD, project the current objective onto its place in the level."),
        "0", "1", "1", "1");

    /// <summary>
    /// Mark usable objects in the world instead of the centred text prompt.
    /// </summary>
    public static readonly BoolCVar InteractionPrompt = Presets.Define(
        CVar.Bool(
            "r_interaction_prompt",
            defaultValue: true,
            help:
                "With the remaster HUD, mark usable objects in the world. Off is the centred text prompt."),
        "0", "1", "1", "1");

    /// <summary>
    /// The map computer's layout: the full-screen tactical interface, or off for the retail
    /// handheld panel.
    /// </summary>
    public static readonly BoolCVar TacticalComputer = Presets.Define(
        CVar.Bool(
            "r_computer_tactical",
            defaultValue: true,
            help:
                "Draw the map computer as the full-screen tactical interface. Off is the retail handheld panel."),
        "0", "1", "1", "1");

    /// <summary>
    /// The binocular's lens: on applies the remastered glass-lens transform - tint, bloom and
    /// bezel vignette.
    /// </summary>
    public static readonly BoolCVar BinocularLens = Presets.Define(
        CVar.Bool(
            "r_binocular_lens",
            defaultValue: true,
            help:
                "Apply the remastered binocular's glass-lens transform (tint, bloom, bezel vignette)."),
        "0", "1", "1", "1");

    /// <summary>
    /// Glow binocular-detected enemies through walls while the remastered optics are up.
    /// </summary>
    public static readonly BoolCVar BinocularOutline = Presets.Define(
        CVar.Bool(
            "r_binocular_outline",
            defaultValue: true,
            help:
                "Glow binocular-detected enemies through walls while the remastered optics are up."),
        "0", "1", "1", "1");

    /// <summary>
    /// Draw the binoculars' highlight as a soft outline over a faint fill rather than as a glow.
    /// </summary>
    public static readonly BoolCVar BinocularSilhouette = Presets.Define(
        CVar.Bool(
            "r_binocular_silhouette",
            defaultValue: true,
            help:
                "Draw the binoculars' highlight as a soft outline over a faint fill, rather than as a glow."),
        "0", "1", "1", "1");

    /// <summary>
    /// How far, in metres, the remastered binocular detector marks a contact at the default zoom.
    /// </summary>
    public static readonly NumericCVar<float> BinocularRange = Presets.Define(
        CVar.Float(
            "r_binocular_range",
            defaultValue: 150.0f,
            minimum: 50.0f,
            maximum: 4000.0f,
            help:
                "Range, in metres, the remastered binocular detector marks a contact at, at the default zoom."),
        "150", "150", "150", "150");

    /// <summary>
    /// How far, in metres, the remastered binocular detector marks a contact at the tightest zoom.
    /// </summary>
    public static readonly NumericCVar<float> BinocularRangeZoomed = Presets.Define(
        CVar.Float(
            "r_binocular_range_zoomed",
            defaultValue: 250.0f,
            minimum: 50.0f,
            maximum: 4000.0f,
            help:
                "Range, in metres, the remastered binocular detector marks a contact at, at the tightest zoom."),
        "250", "250", "250", "250");

    /// <summary>
    /// Draw mission messages as tactical cards, off for the retail message block.
    /// </summary>
    public static readonly BoolCVar TacticalMessages = Presets.Define(
        CVar.Bool(
            "r_messages_tactical",
            defaultValue: true,
            help:
                "With the remaster HUD, draw mission messages as tactical cards. Off is the retail message block."),
        "0", "1", "1", "1");

    /// <summary>
    /// How red the screen goes when the player is hit, 0 to 1; 1 is the original's strength and
    /// 0 removes it.
    /// </summary>
    public static readonly NumericCVar<float> DamageFlash = Presets.Define(
        CVar.Float(
            "r_damage_flash",
            defaultValue: 0.55f,
            minimum: 0.0f,
            maximum: 1.0f,
            help:
                "How red the screen goes when you are hit. 1 is the original's strength, 0 removes it."),
        "1", "0.55", "0.55", "0.55");
}
