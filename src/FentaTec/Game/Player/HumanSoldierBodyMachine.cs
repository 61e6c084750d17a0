
/*
 * Turns each animator step's input into the soldier body's next state number and sets the flags
 * that go with entering a state. It also lists the four soldier classes and what each one builds.
 * Input reaches the body either as a HumanBodyInput, which NextState(in input) reduces to Signal
 * bits with Pack, or as ready Signal bits passed to Tick. Either way, NextState(Signal) picks the
 * next state from the current State, using the shared Prefix, Stand, UprightAction and Roll
 * helpers, and Advance applies it. OnEntered then updates LooksAlongView, CrouchByte and the prone
 * flinch counter. HumanSoldierClass hands out the body, the recoil accumulator and the death clip
 * for each class.
 */
namespace FentaTec.Game.Player;

/// <summary>
/// The soldier's body: 38 states and the decision it makes every animator step.
/// </summary>
public sealed class HumanSoldierBodyMachine : HumanBodyMachine
{
    /// <summary>
    /// Bits 1, 3, 8, 10 and 12 through 15 have no named member, so the signals can be combined and
    /// tested with any raw mask without clashing with a named bit.
    /// </summary>
    [Flags]
    public enum Signal : uint
    {
        None           = 0,
        AnimationDone  = 1u << 0,
        OnGround       = 1u << 2,
        KneelExternal  = 1u << 4,
        RollLeft       = 1u << 5,
        RollRight      = 1u << 6,
        Forward        = 1u << 7,
        Fire           = 1u << 9,
        Reload         = 1u << 11,
        Flinch         = 1u << 16,
        Dead           = 1u << 17,
        Running        = 1u << 18,
        Kneel          = 1u << 19,
        LieDown        = 1u << 20,
        ScriptedAnimation = 1u << 21,
        UseObject      = 1u << 22,
        Walk           = 1u << 23,
        TenseRun       = 1u << 24,
        FirePose       = 1u << 25,
        ThrowGrenade   = 1u << 26,
        CloseCombat    = 1u << 27,
    }

    /// <summary>
    /// The machine's input slots and the signal each of them sets.
    /// </summary>
    private static readonly (int Slot, Signal Bit)[] PackedSlots =
    [
        (2, Signal.RollLeft), (3, Signal.RollRight), (4, Signal.Forward),
        (6, Signal.Fire), (8, Signal.Reload),
        (21, Signal.Kneel), (22, Signal.LieDown), (23, Signal.ScriptedAnimation),
        (24, Signal.UseObject), (25, Signal.Walk), (26, Signal.TenseRun),
        (27, Signal.FirePose), (29, Signal.ThrowGrenade), (30, Signal.CloseCombat),
    ];
    /// <summary>
    /// Slot 23 is read as the scripted-animation request, and the same number is also returned as a
    /// next state, from state 19 on Reload and from state 23 while its clip runs.
    /// </summary>
    private const int ScriptedAnimationSlot = 23;
    /// <summary>
    /// These values double as next states in NextState. From state 19, Fire gives 24 and LieDown
    /// gives 25, and Prefix returns 29 off the ground and 30 on a flinch.
    /// </summary>
    private const int KneelDeathAnimation = 24, ProneDeathAnimation = 25;
    private const int PistolKneelDeathAnimation = 29, PistolProneDeathAnimation = 30;
    /// <summary>
    /// State 35 returns to state 0 as soon as any of these bits is set. The raw part adds bits that
    /// have no named member.
    /// </summary>
    private const Signal EndsScriptedAnimation =
        Signal.AnimationDone | Signal.RollLeft | Signal.RollRight | Signal.Forward | Signal.Fire | Signal.Reload
        | Signal.Kneel | Signal.LieDown | Signal.UseObject | Signal.Walk | Signal.TenseRun | Signal.FirePose
        | Signal.ThrowGrenade | Signal.CloseCombat | (Signal)0x1500u;
    private readonly bool _pistol;
    /// <summary>
    /// Counts NextState passes in state 31 that reach the flinch check (grounded and not dead).
    /// OnEntered resets it to zero, so a repeated flinch restarts state 31 only from the 21st such
    /// pass onward, when the count first exceeds 20.
    /// </summary>
    private int _proneFlinchTicks;
    private const int ProneFlinchLockTicks = 20;
    /// <summary>
    /// Holds last tick's UseObject bit, so state 36 can tell a fresh press from one still held
    /// down.
    /// </summary>
    private bool _useObjectHeld;

