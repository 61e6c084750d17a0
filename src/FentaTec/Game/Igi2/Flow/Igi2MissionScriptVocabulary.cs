using FentaTec.Game.World;
using FentaTec.Game.Igi2.Config;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// The IGI 2 mission and level vocabulary.
/// </summary>
public static class Igi2MissionScriptVocabulary
{
    /// <summary>The namespace-less globals IGI 2 exposes to scripts: the shared ones plus the Igi2 extras.</summary>
    public static IReadOnlyList<NativeParameter> Globals { get; } = BuildGlobals();

    /// <summary>The constant families with their constants, so triggers read symbolically.</summary>
    public static IReadOnlyList<ConstantFamily> Families { get; } = BuildFamilies();

    /// <summary>The callable signatures FentaTec shares, then IGI 2 adds.</summary>
    public static IReadOnlyList<NativeSignature> Signatures { get; } =
    [
        .. MissionScriptVocabulary.Signatures,

        MissionScriptVocabulary.Pure("AreaActivate_IdInArea", ScriptType.Bool,
            "Whether an object stands inside an AreaActivate.",
            new NativeParameter("Area", ScriptType.TaskRef),
            new NativeParameter("Object", ScriptType.TaskRef)),

        MissionScriptVocabulary.Action("ConveyorBelt_SetSpeed",
            [
                new NativeParameter("Belt", ScriptType.TaskRef),
                new NativeParameter("X", ScriptType.Real),
                new NativeParameter("Y", ScriptType.Real)
            ],
            doc: "Sets how fast a conveyor belt runs each way."),
        MissionScriptVocabulary.Action("HumanPlayer_Activate",
            [new NativeParameter("Task", ScriptType.TaskRef)],
            doc: "Activates a task as though the player had used it."),
        MissionScriptVocabulary.Action("HumanPlayer_LockActivate",
            [new NativeParameter("On", ScriptType.Bool)],
            doc: "Stops the player using things, or lets them again."),
        MissionScriptVocabulary.Action("HumanPlayer_DisableAllWeapons",
            [],
            doc: "Takes the player's weapons out of use."),
        MissionScriptVocabulary.Pure("HumanPlayer_isInPlay", ScriptType.Bool,
            "Whether the player is in play."),
        MissionScriptVocabulary.Pure("HumanPlayer_isDead", ScriptType.Bool,
            "Whether the player is dead (of several, whether none is left alive)."),
        MissionScriptVocabulary.Pure("HumanPlayer_GetPrimaryWeaponID", ScriptType.Text,
            "The id of the player's primary weapon."),
        MissionScriptVocabulary.Pure("HumanPlayer_GetPrimaryWeaponModel", ScriptType.Text,
            "The model of the player's primary weapon."),
        MissionScriptVocabulary.Action("Human_AddWeapon",
            [new NativeParameter("Weapon", ScriptType.Text)],
            doc: "Gives the human running the script a weapon."),
        MissionScriptVocabulary.Action("Human_AddAmmo",
            [
                new NativeParameter("Ammo", ScriptType.Text),
                new NativeParameter("Count", ScriptType.Int)
            ],
            doc: "Gives the human running the script ammunition."),
        MissionScriptVocabulary.Action("Human_AddAmmoForWeapon",
            [
                new NativeParameter("Weapon", ScriptType.Text),
                new NativeParameter("Count", ScriptType.Int),
                new NativeParameter("Extra", ScriptType.Int)
            ],
            doc: "Gives ammunition for a weapon.") with { OptionalCount = 2 },
        MissionScriptVocabulary.Action("Human_PopPosition",
            [
                new NativeParameter("Human", ScriptType.TaskRef),
                new NativeParameter("X metres", ScriptType.Real),
                new NativeParameter("Y metres", ScriptType.Real),
                new NativeParameter("Z metres", ScriptType.Real)
            ],
            doc: "Puts a human at a spot; the player goes back to its default states."),
        MissionScriptVocabulary.Pure("LaserDesignator_GetTicksHeldOnTask", ScriptType.Int,
            "How many ticks the laser dot has rested on a task.",
            new NativeParameter("Task", ScriptType.TaskRef)),
        MissionScriptVocabulary.Action("LaserDesignatorOverlay_SetLockedOnStatus",
            [new NativeParameter("On", ScriptType.Bool)],
            doc: "Shows the laser designator as locked on, or not."),
        MissionScriptVocabulary.Action("LevelFlow_SetTimeOfDay",
            [new NativeParameter("Hour", ScriptType.Real)],
            doc: "Sets the clock to an hour of the day."),
        MissionScriptVocabulary.Action("NetObjective_NotifyWhoDidIt",
            [
                new NativeParameter("Objective", ScriptType.Int),
                new NativeParameter("Team", ScriptType.Int)
            ],
            doc: "Tells the players which team completed an objective."),
        MissionScriptVocabulary.Action("SequenceCommand_SetCommand",
            [new NativeParameter("Command", ScriptType.Int)],
            doc: "Picks the sequence's next command.") with { OptionalCount = 1 },
        MissionScriptVocabulary.Action("SoundGenerator_PlaySound",
            [new NativeParameter("Sound", ScriptType.Text)],
            doc: "Plays a sound definition at the generator."),
        MissionScriptVocabulary.Action("SoundGenerator_StopSound",
            [new NativeParameter("Sound", ScriptType.Text, Doc: "Ignored: the generator stops whatever it plays.")],
            doc: "Stops the generator's sound.") with { OptionalCount = 1 },
        MissionScriptVocabulary.Action("SplinePathGuide_SetRunning",
            [new NativeParameter("On", ScriptType.Bool)],
            doc: "Starts or stops a spline path guide.") with { OptionalCount = 1 }
    ];

    /// <summary>
    /// Chains to FentaTec.Game's list, then adds the IGI 2 globals.
    /// </summary>
    private static IReadOnlyList<NativeParameter> BuildGlobals() =>
    [
        .. MissionScriptVocabulary.Globals,
        new NativeParameter("NetMission_eCurrentObjective", ScriptType.Int, "The multiplayer objective in play."),
        new NativeParameter("NetManager_eTeam", ScriptType.Int, "The local player's team."),
        new NativeParameter("Computer_nZoomLevel", ScriptType.Int, "The map computer's zoom."),
        ..Enumerable.Range(0, 10).Select(d => new NativeParameter($"Key{d}.isPressed", ScriptType.Bool, $"Whether the {d} key is held."))
    ];

    /// <summary>The game constants, grouped into families by the part of their names before the last underscore.</summary>
    private static IReadOnlyList<ConstantFamily> BuildFamilies() =>
    [
        .. Igi2GameConstants.All
            .GroupBy(c => c.Name[..Math.Max(1, c.Name.LastIndexOf('_'))], StringComparer.Ordinal)
            .Select(g => new ConstantFamily(g.Key, [.. g.Select(c => new KeyValuePair<string, int>(c.Name, c.Value))]))
    ];
}
