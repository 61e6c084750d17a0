using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using static FentaTec.Game.Ai.AiType;
using static FentaTec.Game.Player.PlayerInputSlot;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The live input slot and stance state of every creature class.
/// </summary>
public static class AiCombatChannels
{
    /// <summary>
    /// Marks an input or stance the class never wires; tables and callers compare against it.
    /// </summary>
    public const int None = -1;
    public const int InputChannelCount = 10;
    public const int StanceChannelCount = 5;

    /// <summary>
    /// The live input slot a channel reads, or <see cref="None"/> when the
    /// class never wires that motion off its input.
    /// </summary>
    public static int SlotOf(FentaTec.Game.Ai.AiType type, AiCombatChannel channel)
    {
        int index = (int)channel;
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, InputChannelCount);
        // Range checks above keep channel indices inside the ten-column rows; class indices are
        // checked in RowOf.
        return InputRows[RowOf(type)][index];
    }

    /// <summary>
    /// The live slot, or <see langword="false"/> when the class never wires it.
    /// </summary>
    public static bool TrySlotOf(FentaTec.Game.Ai.AiType type, AiCombatChannel channel, out PlayerInputSlot slot)
    {
        int value = SlotOf(type, channel);
        // The cast happens even when the value is None, so callers must check the return before
        // using the slot.
        slot = (PlayerInputSlot)value;
        return value != None;
    }

    /// <summary>
    /// The locomotion state a stance aims the marker at, or
    /// <see cref="None"/> when that class never enters the stance.
    /// </summary>
    public static int StateOf(FentaTec.Game.Ai.AiType type, AiStanceChannel channel)
    {
        int index = (int)channel;
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, StanceChannelCount);
        return StanceRows[RowOf(type)][index];
    }

    /// <summary>
    /// Whether the creature is in the state the stance aims at.
    /// </summary>
    public static bool IsInStance(FentaTec.Game.Ai.AiType type, AiStanceChannel channel, int locomotionState)
    {
        int target = StateOf(type, channel);
        // An unwired stance never matches, even if the locomotion state happens to equal -1.
        return target != None && target == locomotionState;
    }

    // The creature input slots the rows below name: the class bodies read 21 and up (the soldier's
    // kneel 21, lie-down 22, scripted animation 23, use-object 24, tense run 26, fire pose 27,
    // grenade 29, close combat 30; the female's scripted animation 21, use-object 22, weapon-drawn 23).
    private const int StandSlot = 20, KneelSlot = 21, LieDownSlot = 22, ScriptedAnimationSlot = 23, UseObjectSlot = 24;
    private const int TenseRunSlot = 26, FirePoseSlot = 27, UnreadSlot = 28, GrenadeSlot = 29, CloseCombatSlot = 30;

    // The body-state ids the stance rows name, from the class state tables: stand 0, the rocket
    // man's aim 7 and scripted animation 14, the female's scripted animation 11, the soldier's
    // kneeling 19, prone 26, scripted animation 35 and use-object 36.
    private const int Stand = 0, RocketManAim = 7, FemaleScriptedAnimation = 11, RocketManScriptedAnimation = 14;
    private const int SoldierKneeling = 19, SoldierProne = 26, SoldierScriptedAnimation = 35, SoldierUseObject = 36;

    private static int RowOf(FentaTec.Game.Ai.AiType type)
    {
        int index = (int)type;
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, RowOfType.Length);
        return RowOfType[index];
    }

    /// <summary>
    /// One row of ten input slots per row index from RowOfType; each column is an AiCombatChannel
    /// value, so column order must follow that enum.
    /// </summary>
    private static readonly int[][] InputRows =
    [
        [StandSlot, KneelSlot, None, LieDownSlot, None, None, ScriptedAnimationSlot, None, None, None],
        [StandSlot, KneelSlot, LieDownSlot, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
        [StandSlot, KneelSlot, LieDownSlot, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
        [StandSlot, KneelSlot, None, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
        [StandSlot, KneelSlot, None, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
        [StandSlot, None, None, KneelSlot, LieDownSlot, None, ScriptedAnimationSlot, UseObjectSlot, None, None],
        [StandSlot, KneelSlot, LieDownSlot, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
        [StandSlot, KneelSlot, LieDownSlot, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, None],
        [StandSlot, KneelSlot, LieDownSlot, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
        [StandSlot, KneelSlot, LieDownSlot, ScriptedAnimationSlot, UseObjectSlot, TenseRunSlot, FirePoseSlot, UnreadSlot, GrenadeSlot, CloseCombatSlot],
    ];

    /// <summary>
    /// One row of five locomotion states per row index; columns follow AiStanceChannel, and rows
    /// line up with InputRows by index.
    /// </summary>
    private static readonly int[][] StanceRows =
    [
        [Stand, RocketManAim, None, RocketManScriptedAnimation, None],
        [Stand, SoldierKneeling, SoldierProne, SoldierScriptedAnimation, None],
        [Stand, SoldierKneeling, SoldierProne, SoldierScriptedAnimation, None],
        [Stand, SoldierKneeling, None, SoldierScriptedAnimation, SoldierUseObject],
        [Stand, SoldierKneeling, None, SoldierScriptedAnimation, None],
        [Stand, None, None, FemaleScriptedAnimation, None],
        [Stand, SoldierKneeling, SoldierProne, SoldierScriptedAnimation, None],
        [Stand, None, None, SoldierScriptedAnimation, None],
        [Stand, SoldierKneeling, SoldierProne, SoldierScriptedAnimation, SoldierUseObject],
        [Stand, SoldierKneeling, SoldierProne, SoldierScriptedAnimation, None],
    ];

    /// <summary>
    /// Indexed by AiType value, giving the shared row for each class; its length bounds the valid
    /// types, so adding a type needs an entry here.
    /// </summary>
    private static readonly int[] RowOfType =
    [
        0, 3, 4, 5, 5, 6, 7, 8, 8, 8,
        1, 9, 9, 9, 2, 8, 8, 8, 8, 8,
        9, 9, 9, 8, 8, 8, 9, 9, 9,
    ];
}