    public HumanSoldierBodyMachine() : this(false)
    {
    }

    /// <summary>
    /// The pistol flag picks both the state table and the hit-zone table. The remaining base
    /// arguments are the same for both kinds.
    /// </summary>
    private HumanSoldierBodyMachine(bool pistol)
        : base(pistol ? HumanSoldierStates.PistolTable : HumanSoldierStates.Table, 0,
            pistol ? HumanHitZoneTable.PistolSoldier : HumanHitZoneTable.Soldier,
            30, 35)
    {
        // Kept so PostureDeathAnimation and the kneel and prone change prefixes can pick the
        // pistol variants later.
        _pistol = pistol;
    }

    public static HumanSoldierBodyMachine ForPistol() => new(pistol: true);

    /// <summary>
    /// Whether the body is in one of its firing poses.
    /// </summary>
    public override bool IsFiring => State is 6 or 18 or 22 or 27;

    /// <summary>
    /// Whether the soldier is on the move: walking, running or in the tense run.
    /// </summary>
    public override bool IsMoving => State is 1 or 2 or 3 or 17 or 18;

    /// <summary>
    /// The pain flinch that is still playing.
    /// </summary>
    public override bool IsFlinching => State is 30 or 31;

    /// <summary>
    /// The death clip for the posture the body is in, kneeling or prone; <c>null</c> when upright.
    /// </summary>
    public override int? PostureDeathAnimation => State switch
    {
        4 or 5 or 13 or 14
            or 19 or 20 or 21 or 22 or 23 or 24 or 25 =>
            _pistol ? PistolKneelDeathAnimation : KneelDeathAnimation,
        15 or 16 or 26 or 27 or 28 or 31 =>
            _pistol ? PistolProneDeathAnimation : ProneDeathAnimation,
        _ => null,
    };

    /// <summary>
    /// Each listed slot that is set adds its bit, and the named input flags are then OR-ed on top.
    /// A bit reached from two sources is simply set once; for example, slot 4 and Forward both give
    /// Forward.
    /// </summary>
    public static Signal Pack(in HumanBodyInput input)
    {
        var signals = Signal.None;
        foreach (var (slot, bit) in PackedSlots)
            if (input.IsSet(slot)) signals |= bit;
        if (input.AnimationDone) signals |= Signal.AnimationDone;
        if (input.OnGround) signals |= Signal.OnGround;
        if (input.Flinch) signals |= Signal.Flinch;
        if (input.Dead) signals |= Signal.Dead;
        if (input.Running) signals |= Signal.Running;
        // MovingForward also sets TenseRun. Because states 2 and 3 test TenseRun before Walk, a
        // grounded walking or running body with MovingForward and no action goes to state 17.
        if (input.MovingForward) signals |= Signal.Forward | Signal.TenseRun;
        if (input.TenseRun) signals |= Signal.TenseRun;
        if (input.Forward) signals |= Signal.Forward;
        return signals;
    }

    /// <summary>
    /// Replaces the state table the body takes its clips from.
    /// </summary>
    public void UseClips(HumanBodyStateTable table) => UseStateTable(table);

    /// <summary>
    /// Puts the body into the use-object state.
    /// </summary>
    public void EnterUseObject()
    {
        // Setting the held flag here keeps a press already down when the state is entered from
        // counting as a fresh start, so state 36 waits for a new press.
        _useObjectHeld = true;
        // State 36 leaves for 0 only on a press that starts after entry, or on Dead.
        Advance(36);
    }

    /// <summary>
    /// Take one animator step from these signals.
    /// </summary>
    public int Tick(Signal signals) => Advance(NextState(signals));

    /// <summary>
    /// The scripted-animation request is noted from slot 23 before the input is reduced to signals.
    /// Tick takes signals directly, so it skips this note.
    /// </summary>
    protected override int NextState(in HumanBodyInput input)
    {
        NoteScriptedAnimationRequest(in input, ScriptedAnimationSlot);
        return NextState(Pack(input));
    }

    private static bool Has(Signal s, Signal bit) => (s & bit) != 0;
    private static int WhilePosed(Signal s, int posed, int otherwise) =>
        Has(s, Signal.FirePose) ? posed : otherwise;
    /// <summary>
    /// Running picks state 3, otherwise state 2.
    /// </summary>
    private static int Gait(Signal s) => Has(s, Signal.Running) ? 3 : 2;

