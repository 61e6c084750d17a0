using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;

namespace GarnoVik.Game;

/// <summary>
/// The gameplay behaviours that decide how much of the original the port reproduces and how
/// much it improves.
/// </summary>
[CVarContainer]
public static class GameplayCVars
{
    /// <summary>The gameplay presentation profile; changing it applies it through <see cref="Apply"/>.</summary>
    public static readonly EnumCVar<GameplayProfile> Preset = CVar.Choice(
        "g_preset",
        GameplayProfile.Enhanced,
        description: "Gameplay presentation profile: vanilla restores the original's canned death animations.");

    /// <summary>A killed soldier collapses by simulating the round that killed them.</summary>
    public static readonly BoolCVar Ragdoll = CVar.Bool(
        "g_ragdoll",
        false,
        description: "Simulate the dead instead of playing the original's canned death animations.");

    /// <summary>Dropped and demolished objects fall as rigid bodies and land where they land.</summary>
    public static readonly BoolCVar RealisticDrops = GraphicsPresetRegistry.Default.Define(
        CVar.Bool(
            "g_realistic_drops",
            true,
            description:
            "Dropped weapons fall as real rigid bodies. Off drops them the way the original does."),
        "0",
        "1",
        "1",
        "1");

    /// <summary>
    /// Whether the player keeps travelling the way he is facing as he turns.
    /// </summary>
    public static readonly BoolCVar SteadyTurns = GraphicsPresetRegistry.Default.Define(
        CVar.Bool(
            "g_steady_turns",
            true,
            description:
            "I.G.I. 2's player keeps moving the way he faces as he turns. Off drifts sideways after a turn, "
            + "as the original does."),
        "0",
        "1",
        "1",
        "1");

    /// <summary>
    /// Scales the impulse a killing round gives a ragdoll; 0 applies none.
    /// </summary>
    public static readonly NumericCVar<float> RagdollForce = CVar.Float(
        "g_ragdoll_force",
        1.5f,
        minimum: 0f,
        maximum: 8f,
        description: "How hard a round throws the body it kills. 0 makes them simply fall.");

    /// <summary>
    /// Scales corpse gravity only, clamped to 0.1–2 so a body always falls.
    /// </summary>
    public static readonly NumericCVar<float> RagdollGravity = CVar.Float(
        "g_ragdoll_gravity",
        0.7f,
        minimum: 0.1f,
        maximum: 2f,
        description: "How fast a corpse falls, as a fraction of real gravity. 1 is physically honest.");

    /// <summary>
    /// Clamped to at least one substep so the solver always advances each tick.
    /// </summary>
    public static readonly NumericCVar<int> RagdollSubsteps = CVar.Int(
        "g_ragdoll_substeps",
        8,
        minimum: 1,
        maximum: 64,
        description: "Ragdoll solver substeps per tick. Higher is stiffer and more expensive.");

    /// <summary>
    /// Off keeps hit-scan rounds; the drag, gravity and flight settings below only matter when this
    /// is on.
    /// </summary>
    public static readonly BoolCVar Ballistics = CVar.Bool(
        "g_ballistics",
        false,
        description:
        "Tactical ballistics: rounds fly with travel time, drop and drag instead of hitting instantly.");

    /// <summary>
    /// 0 removes drag entirely; values above 1 exaggerate the per-calibre model.
    /// </summary>
    public static readonly NumericCVar<float> BallisticsDrag = CVar.Float(
        "g_ballistics_drag",
        1f,
        minimum: 0f,
        maximum: 4f,
        description: "Air drag on ballistic rounds. 0 is a vacuum, 1 the per-calibre model.");

    /// <summary>
    /// A fraction of real gravity; 0 gives flat trajectories.
    /// </summary>
    public static readonly NumericCVar<float> BallisticsGravity = CVar.Float(
        "g_ballistics_gravity",
        1f,
        minimum: 0f,
        maximum: 2f,
        description: "Bullet drop on ballistic rounds, as a fraction of real gravity.");

    /// <summary>
    /// A floor on open-air flight time, applied even when the weapon's range would end the round
    /// sooner.
    /// </summary>
    public static readonly NumericCVar<float> BallisticsMinimumFlight = CVar.Float(
        "g_ballistics_min_flight",
        2f,
        minimum: 0f,
        maximum: 10f,
        description:
        "The least seconds a ballistic round flies in open air, whatever its weapon's range says.");

    /// <summary>
    /// Only changes what is drawn for AI fire, not where its rounds go.
    /// </summary>
    public static readonly BoolCVar BallisticsAiTracers = CVar.Bool(
        "g_ballistics_ai_tracers",
        true,
        description: "Draw ballistic streaks for AI fire while g_ballistics is on. Visual only.");

    /// <summary>
    /// Applies to both hit-scan and ballistic rounds, so it is independent of g_ballistics.
    /// </summary>
    public static readonly BoolCVar BallisticsImpactSounds = CVar.Bool(
        "g_ballistics_impact_sounds",
        true,
        description: "Play the struck material's own impact sound for hit-scan and ballistic rounds.");

    /// <summary>
    /// Draws the player from behind instead of through their own eyes.
    /// </summary>
    public static readonly BoolCVar ThirdPerson = CVar.Bool(
        "g_thirdperson",
        false,
        CVarOptions.None,
        description: "Draw the player from behind instead of through their own eyes.");

    /// <summary>
    /// How far behind the player the camera sits.
    /// </summary>
    public static readonly NumericCVar<float> ThirdPersonDistance = CVar.Float(
        "g_thirdperson_distance",
        2.6f,
        minimum: 0.5f,
        maximum: 8f,
        description: "How far behind the player the third-person camera sits, in metres.");

    /// <summary>
    /// How far right of the player's eye the camera sits; 0 centres it behind their head.
    /// </summary>
    public static readonly NumericCVar<float> ThirdPersonShoulder = CVar.Float(
        "g_thirdperson_shoulder",
        0.55f,
        minimum: -2f,
        maximum: 2f,
        description:
        "How far right of the player the third-person camera sits, in metres. 0 centres it behind them.");

    /// <summary>
    /// How far above the player's eye the camera sits.
    /// </summary>
    public static readonly NumericCVar<float> ThirdPersonHeight = CVar.Float(
        "g_thirdperson_height",
        0.25f,
        minimum: -1f,
        maximum: 2f,
        description: "How far above the player's eye the third-person camera sits, in metres.");

    /// <summary>
    /// How long the camera takes to arrive, in seconds.
    /// </summary>
    public static readonly NumericCVar<float> ThirdPersonBlend = CVar.Float(
        "g_thirdperson_blend",
        0.35f,
        minimum: 0f,
        maximum: 2f,
        description: "How long the camera takes to travel between the first- and third-person views, in seconds.");

    /// <summary>
    /// Switching profile applies it.
    /// </summary>
    static GameplayCVars() => Preset.Changed += (_, _) => Apply(Preset.Value);

    /// <summary>
    /// Applies <paramref name="profile"/>: the vanilla profile turns ragdolls and ballistics off;
    /// any other profile leaves every behaviour as it is.
    /// </summary>
    public static void Apply(GameplayProfile profile)
    {
        // Only the vanilla profile forces values; switching back to another profile does not turn
        // ragdolls or ballistics back on.
        if (profile == GameplayProfile.Vanilla)
        {
            // Setting these may raise their own Changed handlers.
            Ragdoll.Value = false;
            Ballistics.Value = false;
        }
    }
}
