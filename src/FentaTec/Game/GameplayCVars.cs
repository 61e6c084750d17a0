/*
 * Declares the gameplay console variables as static fields of one container, each created with a
 * name, a default, options and help text. Three of the booleans are also handed to the shared
 * preset registry with one value per profile. The static constructor links the Preset choice to
 * Apply, so changing the profile reacts at once. The constructor runs when
 * CVarRegistrations.RegisterAll forces it at module initialization, or earlier if the class is
 * touched first.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Game;

// Which gameplay the player meets. Choosing the vanilla profile turns the
// ragdoll off.
[CVarContainer]
public static class GameplayCVars
{
    public static readonly EnumCVar<GameplayProfile> Preset = CVar.Choice(
        "g_preset", GameplayProfile.Enhanced, CVarOptions.Archive,
        "Gameplay presentation profile: vanilla restores the original's canned death animations.");

    public static readonly BoolCVar Igi1Saves = CVar.Bool(
        "g_igi1_saves", true, CVarOptions.Archive,
        "Offer save games in Project I.G.I., which the original never had. "
        + "Off plays a mission through in one go.");

    public static readonly BoolCVar Ragdoll = CVar.Bool(
        "g_ragdoll", false, CVarOptions.Archive,
        "Simulate the dead instead of playing the original's canned death animations.");

    /// <summary>
    /// Wrapped in GraphicsPresetRegistry.Default.Define with a string value for each of four
    /// presets: "0" under vanilla and "1" under the other three, so the enhanced value agrees with
    /// the boolean default of true.
    /// </summary>
    public static readonly BoolCVar RealisticDrops = GraphicsPresetRegistry.Default.Define(CVar.Bool(
        "g_realistic_drops", true, CVarOptions.Archive,
        "Dropped weapons fall as real rigid bodies. Off drops them the way the original does."),
        vanilla: "0", enhanced: "1", high: "1", ultra: "1");

    public static readonly BoolCVar SteadyTurns = GraphicsPresetRegistry.Default.Define(CVar.Bool(
        "g_steady_turns", true, CVarOptions.Archive,
        "I.G.I. 2's player keeps moving the way he faces as he turns. Off drifts sideways after a turn, as the original does."),
        vanilla: "0", enhanced: "1", high: "1", ultra: "1");

    public static readonly BoolCVar BodiesStay = GraphicsPresetRegistry.Default.Define(CVar.Bool(
        "g_bodies_stay", true, CVarOptions.Archive,
        "Dead soldiers stay where they fell. Off takes a body away once it is out of sight, as the original does."),
        vanilla: "0", enhanced: "1", high: "1", ultra: "1");

    /// <summary>
    /// As in the other numeric CVars here, the three numbers are the default, the lowest and the
    /// highest value, so this runs from 0 to 8 and starts at 1.
    /// </summary>
    public static readonly NumericCVar<float> RagdollForce = CVar.Float(
        "g_ragdoll_force", 1.0f, 0.0f, 8.0f, CVarOptions.Archive,
        "How hard a round throws the body it kills. 0 makes them simply fall.");

    public static readonly NumericCVar<float> RagdollGravity = CVar.Float(
        "g_ragdoll_gravity", 1.0f, 0.1f, 2.0f, CVarOptions.Archive,
        "How fast a corpse falls, as a fraction of real gravity. 1 is physically honest.");

    public static readonly NumericCVar<float> RagdollMuscle = CVar.Float(
        "g_ragdoll_muscle", 0.5f, 0.0f, 3.0f, CVarOptions.Archive,
        "Seconds a corpse keeps any muscle tone before it goes limp. 0 is limp at once.");

    public static readonly BoolCVar RagdollMuscleClip = CVar.Bool(
        "g_ragdoll_muscle_clip", false, CVarOptions.Archive,
        "Corpses play the original death animation first, then go limp: authored falls instead of physical ones.");

    /// <summary>
    /// The two options are combined with a bitwise or, so this variable carries both the Cheat and
    /// the Developer flag.
    /// </summary>
    public static readonly NumericCVar<int> RagdollDebug = CVar.Int(
        "g_ragdoll_debug", 0, 0, 2, CVarOptions.Cheat | CVarOptions.Developer,
        "Draw soldiers' bones: 1 names them, 2 also draws the ragdoll capsules.");

    public static readonly NumericCVar<int> RagdollSubsteps = CVar.Int(
        "g_ragdoll_substeps", 8, 1, 64, CVarOptions.Archive,
        "Ragdoll solver substeps per tick. Higher is stiffer and more expensive.");

    public static readonly BoolCVar ImpactSounds = CVar.Bool(
        "g_impact_sounds", true, CVarOptions.Archive,
        "Play the struck material's own impact sound where a round lands.");

    /// <summary>
    /// Unlike its neighbours this has CVarOptions.None rather than Archive.
    /// </summary>
    public static readonly BoolCVar ThirdPerson = CVar.Bool(
        "g_thirdperson", false, CVarOptions.None,
        "Draw the player from behind instead of through their own eyes.");

    public static readonly NumericCVar<float> ThirdPersonDistance = CVar.Float(
        "g_thirdperson_distance", 2.6f, 0.5f, 8f, CVarOptions.Archive,
        "How far behind the player the third-person camera sits, in metres.");

    public static readonly NumericCVar<float> ThirdPersonShoulder = CVar.Float(
        "g_thirdperson_shoulder", 0.55f, -2f, 2f, CVarOptions.Archive,
        "How far right of the player the third-person camera sits, in metres. 0 centres it behind them.");

    public static readonly NumericCVar<float> ThirdPersonHeight = CVar.Float(
        "g_thirdperson_height", 0.25f, -1f, 2f, CVarOptions.Archive,
        "How far above the player's eye the third-person camera sits, in metres.");

    public static readonly NumericCVar<float> ThirdPersonBlend = CVar.Float(
        "g_thirdperson_blend", 0.35f, 0f, 2f, CVarOptions.Archive,
        "How long the camera takes to travel between the first- and third-person views, in seconds.");

    /// <summary>
    /// The field initializers above run before this body, so Preset already exists when the handler
    /// is attached.
    /// </summary>
    static GameplayCVars()
    {
        // The handler ignores the event's arguments and rereads Preset.Value, so Apply always sees
        // the value now in effect.
        Preset.Changed += (_, _) => Apply(Preset.Value);
    }

    /// <summary>
    /// Public, so callers can also apply a profile without going through Preset. Only Vanilla has
    /// an effect; for Enhanced or any other profile nothing changes, so leaving vanilla does not
    /// turn the ragdoll back on.
    /// </summary>
    public static void Apply(GameplayProfile profile)
    {
        if (profile == GameplayProfile.Vanilla)
        {
            Ragdoll.Value = false;
        }
    }
}