    /// <summary>
    /// The decision most states share before their own: off the ground the body falls,
    /// on it a flinch (where allowed) or a death takes over.
    /// </summary>
    private static int? Prefix(Signal s, int death, bool flinches = true)
    {
        // The checks run in a fixed order, so being off the ground beats everything else: Dead and
        // airborne together give 29, not the death state. On the ground, a flinch beats death, and
        // null hands the choice to the state's own logic.
        bool grounded = Has(s, Signal.OnGround);
        if (!grounded)
            return PistolKneelDeathAnimation;
        if (flinches && Has(s, Signal.Flinch)) return PistolProneDeathAnimation;
        if (Has(s, Signal.Dead)) return death;
        return null;
    }

    /// <summary>
    /// Only the pistol body lets a flinch interrupt the kneel changes; for the other body, a flinch
    /// there is ignored and death goes to 33.
    /// </summary>
    private int? KneelChangePrefix(Signal s)
        => Prefix(s, 33, flinches: _pistol);

    /// <summary>
    /// The pistol body sends a prone change to the prone flinch (31) or prone death (34). The other
    /// body ignores a flinch here and goes to 34 only on death.
    /// </summary>
    private int? ProneChangePrefix(Signal s)
        => _pistol ? PronePrefix(s) : Prefix(s, 34, flinches: false);

