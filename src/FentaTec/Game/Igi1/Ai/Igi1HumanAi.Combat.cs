/*
 * Installs and runs the man's fight. SetCombat builds the records that match his combat arm,
 * EnterCombat and EndCombat install and uninstall the fight, and Fight drives one tick of it. Each
 * tick, TrackEngagement refreshes the target first. A mounted gun, then an attached behaviour, may
 * claim the tick. Otherwise the patrol path or the guard path runs. All paths express their result
 * as the Combat command plus staged channel and raw input writes, which they clear and rewrite.
 * TickCombatState later folds those writes into the input frame that steps the body state machine.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    /// <summary>Whether the man has a grenade to throw.</summary>
    public bool HasGrenade { get; private set; }

    /// <summary>Records whether a grenade is available to this man.</summary>
    public void SetGrenadeAvailable(bool available) => HasGrenade = available;

    /// <summary>The patrol fight record, when the man's arm uses one.</summary>
    public AiPatrolCombat? Patrol => _patrol;

    /// <summary>The man is seated at the gun.</summary>
    public bool IsMounted => _gunnerCombat?.IsMounted == true;

    /// <summary>The gun the man is seated at; null while he is on his feet.</summary>
    public AiStationaryGun? MountedGun => _gunnerCombat?.MountedGun;

    /// <summary>
    /// Rolls a close-combat blow against whoever the man is fighting. With no target nothing
    /// lands.
    /// </summary>
    public bool StrikeCloseCombat(out float damage)
    {
        // The random draw happens before the target check, so a strike with no target still uses
        // up a draw.
        damage = 0;
        // A draw above the hit probability misses. For example, with a probability of 0.3, a draw
        // of 0.25 lands and a draw of 0.4 misses.
        if (!SoldierClass.LandsCloseCombatBlow
            || CombatParameters is not { } parameters
            || _random.NextDouble() > parameters.CloseCombatHitProbability
            || Target is null)
            return false;
        damage = parameters.CloseCombatDamage;
        return true;
    }

    /// <summary>Where the weapon is pointed: the target's node query point.</summary>
    public Vector3d TargetAimPoint => TrueAimPoint();

    /// <summary>The man is changing position this tick.</summary>
    public bool IsMovingInCombat => _movingInCombat;

    /// <summary>Whether a fight record is installed.</summary>
    public bool HasCombatRecord => _combatInstalled;

    /// <summary>The man's combat parameters; null until combat is set.</summary>
    public AiCombatParameters? CombatParameters { get; private set; }

    /// <summary>The model this guard is playing, which selects the combat state channels.</summary>
    public AiType Type => _type;

    /// <summary>The combat command the body is driven by this tick.</summary>
    public AiCombatCommand Combat { get; private set; }

    public HumanSoldierClass SoldierClass { get; }

    public HumanBodyMachine Body { get; }

    /// <summary>
    /// The body machine's state number, which the stance checks and the patrol posture waits
    /// compare against.
    /// </summary>
    public int CombatState => Body.State;

    public bool CombatStateChangedThisTick => Body.ChangedThisTick;

    /// <summary>Installs the man's combat model for his type, parameters and weapon.</summary>
    public void SetCombat(AiType type, AiCombatParameters parameters, WeaponQuery weapon)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(weapon);
        _type = type;
        _weapon = weapon;
        // Only soldier bodies whose class swaps clips get the clip table chosen for the AI type.
        if (SoldierClass.SwapsClipsByAiType && Body is HumanSoldierBodyMachine soldierBody)
            soldierBody.UseClips(SoldierClipsFor(type));
        // The arm decides which records exist. None gets no guard record, Patrol and
        // NamedCharacter also get a patrol record, and Gunner gets a gunner record. Only the Guard
        // arm draws the stand delay.
        Arm = AiCombatArms.For(type);
        _combat = Arm != AiCombatArm.None
            ? new AiGuardCombat(parameters, _random.NextDouble) { DrawsStandDelay = Arm == AiCombatArm.Guard }
            : null;
        _patrol = Arm is AiCombatArm.Patrol or AiCombatArm.NamedCharacter
            ? new AiPatrolCombat(parameters, _random.NextDouble, Arm == AiCombatArm.Patrol)
            : null;
        _gunnerCombat = Arm == AiCombatArm.Gunner ? new AiGunnerCombat(this) : null;
        CombatParameters = parameters;
    }

    /// <summary>
    /// Maps AI type numbers to soldier clip tables. Any type that is not listed uses the default
    /// table.
    /// </summary>
    private static HumanBodyStateTable SoldierClipsFor(AiType type) => (int)type switch
    {
        5 => HumanSoldierStates.PriboiTable,
        6 => HumanSoldierStates.CivilianTable,
        >= 23 and <= 28 => HumanSoldierStates.SpetsnazTable,
        _ => HumanSoldierStates.Table
    };

    /// <summary>Steps the body state machine with this tick's written input.</summary>
    public int TickCombatState(bool animationDone)
    {
        // The seating request lasts for this tick only. When it applies, WrittenFrame leaves out
        // any write to UseObjectSlot.
        var useObject = _seatedOnGunThisTick && Body is HumanSoldierBodyMachine;
        if (useObject)
            ((HumanSoldierBodyMachine)Body).EnterUseObject();
        _seatedOnGunThisTick = false;
        var input = new HumanBodyInput(
            WrittenFrame(useObject), animationDone, true, _flinchZone >= 0,
            Activity == AiSoldierActivity.Dead, IsMovingInCombat, _runByte, _flinchZone,
            _tenseRunThisTick, WalksForward);
        var state = Body.Tick(ref input);
        // A flinch lasts one body step.
        _flinchZone = -1;
        // WalkGait reports the gait before any toggle. A gait press from SetGait flips _runByte
        // after the body has ticked, so the body sees the change on the next tick.
        WalkGait = _runByte;
        if (_gaitPress)
        {
            _runByte = !_runByte;
            _gaitPress = false;
        }

        return state;
    }

    /// <summary>
    /// Stops the fight and releases the man's claim on the target.
    /// </summary>
    internal void EndCombat()
    {
        // Behaviours hear CombatEnded only when a fight was actually installed, so repeated calls
        // notify them once.
        var wasInstalled = _combatInstalled;
        _combatInstalled = false;
        _combat?.Cancel();
        _gunnerCombat?.End();
        _movingInCombat = false;
        _patrolOneShotChild = null;
        _patrolRollChild = null;
        _patrolProne = false;
        _patrolKneeling = false;
        _repositionLatched = false;
        _lookForTargetLatched = false;
        SetTarget(null);
        if (Activity == AiSoldierActivity.Engaging)
            Activity = AiSoldierActivity.Idle;
        if (wasInstalled)
            Behaviours?.CombatEnded();
    }

    /// <summary>
    /// Installs the fight: takes the event's subject as target when tracked, and on a fresh
    /// install begins the combat records and takes the entry posture.
    /// </summary>
    private void EnterCombat()
    {
        // Without an arm, entering combat leaves the man idle and targetless. Combat is never
        // marked as installed, so the action finishes at once.
        if (Arm == AiCombatArm.None)
        {
            // A man with no combat arm stays idle.
            Activity = AiSoldierActivity.Idle;
            SetTarget(null);
            return;
        }
        _patrolOneShotChild = null;
        // The event's subject becomes the target only if it is tracked. Otherwise the previous
        // target id stands.
        if (_tracked.ContainsKey(_currentEventSubject))
            _targetId = _currentEventSubject;
        SetTarget(TargetRecord);
        // Reset only on a fresh install or after the fight record has ended. Re-entering a running
        // fight just refreshes the target and the activity.
        if (!_combatInstalled || CombatPhase == AiCombatPhase.Ended)
        {
            // The crouched entry comes from the patrol route or from the body already kneeling.
            var crouching = IsCrouching
                            || AiCombatChannels.IsInStance(_type, AiStanceChannel.Kneeling, CombatState);
            var proneAtCombatEntry = AiCombatChannels.IsInStance(_type, AiStanceChannel.Prone, CombatState);
            _combat?.Begin(crouching);
            _patrol?.Begin();
            _gunnerCombat?.Begin();
            _detectionShoutDone = false;
            _alertPingCounter = 0;
            _patrolProne = proneAtCombatEntry && Arm == AiCombatArm.Patrol;
            _repositionLatched = false;
            _lookForTargetLatched = false;
            // Every fresh install starts the patrol action at Reload.
            PatrolAction = AiPatrolAction.Reload;
            _patrolKneeling = crouching && !_patrolProne && Arm == AiCombatArm.Patrol;
            // Selects by raw type number the types that spend their first combat tick in the entry
            // pose.
            _combatEntryTick = (int)_type is (>= 7 and <= 10) or (>= 15 and <= 19) or (>= 23 and <= 25);
        }

        _combatInstalled = true;
        Activity = AiSoldierActivity.Engaging;
        RequestedAnimation = -1;
    }

    /// <summary>
    /// TrackEngagement runs on every path, so the shout and the ping stay current even when a gun
    /// or a behaviour takes the tick.
    /// </summary>
    private void Fight(int tick, Vector3d lastSeenFeet)
    {
        var enemy = TrackEngagement(lastSeenFeet);
        if (_combat == null || _weapon == null)
        {
            // No combat record: hold pose and watch.
            TurnTowards(enemy, 3 * MathF.PI / 180);
            return;
        }

        var mounted = false;
        if (_gunnerCombat != null && RunGunnerMount(_gunnerCombat, out mounted))
            return;
        // A behaviour that fights on its own skips the built-in patrol and guard logic for this
        // tick.
        if (Behaviours?.Fight(enemy) == true)
            return;
        if (_patrol != null)
            FightAsPatrol(tick, enemy);
        else
            FightAsGuard(enemy, mounted);
    }

    /// <summary>Refreshes the target, raises the detection shout and the alert ping, and returns the believed position.</summary>
    private Vector3d TrackEngagement(Vector3d lastSeenFeet)
    {
        // The fight owns the raw input writes and starts from none. Channel writes are cleared
        // later, by each path.
        _movingInCombat = false;
        _rawInputWrites.Clear();

        if (TargetSlot.IsVisible && !TargetIsSoldier && !_detectionShoutDone)
        {
            // The first sight of the player is shouted once per fight.
            DetectionShoutRequestedThisTick = true;
            _detectionShoutDone = true;
        }

        if (TargetSlot.IsRegistered)
        {
            // The alert ping repeats once every period while the target stays registered.
            AlertPingDueThisTick = _alertPingCounter == 0;
            // The counter wraps at the period. It is 0 on the first registered tick, so the ping
            // fires then and again 20 ticks later. It only advances while the target is
            // registered.
            _alertPingCounter = (_alertPingCounter + 1) % AlertPingPeriodTicks;
        }

        if (TargetSlot.IsVisible)
            Target?.Refresh(lastSeenFeet);
        var believed = Target;
        // With no sighting on the record, the believed position falls back to the last seen feet.
        return believed is { HasBeenSeen: true } ? believed.Position : lastSeenFeet;
    }

    /// <summary>The mounted gun's manning channels before this tick's guard behaviour.</summary>
    private bool RunGunnerMount(AiGunnerCombat gunnerCombat, out bool mounted)
    {
        // Returns true when the gun's manning handled the whole tick. mounted reports whether the
        // guard path should fire the mounted weapon.
        mounted = false;
        var gun = GunnerId == -1 ? null : _stationaryGun?.Invoke(GunnerId);
        var command = gunnerCombat.Update(gun, TrueAimPoint(), TargetSlot.IsRegistered);
        // A fight that the gun reports as ended is closed here. A lost-mount clip is still played
        // through the alternate animation channel.
        if (command.Ended)
        {
            Combat = new AiCombatCommand { Ended = true };
            _channelWrites.Clear();
            if (command.MountChannelValue is { } lostMountChannel)
                WriteChannel(AiCombatChannel.PlayAnimationAlternate, lostMountChannel);
            EndCombat();
            return true;
        }
        // While mounting or dismounting, only the mount clip is written and the rest of the fight
        // waits.
        if (command.MountChannelValue is { } mountChannel)
        {
            Combat = default;
            _channelWrites.Clear();
            WriteChannel(AiCombatChannel.PlayAnimationAlternate, mountChannel);
            if (command.MountedThisTick && gun is not null)
            {
                _seatedOnGunThisTick = true;
                SeatOn(gun);
            }

            if (command.DismountedThisTick)
                Target?.Aim(this, AiAimMode.None);
            return true;
        }

        mounted = command.RunMountedWeapon;
        return false;
    }

    /// <summary>
    /// Picks one update: mounted fire, the RPG variant with its kneeling stance, or the standard
    /// update. Each gets the stance test that fits it.
    /// </summary>
    private void FightAsGuard(Vector3d enemy, bool mounted)
    {
        var combat = _combat!;
        var weapon = _weapon!();
        var aimPoint = TrueAimPoint();
        var sense = new AiCombatSense(
            TargetSlot.IsRegistered, TargetSlot.IsInCone, TargetSlot.IsVisible,
            aimPoint, Vector3d.Distance(Position, aimPoint),
            AiCombatChannels.StateOf(_type, AiStanceChannel.Standing),
            weapon.AmmoInClip, weapon.Category, weapon.ClipSize, weapon.BurstSize,
            Target?.Count(AiAimMode.Aiming) ?? 0);
        var command = mounted ? combat.UpdateMounted(sense, enemy, Vision.Primary.Length)
                      : Arm == AiCombatArm.Rpg
                          ? combat.UpdateRpg(
                              sense,
                              AiCombatChannels.IsInStance(
                                  _type,
                                  combat.RpgKneeling ? AiStanceChannel.Kneeling : AiStanceChannel.Standing,
                                  CombatState),
                              Vision.Primary.Length)
                          : combat.Update(
                              sense,
                              AiCombatChannels.IsInStance(
                                  _type, AiStanceChannel.Standing, CombatState),
                              Vision.Primary.Length);
        Combat = command;
        // Channel writes are cleared after the update and rebuilt from the command, so the
        // channels match the command exactly.
        _channelWrites.Clear();

        if (Arm == AiCombatArm.Rpg && combat.RpgKneeling)
            WriteChannel(AiCombatChannel.Kneel, 1f);

        if (command.FirePose)
            WriteChannel(AiCombatChannel.Fire, 1f);
        if (command.PressReload)
            WriteRawInputSlot(8, 1f);

        if (command.StartedBurst is { } burst)
            // Guards draw the accuracy once per burst.
            HitProbability = burst.HitProbability;
        if (command.Aim is { } aim)
            Target?.Aim(this, aim);
        if (command.TurnTo is { } turnTo)
        {
            // When the man is seated, the aim report comes from whether the gun's arc contains the
            // point, because the body does not turn.
            var stationaryGun = MountedGun;
            if (stationaryGun is null)
                combat.ReportAimed(TurnTowards(turnTo, 2 * MathF.PI / 180));
            else
            {
                SeatOn(stationaryGun);
                combat.ReportAimed(stationaryGun.Contains(turnTo));
            }
        }

        if (command.Ended)
            EndCombat();
    }

    /// <summary>Whether the body step waits for the clip step each tick.</summary>
    public bool StepsBodyAfterClip { get; set; }

    /// <summary>
    /// Stages run in order: evasion choice, running children, latched movement, and posture waits.
    /// The first stage that claims the tick stops the chain. Only a free tick reaches the chooser.
    /// </summary>
    private void FightAsPatrol(int tick, Vector3d enemy)
    {
        var weapon = _weapon!();
        TrackTargetNode(LiveTargetNodePoint() ?? LiveTargetFeet(enemy));
        ChoosePatrolEvasion(tick, enemy);
        if (RunPatrolChild(weapon) || RunPatrolMovement(enemy) || WaitForPatrolPosture())
            return;
        var action = ChoosePatrolAction(enemy, weapon, out var visible);
        ApplyPatrolAction(action, enemy, weapon, visible);
    }

    private void ChoosePatrolEvasion(int tick, Vector3d enemy)
    {
        // Evasion is skipped while prone, for any arm except Patrol, and while a latched move is
        // under way.
        if (_patrolProne || Arm != AiCombatArm.Patrol || IsPatrolMovementInstalled)
            return;
        // Being under fire is judged from damage, gunshot and miss events already drained this
        // tick.
        var underFire = Events.DrainedCount(AiEvent.TakingDamage) > 0
                        || Events.DrainedCount(AiEvent.Gunshot) > 0
                        || Events.DrainedCount(AiEvent.GunshotMiss) > 0;
        var holdCover = _graph?.NodeAt(CurrentNode) is { } node
                        && (node.Criteria & GraphNodeCriteria.View) != 0;
        var evasion = _patrol!.ChooseEvasion(tick, CombatDistance(enemy), AvailableRollSpace(), underFire, holdCover);
        // Lying down replaces any roll or one-shot and cancels the guard record's child.
        if (evasion == AiEvasiveAction.LieDown)
        {
            _patrolProne = true;
            _patrolRollChild = null;
            _patrolOneShotChild = null;
            _combat!.CancelChild();
            return;
        }

        if (evasion is AiEvasiveAction.RollLeft or AiEvasiveAction.RollRight)
        {
            _patrolRollChild = evasion;
            _patrolOneShotChild = null;
            _combat!.CancelChild();
        }
    }

    private bool RunPatrolChild(AiCombatWeaponState weapon)
    {
        if (_patrolRollChild is { } roll)
        {
            _channelWrites.Clear();
            Combat = default;
            // A roll keeps writing its raw slot until the body reaches state 19, then clears.
            if (CombatState == 19)
                _patrolRollChild = null;
            else
                WriteRawInputSlot(roll == AiEvasiveAction.RollLeft ? 2 : 3, 1f);
            return true;
        }

        if (_patrolProne)
        {
            _channelWrites.Clear();
            WriteChannel(AiCombatChannel.LieDown, 1f);
            // While prone, the lie-down write holds the tick until the body is in the prone
            // stance. After that the checks below still run.
            if (!AiCombatChannels.IsInStance(_type, AiStanceChannel.Prone, CombatState))
            {
                Combat = default;
                return true;
            }
        }

        if (_patrolOneShotChild is { } oneShot)
        {
            _channelWrites.Clear();
            Combat = default;
            // The one-shot channel is written while the body is in state 0. Once the state leaves
            // 0, the one-shot is dropped.
            if (CombatState == 0)
                WriteChannel(
                    oneShot == AiPatrolAction.ThrowGrenade ? AiCombatChannel.ThrowGrenade : AiCombatChannel.CloseCombat,
                    1f);
            else
                _patrolOneShotChild = null;
            return true;
        }

        // While the guard record is outside its Stand phase, that record's fire runs with the
        // posture held.
        if (_combat!.Phase != AiCombatPhase.Stand)
        {
            _channelWrites.Clear();
            HoldPosture();
            RunSharedSubAction(weapon);
            return true;
        }

        return false;
    }

    private bool RunPatrolMovement(Vector3d enemy)
    {
        // Follow stays installed while the patrol record has a destination. A change of target
        // node since the last search triggers one re-search for a free position.
        if (IsPatrolMovementInstalled && PatrolAction == AiPatrolAction.Follow)
        {
            _channelWrites.Clear();
            Combat = default;
            _tenseRunThisTick = true;
            SetGait(false);
            if (_followResearch)
            {
                _followResearch = false;
                if (FindFreePosition(LiveTargetFeet(enemy), TargetSlot.IsVisible) is { } node && node != CurrentNode)
                    _patrol!.RedirectTo(node);
            }

            FollowTarget(enemy);
            return true;
        }

        // The look latch lasts a single tick: it turns toward the target once and clears.
        if (_lookForTargetLatched)
        {
            _lookForTargetLatched = false;
            _channelWrites.Clear();
            Combat = default;
            _tenseRunThisTick = true;
            TurnTowards(LiveTargetNodePoint() ?? AimPointOf(enemy, TargetCrouching), 2 * MathF.PI / 180);
            return true;
        }

        // The reposition latch holds until the route is used up.
        if (_repositionLatched && PatrolAction == AiPatrolAction.RePosition)
        {
            _channelWrites.Clear();
            Combat = default;
            _tenseRunThisTick = true;
            if (_route.Count > 0)
                AdvanceInCombat();
            if (_route.Count == 0)
                _repositionLatched = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Waits for roll or one-shot clips to settle, for the body to return to state 0, 17 or 18, and
    /// for the kneel to take.
    /// </summary>
    private bool WaitForPatrolPosture()
    {
        if (!_patrolProne && (_patrolOneShotChild is not null || _patrolRollChild is not null))
        {
            var rolled = _patrolRollChild is not null && CombatState == 19;
            if (CombatState == 0 || rolled)
            {
                _patrolOneShotChild = null;
                _patrolRollChild = null;
            }
            else
            {
                _channelWrites.Clear();
                Combat = default;
                return true;
            }
        }

        if (!_patrolProne && !_patrolKneeling && CombatState is not (0 or 17 or 18))
        {
            _channelWrites.Clear();
            Combat = default;
            // An animation still playing is cancelled by writing -1 to its channel.
            if (AiCombatChannels.IsInStance(_type, AiStanceChannel.AnimationPlaying, CombatState))
                WriteChannel(AiCombatChannel.PlayAnimation, -1f);
            return true;
        }

        if (_patrolKneeling && !AiCombatChannels.IsInStance(_type, AiStanceChannel.Kneeling, CombatState))
        {
            _channelWrites.Clear();
            HoldPosture();
            Combat = default;
            return true;
        }

        // A negative lie-down distance drops any held prone or kneeling posture.
        if ((_patrolProne || _patrolKneeling)
            && (CombatParameters?.LieDownMinimumDistanceInUnits ?? 0d) < 0d)
        {
            _patrolProne = false;
            _patrolKneeling = false;
            _channelWrites.Clear();
        }

        return false;
    }

    private AiPatrolAction ChoosePatrolAction(Vector3d enemy, AiCombatWeaponState weapon, out bool visible)
    {
        var distance = CombatDistance(enemy);
        visible = TargetSlot.IsVisible;
        var live = LiveTargetFeet(enemy);
        var onNode = CurrentNode < 0 || IsStandingOnNode(CurrentNode)
                     || (_route.Count == 0 && DestinationNode == CurrentNode);
        // Clearing this man's aim first keeps his own aim out of the count of aiming men in the
        // sense.
        Target?.Aim(this, AiAimMode.None);
        // The two free-position searches are lambdas, so they run, and claim, only if the chooser
        // calls them.
        var sense = new AiPatrolSense(
            TargetSlot.IsRegistered, visible, distance, CurrentNode, onNode, weapon.AmmoInClip, HasGrenade,
            Target?.Count(AiAimMode.Aiming) ?? 0,
            () => FindFreePosition(live, true),
            () => FindFreePosition(live, false));
        _chooserCalls++;
        var action = _patrol!.Choose(sense);
        PatrolAction = action;
        _channelWrites.Clear();
        return action;
    }

    private void ApplyPatrolAction(AiPatrolAction action, Vector3d enemy, AiCombatWeaponState weapon, bool visible)
    {
        // When standing, a moving action is latched and carried out by RunPatrolMovement on later
        // ticks. When rising from prone or kneeling, the posture is cleared and the move happens
        // this tick.
        var moving = action is AiPatrolAction.LookForTarget or AiPatrolAction.RePosition or AiPatrolAction.Follow;
        var latch = !_patrolProne && !_patrolKneeling && moving;
        if ((_patrolProne || _patrolKneeling) && moving)
        {
            _patrolProne = false;
            _patrolKneeling = false;
        }

        HoldPosture();
        Combat = default;
        switch (action)
        {
            case AiPatrolAction.End:
                EndCombat();
                return;
            case AiPatrolAction.CloseCombat:
                // From a held posture, close combat only stands the man up this tick and stages
                // nothing.
                if (_patrolProne || _patrolKneeling)
                {
                    _patrolProne = false;
                    _patrolKneeling = false;
                    _channelWrites.Clear();
                    return;
                }

                _patrolOneShotChild = action;
                WriteChannel(AiCombatChannel.CloseCombat, 1f);
                return;
            case AiPatrolAction.ThrowGrenade:
                if (_patrolProne || _patrolKneeling)
                    return;
                _patrolOneShotChild = action;
                WriteChannel(AiCombatChannel.ThrowGrenade, 1f);
                return;
            case AiPatrolAction.LookForTarget:
                Target?.Aim(this, AiAimMode.Crowded);
                if (latch)
                {
                    _lookForTargetLatched = true;
                    return;
                }

                TurnTowards(LiveTargetNodePoint() ?? AimPointOf(enemy, TargetCrouching), 2 * MathF.PI / 180);
                return;
            case AiPatrolAction.RePosition:
                // Without occupancy, repositioning heads for the current node.
                if (_occupancy == null)
                {
                    HeadFor(CurrentNode);
                    if (!latch)
                        AdvanceInCombat();
                    _repositionLatched = _route.Count > 0;
                    return;
                }

                if (_occupancy.ClaimedNode(this) is { } claimed)
                {
                    HeadFor(claimed);
                    if (!latch)
                        AdvanceInCombat();
                    _repositionLatched = _route.Count > 0;
                }

                return;
            case AiPatrolAction.Follow:
                if (!visible)
                    _followResearch = false;
                if (!latch)
                    FollowTarget(enemy);
                return;
            default:
                RunSharedSubAction(weapon);
                return;
        }
    }

    /// <summary>
    /// A follow counts as installed only while the patrol record still holds a destination node.
    /// </summary>
    private bool IsPatrolMovementInstalled =>
        (PatrolAction == AiPatrolAction.Follow && _patrol!.DestinationNodeId >= 0)
        || (PatrolAction == AiPatrolAction.RePosition && _repositionLatched)
        || _lookForTargetLatched;

    internal void HoldPosture()
    {
        if (_patrolProne)
        {
            WriteChannel(AiCombatChannel.LieDown, 1f);
            return;
        }

        if (_patrolKneeling)
            WriteChannel(AiCombatChannel.Kneel, 1f);
    }

    /// <summary>
    /// Probes 12288 units to each side across the facing and keeps a side only if the point is
    /// still inside the current node's box with no tolerance.
    /// </summary>
    private AiRollSpace AvailableRollSpace()
    {
        if (_graph?.NodeAt(CurrentNode) is not { } node)
            return AiRollSpace.None;
        var cos = Math.Cos(Facing);
        var sin = Math.Sin(Facing);
        var space = AiRollSpace.None;
        if (IsInsideNodeBox(new Vector3d(Position.X - cos * 12288, Position.Y - sin * 12288, Position.Z), node, 0))
            space |= AiRollSpace.Left;
        if (IsInsideNodeBox(new Vector3d(Position.X + cos * 12288, Position.Y + sin * 12288, Position.Z), node, 0))
            space |= AiRollSpace.Right;
        return space;
    }

    /// <summary>
    /// Heading for the destination fails when it is unroutable. That is treated as arrival and the
    /// route is dropped.
    /// </summary>
    private void FollowTarget(Vector3d enemy)
    {
        var destination = _patrol!.DestinationNodeId;
        if (destination < 0)
            return;
        WriteChannel(AiCombatChannel.Stand, 1f);
        if (!HeadFor(destination))
        {
            _route.Clear();
            DestinationNode = -1;
            _patrol.ArrivedAtDestination();
            Target?.Aim(this, AiAimMode.None);
            if (TargetSlot.IsVisible)
                TurnTowards(AimPointOf(enemy, TargetCrouching), 2 * MathF.PI / 180);
            return;
        }

        AdvanceInCombat();
        if (_route.Count == 0)
        {
            _patrol.ArrivedAtDestination();
            Target?.Aim(this, AiAimMode.None);
            return;
        }

        if (!TargetSlot.IsVisible)
        {
            Target?.Aim(this, AiAimMode.None);
            return;
        }

        if (FacesForFollowFire(AimPointOf(enemy, TargetCrouching)))
        {
            // With 4 or more men already aiming and this one engaged, he stands as crowded instead
            // of firing.
            if ((Target?.Count(AiAimMode.Aiming) ?? 0) >= 4 && Target?.ModeOf(this) != AiAimMode.None)
            {
                Target?.Aim(this, AiAimMode.Crowded);
                return;
            }

            Combat = new AiCombatCommand { PullTrigger = true };
            Target?.Aim(this, AiAimMode.Aiming);
            return;
        }

        Target?.Aim(this, AiAimMode.None);
    }

    private Vector3d TrueAimPoint() =>
        TargetHuman is { } human ? human.Candidate.NodeQueryPoint : AimPointOf(TargetFeet, TargetCrouching);

    /// <summary>
    /// A suppression point forces the registered, in-cone and visible flags to true, so the record
    /// fires at a bare point.
    /// </summary>
    private void RunSharedSubAction(AiCombatWeaponState weapon, Vector3d? suppressAt = null)
    {
        var aimPoint = suppressAt ?? TrueAimPoint();
        var suppressing = suppressAt.HasValue;
        var sense = new AiCombatSense(
            TargetSlot.IsRegistered || suppressing, TargetSlot.IsInCone || suppressing,
            TargetSlot.IsVisible || suppressing, aimPoint, Vector3d.Distance(Position, aimPoint),
            AiCombatChannels.StateOf(_type, AiStanceChannel.Standing),
            weapon.AmmoInClip, weapon.Category, weapon.ClipSize, weapon.BurstSize,
            Target?.Count(AiAimMode.Aiming) ?? 0);
        // The stance the record waits for follows the held patrol posture.
        var stance = _patrolProne ? AiStanceChannel.Prone
            : _patrolKneeling ? AiStanceChannel.Kneeling
            : AiStanceChannel.Standing;
        var command = _combat!.Update(
            sense, true, Vision.Primary.Length,
            AiCombatChannels.IsInStance(_type, stance, CombatState), !_patrolProne);
        Combat = command;
        if (command.Ended)
        {
            EndCombat();
            return;
        }

        if (command.FirePose)
            WriteChannel(AiCombatChannel.Fire, 1f);
        if (command.PressReload)
            WriteRawInputSlot(8, 1f);
        if (command.StartedBurst is { } burst)
        {
            HitProbability = burst.HitProbability;
            // The shared fire also records the accuracy for the BurstHitProbability read-out.
            BurstHitProbability = burst.HitProbability;
        }

        if (command.Aim is { } aim)
            Target?.Aim(this, aim);
        if (command.TurnTo is { } turnTo)
            _combat.ReportAimed(TurnTowards(turnTo, 2 * MathF.PI / 180));
    }

    /// <summary>
    /// Forward is (-sin, cos) of the facing. The horizontal dot product is divided by the full 3D
    /// length. For example, a point 100 ahead and 30 above gives 100/104.4, about 0.958, which does
    /// not pass.
    /// </summary>
    internal bool FacesForFollowFire(Vector3d recordPoint)
    {
        var dx = recordPoint.X - Position.X;
        var dy = recordPoint.Y - Position.Y;
        var dz = recordPoint.Z - Position.Z;
        var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (length == 0)
            return false;
        var forwardX = -Math.Sin(Facing);
        var forwardY = Math.Cos(Facing);
        return (forwardX * dx + forwardY * dy) / length > FollowFireCosine;
    }

    /// <summary>
    /// For the same destination, the man counts as heading there if he is already on it or has
    /// route left. Otherwise a new route is planned to the claimed fight position.
    /// </summary>
    private bool HeadFor(int node)
    {
        if (DestinationNode == node)
            return CurrentNode == node || _route.Count > 0;
        return GoTo(node, _combatFreePosition);
    }

    private void AdvanceInCombat()
    {
        if (_route.Count > 0)
        {
            Advance();
            // The man counts as moving only when the step walked him forward.
            _movingInCombat = WalksForward;
        }
    }

    private Vector3d LiveTargetFeet(Vector3d fallback) =>
        TargetHuman != null ? TargetFeet : fallback;

    private Vector3d? LiveTargetNodePoint() =>
        TargetHuman is { } human ? human.Candidate.NodeQueryPoint : null;

    private double CombatDistance(Vector3d recordFeet) =>
        Vector3d.Distance(OriginPosition, AimPointOf(recordFeet, TargetCrouching));

    /// <summary>
    /// A change of the target's nearest node after the first sample sets _followResearch, which
    /// RunPatrolMovement consumes.
    /// </summary>
    private void TrackTargetNode(Vector3d enemy)
    {
        var node = NearestNode(enemy);
        if (node < 0)
        {
            _followTargetNode = -1;
            return;
        }

        if (_followTargetNode == -1)
        {
            _followTargetNode = node;
            return;
        }

        if (_followTargetNode != node)
        {
            _followTargetNode = node;
            _followResearch = true;
        }
    }
}
