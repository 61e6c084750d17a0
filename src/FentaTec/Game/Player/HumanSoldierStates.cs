using FentaTec.Formats.Animation;

namespace FentaTec.Game.Player;

/// <summary>
/// The animation-state numbers of the player's body tables, resolved against a pawn record.
/// </summary>
/// <remarks>
/// <para>
/// A pawn record in the world list does not name animations. It names a body, and the body is the
/// <see cref="HumanBodyStateTable"/> that says which animation serves each state.
/// Additional bodies enter the body table through <see cref="HumanBodyStateTable.WithAnimations"/>.
/// </para>
/// </remarks>
public static class HumanSoldierStates
{
    /// <summary>
    /// Time over which a new clip fades in on the outgoing pose.
    /// </summary>
    public const float BlendSeconds = 0f;

    /// <summary>
    /// The weapon fires while the body holds this state.
    /// </summary>
    public const int FiringState = 6;

    /// <summary>
    /// The grenade throw.
    /// </summary>
    public const int GrenadeThrowState = 8;

    /// <summary>
    /// Close combat.
    /// </summary>
    public const int CloseCombatState = 9;

    /// <summary>
    /// The reload cycle.
    /// </summary>
    public const int ReloadState = 12;

    /// <summary>
    /// The neutral stance.
    /// </summary>
    public const int StandState = 0;

    /// <summary>
    /// Slow forward movement.
    /// </summary>
    public const int WalkState = 1;

    /// <summary>
    /// Faster forward movement.
    /// </summary>
    public const int ForwardState = 2;

    /// <summary>
    /// The fastest ground locomotion.
    /// </summary>
    public const int FastForwardState = 3;

    /// <summary>
    /// State 4: roll left.
    /// </summary>
    public const int RollLeftState = 4;

    /// <summary>
    /// State 5: roll right.
    /// </summary>
    public const int RollRightState = 5;

    /// <summary>
    /// The reload display cycle.
    /// </summary>
    public const int DisplayReloadState = 7;

    /// <summary>
    /// Single-return weapon draw.
    /// </summary>
    public const int ReadyState = 10;

    /// <summary>
    /// Repeating weapon draw.
    /// </summary>
    public const int RackState = 11;

    /// <summary>
    /// Runtime crouch table: enter.
    /// </summary>
    public const int CrouchDownState = 13;

    /// <summary>
    /// Runtime crouch table: exit.
    /// </summary>
    public const int StandUpState = 14;

    /// <summary>
    /// Runtime prone table: enter.
    /// </summary>
    public const int LieDownState = 15;

    /// <summary>
    /// Runtime prone table: exit.
    /// </summary>
    public const int GetUpState = 16;

    /// <summary>
    /// State 17: running.
    /// </summary>
    public const int RunState = 17;

    /// <summary>
    /// Moving fire uses this state.
    /// </summary>
    public const int RunFiringState = 18;

    /// <summary>
    /// KneelToAnim (kneeling idle).
    /// </summary>
    public const int KneelingState = 19;

    /// <summary>
    /// KneelRollLeftAnim.
    /// </summary>
    public const int KneelRollLeftState = 20;

    /// <summary>
    /// KneelRollRightAnim.
    /// </summary>
    public const int KneelRollRightState = 21;

    /// <summary>
    /// KneelFiringToAnim.
    /// </summary>
    public const int KneelFiringState = 22;

    /// <summary>
    /// KneelReloadAnim.
    /// </summary>
    public const int KneelReloadState = 23;

    /// <summary>
    /// KneelReadyToAnim (kneeling weapon draw).
    /// </summary>
    public const int KneelReadyState = 24;

    /// <summary>
    /// KneelToProneAnim.
    /// </summary>
    public const int KneelToProneState = 25;

    /// <summary>
    /// ProneAnim.
    /// </summary>
    public const int ProneState = 26;

    /// <summary>
    /// ProneFiringAnim.
    /// </summary>
    public const int ProneFiringState = 27;

    /// <summary>
    /// ProneReloadAnim.
    /// </summary>
    public const int ProneReloadState = 28;

    /// <summary>
    /// The airborne/falling cycle.
    /// </summary>
    public const int AirborneState = 29;

    /// <summary>
    /// The flinch a survived hit plays.
    /// </summary>
    public const int FlinchState = 30;

    /// <summary>
    /// The prone flinch.
    /// </summary>
    public const int ProneFlinchState = 31;

    /// <summary>
    /// The standing death.
    /// </summary>
    public const int DeathState = 32;

    /// <summary>
    /// The kneeling death.
    /// </summary>
    public const int KneelDeathState = 33;

    /// <summary>
    /// The prone death.
    /// </summary>
    public const int ProneDeathState = 34;

    /// <summary>
    /// Suspends automatic animation selection for scripted body actions.
    /// </summary>
    public const int ScriptedAnimationState = 35;