    /// <summary>
    /// The whole controller as one pass: the frame's signals in, the next state out.
    /// </summary>
    private int NextState(Signal s)
    {
        // The press is tracked on every tick before the switch, whatever the state, so the held
        // flag is current when state 36 is entered.
        bool useObjectPressed = Has(s, Signal.UseObject);
        // A press held over two ticks counts as started only on the first; on the second,
        // _useObjectHeld is already true.
        bool useObjectStarted = useObjectPressed && !_useObjectHeld;
        _useObjectHeld = useObjectPressed;
        // States 2 and 3 hand over to each other through Running: 2 with Running goes to 3, and 3
        // without it goes to 2. Losing Forward with no roll drops both to 0. State 29 skips Prefix
        // and instead goes to 30 on a flinch, 32 on death, 0 on landing, or stays put. States 32
        // to 34 and any unlisted state fall to the default arm and stay where they are. State 31
        // increments _proneFlinchTicks only when grounded and not dead.
        return State switch
        {
            0 => Prefix(s, 32) ?? Stand(s),
            1 => Prefix(s, 32)
                 ?? UprightAction(s)
                 ?? (!Has(s, Signal.Walk)
                     ? Gait(s)
                     : Roll(s) ?? (Has(s, Signal.Forward) ? 1 : 0)),
            2 => Prefix(s, 32)
                 ?? UprightAction(s)
                 ?? (!Has(s, Signal.TenseRun)
                     ? (!Has(s, Signal.Walk)
                         ? (!Has(s, Signal.Running)
                             ? Roll(s) ?? (Has(s, Signal.Forward) ? 2 : 0)
                             : 3)
                         : 1)
                     : 17),
            3 => Prefix(s, 32)
                 ?? UprightAction(s)
                 ?? (!Has(s, Signal.TenseRun)
                     ? (!Has(s, Signal.Walk)
                         ? (Has(s, Signal.Running)
                             ? Roll(s) ?? (Has(s, Signal.Forward) ? 3 : 0)
                             : 2)
                         : 1)
                     : 17),
            4 or 5 => KneelChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 19 : State),
            6 => Prefix(s, 32)
                 ?? (Has(s, Signal.AnimationDone) && !Has(s, Signal.Fire)
                     ? WhilePosed(s, 10, 12)
                     : 6),
            7 or 8 => Prefix(s, 32) ?? (Has(s, Signal.AnimationDone) ? WhilePosed(s, 10, 0) : State),
            9 => Prefix(s, 32) ?? (Has(s, Signal.AnimationDone) ? 0 : 9),
            10 => Prefix(s, 32)
                 ?? (Has(s, Signal.FirePose)
                     ? Has(s, Signal.Fire) ? 6 : 10
                     : 12),
            11 => Prefix(s, 32)
                  ?? (Has(s, Signal.AnimationDone) ? 10 : 11),
            12 => Prefix(s, 32)
                  ?? (Has(s, Signal.AnimationDone) ? 0 : 12),
            13 => KneelChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 19 : 13),
            14 => KneelChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 0 : 14),
            15 => ProneChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 26 : 15),
            16 => ProneChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 0 : 16),
            17 => Prefix(s, 32)
                  ?? (Has(s, Signal.Kneel)
                      ? 13
                      : Has(s, Signal.LieDown)
                          ? 15
                          : Has(s, Signal.Fire)
                              ? 18
                              : Has(s, Signal.TenseRun)
                                  ? Roll(s) ?? (Has(s, Signal.Forward) ? 17 : 0)
                                  : Has(s, Signal.Walk)
                                      ? 1
                                      : Gait(s)),
            18 => Prefix(s, 32)
                  ?? (!Has(s, Signal.TenseRun)
                      ? Gait(s)
                      : Has(s, Signal.Forward)
                          ? (Has(s, Signal.AnimationDone) && !Has(s, Signal.Fire) ? 17 : 18)
                          : 0),
            19 => Prefix(s, 33)
                  ?? (Has(s, Signal.LieDown)
                      ? ProneDeathAnimation
                      : !IsKneelHeld(s)
                          ? 14
                          : Has(s, Signal.Fire)
                              ? KneelDeathAnimation
                              : Has(s, Signal.Reload)
                                  ? ScriptedAnimationSlot
                                  : Has(s, Signal.RollLeft)
                                      ? 20
                                      : Has(s, Signal.RollRight) ? 21 : 19),
            20 => KneelChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 19 : State),
            21 => KneelChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 19 : State),
            22 => Prefix(s, 33)
                  ?? (Has(s, Signal.AnimationDone) && !Has(s, Signal.Fire)
                      ? WhilePosed(s, KneelDeathAnimation, 19)
                      : 22),
            23 => Prefix(s, 33) ?? (Has(s, Signal.AnimationDone) ? 19 : ScriptedAnimationSlot),
            24 => Prefix(s, 33)
                  ?? (Has(s, Signal.FirePose)
                      ? Has(s, Signal.AnimationDone) && Has(s, Signal.Fire) ? 22 : KneelDeathAnimation
                      : 19),
            25 => KneelChangePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 26 : ProneDeathAnimation),
            26 => PronePrefix(s)
                  ?? (Has(s, Signal.LieDown)
                      ? (Has(s, Signal.Fire) ? 27 : Has(s, Signal.Reload) ? 28 : 26)
                      : 16),
            27 => PronePrefix(s) ?? (Has(s, Signal.AnimationDone) && !Has(s, Signal.Fire) ? 26 : 27),
            28 => PronePrefix(s) ?? (Has(s, Signal.AnimationDone) ? 26 : 28),
            29 => Has(s, Signal.Flinch)
                 ? PistolProneDeathAnimation
                 : Has(s, Signal.Dead)
                    ? 32
                    : Has(s, Signal.OnGround) ? 0 : PistolKneelDeathAnimation,
            30 =>
                !Has(s, Signal.OnGround)
                    ? PistolKneelDeathAnimation
                    : Has(s, Signal.Dead)
                        ? 32
                        : Has(s, Signal.AnimationDone) ? 0 : PistolProneDeathAnimation,
            31 => Has(s, Signal.OnGround)
                  ? Has(s, Signal.Dead)
                      ? 34
                      : ++_proneFlinchTicks > ProneFlinchLockTicks && Has(s, Signal.Flinch)
                          ? Restart(31)
                          : Has(s, Signal.AnimationDone) ? 26 : 31
                  : PistolKneelDeathAnimation,
            35 => Prefix(s, 32)
                  ?? ((s & EndsScriptedAnimation) != 0 || ScriptedAnimationCancelled ? 0 : 35),
            36 => useObjectStarted || Has(s, Signal.Dead) ? 0 : 36,
            37 => Has(s, Signal.AnimationDone) ? 0 : 37,
            _ => State,
        };
    }

    /// <summary>
    /// The standing body's choice, in order: kneel, lie down, fire pose, grenade, reload,
    /// scripted animation, close combat, tense run, walk, then the gait or a roll.
    /// </summary>
    private static int Stand(Signal s)
    {
        // Kneel is checked through IsKneelHeld here, so KneelExternal also kneels a standing body,
        // while UprightAction looks only at Kneel.
        if (IsKneelHeld(s)) return 13;
        if (Has(s, Signal.LieDown)) return 15;
        if (Has(s, Signal.FirePose)) return 11;
        if (Has(s, Signal.ThrowGrenade)) return 8;
        if (Has(s, Signal.Reload)) return 7;
        if (Has(s, Signal.ScriptedAnimation)) return 35;
        if (Has(s, Signal.CloseCombat)) return 9;
        // Tense run and walk both need Forward. Without Forward, a standing body only rolls or
        // stays in state 0.
        if (Has(s, Signal.TenseRun) && Has(s, Signal.Forward)) return 17;
        if (Has(s, Signal.Walk) && Has(s, Signal.Forward)) return 1;
        // Forward with Running and no other bits gives 3, and RollLeft without Forward gives 4.
        return Has(s, Signal.Forward) ? Gait(s) : Roll(s) ?? 0;
    }

    /// <summary>
    /// The actions every moving upright state shares:
    /// Kneel, LieDown, FirePose, ThrowGrenade, then Reload.
    /// </summary>
    private static int? UprightAction(Signal s)
    {
        // The first match wins, so Kneel with Reload gives 13.
        if (Has(s, Signal.Kneel)) return 13;
        if (Has(s, Signal.LieDown)) return 15;
        if (Has(s, Signal.FirePose)) return 11;
        if (Has(s, Signal.ThrowGrenade)) return 8;
        if (Has(s, Signal.Reload)) return 7;
        return null;
    }

    /// <summary>
    /// The roll, left before right.
    /// </summary>
    private static int? Roll(Signal s)
    {
        // Both roll bits together give the left roll, 4.
        if (Has(s, Signal.RollLeft)) return 4;
        if (Has(s, Signal.RollRight)) return 5;
        return null;
    }

    /// <summary>
    /// Pack never sets KneelExternal, so only a Signal value passed to Tick can carry it.
    /// </summary>
    private static bool IsKneelHeld(Signal s) =>
        Has(s, Signal.Kneel) || Has(s, Signal.KneelExternal);

    /// <summary>
    /// The fall/flinch/death prefix for the prone states.
    /// </summary>
    private static int? PronePrefix(Signal s)
    {
        // Unlike Prefix, the flinch and death targets are fixed here, 31 and 34, and a flinch on
        // the ground still beats death.
        if (Has(s, Signal.OnGround))
        {
            if (Has(s, Signal.Flinch)) return 31;
            if (Has(s, Signal.Dead)) return 34;
            return null;
        }

        return PistolKneelDeathAnimation;
    }

    protected override void OnEntered(int state)
    {
        // Resetting on every entry, including a Restart, makes the 20-tick lock count from the
        // latest flinch.
        if (state == 31) _proneFlinchTicks = 0;
        // States 30 to 35 turn LooksAlongView off. Only a return from 31 to 26 or from 30 or 35 to
        // 0 turns it back on, so leaving those states any other way leaves it off.
        if (state is >= 30 and <= 35)
            LooksAlongView = false;
        else if (PreviousState == 31 && state == 26 || PreviousState is 30 or 35 && state == 0)
            LooksAlongView = true;
        // Rolls, the first fire state, states 18 to 21 and state 25 set CrouchByte and return
        // before the clearing check.
        if (state is >= 4 and <= 6 or >= 18 and <= 21 or ProneDeathAnimation)
        {
            CrouchByte = true;
            return;
        }
        // States 7 to 9, 22 to 24, 27, 28 and 35 to 37 appear in neither pattern, so they keep
        // whatever CrouchByte the previous state left.
        if (state is >= 0 and <= 3 or >= 10 and <= 17 or 26 or >= 29 and <= 34)
            CrouchByte = false;
    }

    /// <summary>
    /// State 29 is what Prefix, PronePrefix and the flinch states return when OnGround is clear.
    /// </summary>
    protected override bool IsAirborne(int state) => state == PistolKneelDeathAnimation;

    protected override bool KeepsStride(int left, int entered) =>
        HumanSoldierStates.KeepsStridePhase(left, entered);

    public override string ToString() => $"soldier body in state {State}";
}

/// <summary>
/// Which soldier body a map's AI list asks for by class name, with the tables, hit zones,
/// death clips and recoil rule of each kind.
/// </summary>
public sealed class HumanSoldierClass
{
    /// <summary>
    /// Builds a fresh body for each occupant, so no two occupants share one machine's State.
    /// </summary>
    private readonly Func<HumanBodyMachine> _createBody;

    /// <summary>
    /// The plain soldier is the only class whose own recoil threshold is honoured and whose clips
    /// are swapped by AI type.
    /// </summary>
    public static HumanSoldierClass Soldier { get; } = new(
        typeName: "HumanSoldier", defaultBoneHierarchy: 1, defaultStandAnimation: -1,
        fallbackStandAnimation: 2,
        states: HumanSoldierStates.Table, walkAnimation: HumanLocomotionStates.For(1).AnimationId, runState: 17,
        hitZones: HumanHitZoneTable.Soldier,
        deathClips: SoldierDeathClips.Soldier, scalesEkkRootMotion: false, grenadeThrowState: 8,
        recoilRule: HumanRecoilRule.Threshold,
        createBody: () => new HumanSoldierBodyMachine());

    /// <summary>
    /// With no death clips, this class picks deaths by zone alone and never turns to the shot.
    /// Passing default for the nullable grenade state leaves it null.
    /// </summary>
    public static HumanSoldierClass FemaleSoldier { get; } = new(
        typeName: "HumanSoldierFemale", defaultBoneHierarchy: 6, defaultStandAnimation: -1,
        fallbackStandAnimation: 6,
        states: HumanSoldierFemaleStates.Table, walkAnimation: HumanSoldierFemaleStates.Table.AnimationOf(2), runState: 1,
        hitZones: HumanHitZoneTable.FemaleSoldier,
        deathClips: null, scalesEkkRootMotion: true, grenadeThrowState: default,
        recoilRule: HumanRecoilRule.ThresholdWithoutFlinch,
        createBody: () => new HumanSoldierFemaleBodyMachine());