    /// <summary>
    /// The use-object animation.
    /// </summary>
    public const int UseObjectState = 36;

    /// <summary>
    /// The one-shot use-object animation.
    /// </summary>
    public const int UseObjectOnceState = 37;

    /// <summary>
    /// Whether moving from one state into another should preserve locomotion animation progress.
    /// </summary>
    public static bool KeepsStridePhase(int from, int to) => (from, to) switch
    {
        (ForwardState, WalkState) or (FastForwardState, WalkState) or (RunState, WalkState) => true,
        (WalkState, RunState) or (ForwardState, RunState) or (FastForwardState, RunState) => true,
        (WalkState, ForwardState) or (FastForwardState, ForwardState) or (RunState, ForwardState) => true,
        (WalkState, FastForwardState) or (ForwardState, FastForwardState) => true,
        _ => false,
    };

    /// <summary>
    /// Whether a state is body-owned: every state except locomotion, the crouch transitions,
    /// kneeling, and the scripted and use-object states.
    /// </summary>
    public static bool IsBodyOwned(int state) => state switch
    {
        StandState or WalkState or ForwardState or FastForwardState
        or CrouchDownState or StandUpState or KneelingState
        or ScriptedAnimationState or UseObjectState or UseObjectOnceState => false,
        _ => true,
    };

    /// <summary>
    /// The body table for Demo 1 <c>PEOPLE/ANIM_BODY.LST</c>: per state, its animation and
    /// whether it loops.
    /// </summary>
    /// <remarks>
    /// Supplied bodies enter through <see cref="HumanBodyStateTable.WithAnimations"/>.
    /// </remarks>
    public static HumanBodyStateTable Table { get; } = new([
        (2, 1),
        (34, 1),
        (3, 1),
        (57, 1),
        (10, 0),
        (11, 0),
        (56, 1),
        (14, 0),
        (58, 0),
        (70, 0),
        (54, 0),
        (53, 0),
        (55, 0),
        (7, 0),
        (19, 0),
        (12, 0),
        (13, 0),
        (48, 1),
        (52, 1),
        (18, 0),
        (33, 0),
        (32, 0),
        (9, 1),
        (15, 0),
        (8, 0),
        (20, 0),
        (16, 0),
        (17, 0),
        (21, 0),
        (2, 1),
        (0, 0),
        (26, 0),
        (0, 0),
        (0, 0),
        (0, 0),
        (0, 0),
        (31, 1),
        (2, 0),
    ]);

    /// <summary>
    /// The body table for <c>PEOPLE/B_Spet.LST</c>.
    /// </summary>
    public static HumanBodyStateTable SpetsnazTable { get; } = Table.WithAnimations([
        (StandState, 62),
        (WalkState, 60),
        (ForwardState, 60),
        (FastForwardState, 81),
        (FiringState, 63),
        (ReadyState, 80),
        (RackState, 78),
        (ReloadState, 79),
    ]);

    /// <summary>
    /// The body table for <c>PEOPLE/B_Priboi.LST</c>.
    /// </summary>
    public static HumanBodyStateTable PriboiTable { get; } = Table.WithAnimations([
        (StandState, 64),
        (WalkState, 65),
        (ForwardState, 65),
        (FastForwardState, 66),
        (FiringState, 69),
        (ReadyState, 5),
        (RackState, 67),
        (ReloadState, 68),
    ]);

    /// <summary>
    /// The body table for <c>PEOPLE/B_Civil.LST</c>.
    /// </summary>
    public static HumanBodyStateTable CivilianTable { get; } = Table.WithAnimations([
        (StandState, 77),
        (WalkState, 76),
        (ForwardState, 76),
        (FastForwardState, 75),
        (FiringState, 69),
        (ReadyState, 5),
        (RackState, 67),
        (ReloadState, 68),
        (CrouchDownState, 93),
        (StandUpState, 95),
        (RunState, 76),
        (KneelingState, 94),
    ]);

    /// <summary>
    /// The body table for the pistol body in Demo 2 <c>PEOPLE/ANIM_BODY.LST</c>.
    /// </summary>
    public static HumanBodyStateTable PistolTable { get; } = new([
        (2, 1),
        (33, 1),
        (3, 1),
        (4, 1),
        (18, 0),
        (17, 0),
        (6, 1),
        (21, 0),
        (34, 0),
        (49, 0),
        (5, 0),
        (35, 0),
        (36, 0),
        (7, 0),
        (8, 0),
        (12, 0),
        (16, 0),
        (32, 1),
        (37, 1),
        (9, 0),
        (20, 0),
        (19, 0),
        (11, 1),
        (22, 0),
        (10, 0),
        (15, 0),
        (13, 0),
        (14, 0),
        (23, 0),
        (2, 1),
        (0, 0),
        (31, 0),
        (0, 0),
        (0, 0),
        (0, 0),
        (0, 0),
        (39, 1),
        (2, 0),
    ]);
}