    /// <summary>
    /// Only this class gives a default stand animation other than -1, and it takes recoil on every
    /// hit.
    /// </summary>
    public static HumanSoldierClass RpgSoldier { get; } = new(
        typeName: "HumanSoldierRPG", defaultBoneHierarchy: 2, defaultStandAnimation: 2,
        fallbackStandAnimation: 2,
        states: HumanSoldierRpgStates.Table, walkAnimation: HumanSoldierRpgStates.Table.AnimationOf(1), runState: 2,
        hitZones: HumanHitZoneTable.RpgSoldier,
        deathClips: SoldierDeathClips.RpgSoldier, scalesEkkRootMotion: false, grenadeThrowState: default,
        recoilRule: HumanRecoilRule.EveryHit,
        createBody: () => new HumanSoldierRpgBodyMachine());

    /// <summary>
    /// Shares the plain soldier's locomotion and run state, but builds the body through ForPistol.
    /// It is the only class that turns off the close-combat blow and the knife-stab sound.
    /// </summary>
    public static HumanSoldierClass PistolSoldier { get; } = new(
        typeName: "HumanSoldierPistol", defaultBoneHierarchy: 3, defaultStandAnimation: -1,
        fallbackStandAnimation: 2,
        states: HumanSoldierStates.PistolTable, walkAnimation: HumanLocomotionStates.For(1).AnimationId, runState: 17,
        hitZones: HumanHitZoneTable.PistolSoldier,
        deathClips: SoldierDeathClips.PistolSoldier, scalesEkkRootMotion: false, grenadeThrowState: 8,
        recoilRule: HumanRecoilRule.Threshold,
        createBody: HumanSoldierBodyMachine.ForPistol, landsCloseCombatBlow: false, soundsKnifeStab: false);

    /// <summary>
    /// Holds every instance there can be, since the constructor is private.
    /// </summary>
    public static IReadOnlyList<HumanSoldierClass> All { get; } =
        [Soldier, FemaleSoldier, RpgSoldier, PistolSoldier];

    /// <summary>
    /// The two trailing flags default to true, so only classes that pass false differ.
    /// </summary>
    private HumanSoldierClass(string typeName, int defaultBoneHierarchy, int defaultStandAnimation,
        int fallbackStandAnimation,
        HumanBodyStateTable states, int walkAnimation, int runState, IReadOnlyList<HumanHitZone> hitZones,
        SoldierDeathClips? deathClips, bool scalesEkkRootMotion, int? grenadeThrowState,
        HumanRecoilRule recoilRule, Func<HumanBodyMachine> createBody,
        bool landsCloseCombatBlow = true, bool soundsKnifeStab = true)
    {
        LandsCloseCombatBlow = landsCloseCombatBlow;
        SoundsKnifeStab = soundsKnifeStab;
        TypeName = typeName;
        DefaultBoneHierarchy = defaultBoneHierarchy;
        DefaultStandAnimation = defaultStandAnimation;
        FallbackStandAnimation = fallbackStandAnimation;
        States = states;
        WalkAnimation = walkAnimation;
        RunState = runState;
        HitZones = hitZones;
        DeathClips = deathClips;
        ScalesEkkRootMotion = scalesEkkRootMotion;
        GrenadeThrowState = grenadeThrowState;
        RecoilRule = recoilRule;
        _createBody = createBody;
    }

    public string TypeName { get; }
    public int DefaultBoneHierarchy { get; }
    public int DefaultStandAnimation { get; }
    public int FallbackStandAnimation { get; }
    public HumanBodyStateTable States { get; }

    /// <summary>
    /// This is a clip id, not a state. The soldier and pistol classes take it from
    /// HumanLocomotionStates.For(1), while the others read it from their own table.
    /// </summary>
    public int WalkAnimation { get; }

    /// <summary>
    /// A state index into States that RunAnimation turns into a clip; the soldier uses 17, the
    /// female soldier 1 and the RPG soldier 2.
    /// </summary>
    public int RunState { get; }

    /// <summary>The run state's clip in <see cref="States"/>.</summary>
    public int RunAnimation => States.AnimationOf(RunState);

    public IReadOnlyList<HumanHitZone> HitZones { get; }
    public SoldierDeathClips? DeathClips { get; }
    public bool ScalesEkkRootMotion { get; }
    public int? GrenadeThrowState { get; }

    public bool LandsCloseCombatBlow { get; }
    public bool SoundsKnifeStab { get; }

    /// <summary>
    /// Reference equality works here because the four static instances are the only ones ever
    /// built.
    /// </summary>
    public bool SwapsClipsByAiType => this == Soldier;
    /// <summary>
    /// CreateRecoil pairs this rule with a threshold. Soldier configured at 0.5 gets 0.5,
    /// RpgSoldier configured at 0.5 gets 0.33, and any class with null gets 0.33.
    /// </summary>
    public HumanRecoilRule RecoilRule { get; }

    /// <summary>
    /// Whether the occupant's own configured recoil threshold is taken; only the plain soldier's is.
    /// </summary>
    public bool TakesConfiguredRecoilThreshold => this == Soldier;

    /// <summary>One occupant's recoil accumulator, bound to his own class's rule.</summary>
    /// <param name="configuredThreshold">
    /// The occupant's own authored recoil threshold; <c>null</c> takes the 0.33 fallback.
    /// </param>
    public HumanRecoil CreateRecoil(float? configuredThreshold) =>
        new(RecoilRule, (TakesConfiguredRecoilThreshold && configuredThreshold is { } threshold) ? threshold : 0.33f);

    /// <summary>A fresh body of this class's own kind.</summary>
    public HumanBodyMachine CreateBody() => _createBody();

    public override string ToString() => TypeName;

    /// <summary>
    /// The death clip for a hit: by zone alone for a class without death clips, else by the
    /// class's clips, the mode, the zone and the direction of the shot.
    /// </summary>
    public int ChooseDeathAnimation(SoldierDeathMode mode, int zone, bool shotFromTheFront, int coinFlip, int scriptOverride = -1)
    {
        // A null clip set sends the choice to zone-only selection, which still receives
        // scriptOverride but ignores the mode, shot direction and coin flip.
        var clips = DeathClips;
        return clips is null
            ? SoldierDeath.ChooseByZone(zone, HitZones, scriptOverride)
            : SoldierDeath.Choose(clips, mode, zone, HitZones, shotFromTheFront, coinFlip, scriptOverride);
    }

    /// <summary>Whether this class turns to the shot for <paramref name="mode"/>; a class without
    /// death clips never does.</summary>
    public bool TurnsToTheShot(SoldierDeathMode mode) => DeathClips is not null && SoldierDeath.TurnsToTheShot(mode);
}
