/*
 * Runs the player's per-tick weapon logic: it picks the weapon state and the animation action to
 * request from latched input flags, clip-end and ground status. Tick clears the per-tick outputs,
 * rebuilds the flag word and calls Step. Step runs the handler for the current state through
 * Advance and, when the state changes, runs entry side effects in Enter. Handlers share the ammo
 * pool, view sway and firing status of the owner and the in-hand weapon and pending change of the
 * selector. Callers read RequestedAction, WantFire and the other outputs after Tick;
 * SetMapComputerOpen, Revive and StopForDeath force states from outside the tick.
 */
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Player;

/// <summary>
/// The player's weapon state machine, stepped once per logic tick. It decides what the player wants the
/// held weapon to do; the ammunition and the view sway live in <see cref="PlayerWeapons"/>.
/// </summary>
internal sealed class PlayerWeaponStateMachine
{
    /// <summary>
    /// Event identifiers tested through the crossed-event callback in Throwing: crossing the pin
    /// event starts cooking, and crossing the release event raises the fire request.
    /// </summary>
    internal const int ThrowPinEvent = 4;
    internal const int ThrowReleaseEvent = 3;

    /// <summary>
    /// The owner supplies the ammo pool, the view sway, the fired-this-tick flag and the
    /// infinite-ammo switch; the selector supplies the in-hand weapon and any pending weapon
    /// change.
    /// </summary>
    private readonly PlayerWeapons _owner;
    private readonly PlayerWeaponSelector _selector;

    /// <summary>
    /// Fire, alternate fire, remote mine and completion requests are cleared at the start of each
    /// Tick. Enter(Placing) sets _wantFire after that reset, so the request is still visible to the
    /// caller in the same tick.
    /// </summary>
    private bool _wantFire;
    private bool _wantAlternateFire;
    /// <summary>
    /// Set by Enter(Reloading) and consumed by the first Reloading tick, which picks shell-by-shell
    /// or magazine reloading.
    /// </summary>
    private bool _reloadStarting;
    /// <summary>
    /// Throw fields are reset by Enter(Throwing); charge ticks count up from the pin event and keep
    /// counting after release.
    /// </summary>
    private int _throwChargeTicks;
    private bool _throwReleased;
    private bool _throwCooking;
    /// <summary>
    /// Set once a thrown grenade or placed mine has been replaced; Recover then waits for the sway
    /// to settle before returning to Ready.
    /// </summary>
    private bool _recovering;
    /// <summary>
    /// Set by TakeNextRound when the selector picked another carried item, so Enter(ChangingWeapon)
    /// only clears _swapped and skips BeginChange.
    /// </summary>
    private bool _changeAtLowering;
    /// <summary>
    /// Set by alternate fire on a proximity mine in Ready; Enter(Placing) copies it into
    /// _wantRemoteMine and clears it.
    /// </summary>
    private bool _placeRemote;
    private bool _wantRemoteMine;
    private bool _actionComplete;
    /// <summary>
    /// Blocks a second heal in the same tick, is cleared in Tick, and is set by the finish so no
    /// further heal happens.
    /// </summary>
    private bool _medipackUsed;
    /// <summary>
    /// Stays set until the fire input is released. While set, Ready does not re-enter Medipack, so
    /// holding the trigger after a close does not reopen the pack.
    /// </summary>
    private bool _medipackAwaitingRelease;
    private bool _medipackInjectionLoopStarted;
    private bool _medipackClosing;
    private bool _medipackCloseAdvanced;
    private bool _medipackTerminalClipMissing;
    /// <summary>
    /// Counts down by one per TryUseMedipack call between heals.
    /// </summary>
    private int _medipackCooldownTicks;
    /// <summary>
    /// False while the lowering half of a weapon change is still running; true once the selector
    /// has swapped to the pending weapon.
    /// </summary>
    private bool _swapped;
    /// <summary>
    /// Defaults to a callback that reports no events and is replaced on every Tick.
    /// </summary>
    private Func<int, bool> _crossedEvent = _ => false;
    private WeaponAction _locomotionAction = WeaponAction.Stand;

    internal PlayerWeaponStateMachine(PlayerWeapons owner, PlayerWeaponSelector selector)
    {
        _owner = owner;
        _selector = selector;
    }

    /// <summary>
    /// PreviousState is updated on every transition, including those forced by SetMapComputerOpen,
    /// Revive and StopForDeath.
    /// </summary>
    internal HumanWeaponState State { get; private set; } = HumanWeaponState.Ready;
    internal HumanWeaponState PreviousState { get; private set; } = HumanWeaponState.Ready;
    internal HumanWeaponFlagWord Flags { get; private set; }
    internal int FireVariant { get; private set; }
    internal bool MedipackUsedThisTick { get; private set; }
    internal bool MedipackStartedThisTick { get; private set; }
    /// <summary>
    /// This class only ever sets it to true; clearing it is left to whoever reads it.
    /// </summary>
    internal bool ViewResetPending { get; set; }
    /// <summary>
    /// Null when nothing new was requested this tick, while CurrentAction keeps the last requested
    /// action across ticks.
    /// </summary>
    internal WeaponAction? RequestedAction { get; private set; }
    internal int RequestedFireVariant { get; private set; }
    internal WeaponAction CurrentAction { get; private set; }
    internal bool WantFire => _wantFire;
    internal bool WantAlternateFire => _wantAlternateFire;
    internal int ThrowChargeTicks => _throwChargeTicks;
    internal bool ThrowReleased => _throwReleased;
    internal bool ThrowCooking => _throwCooking;
    internal bool WantRemoteMine => _wantRemoteMine;
    internal bool ActionComplete => _actionComplete;

    private CarriedWeapon? InHand => _selector.InHand;
    private AmmoPool Ammunition => _owner.Ammunition;
    private HumanViewSway Sway => _owner.Sway;
    private bool FiredThisTick => _owner.FiredThisTick;

    /// <summary>
    /// Advances one logic tick from the latched input and clip-end flags, then steps the state machine.
    /// </summary>
    internal void Tick(PlayerInputState input, bool clipEnded, bool onGround, WeaponAction locomotionAction,
        Func<int, bool>? crossedEvent = null)
    {
        // A null callback is replaced so the handlers can call _crossedEvent without checking for
        // null.
        _crossedEvent = crossedEvent ?? (_ => false);
        // The new flag word is built from the previous one; OnGround is then forced from the
        // argument rather than taken from input.
        HumanWeaponFlagWord flags = HumanWeaponFlagBuilder.Build(Flags, input.Current, clipEnded, blending: false);
        Flags = onGround ? flags | HumanWeaponFlagWord.OnGround : flags & ~HumanWeaponFlagWord.OnGround;
        // Per-tick outputs are reset before Step so they describe only this tick's decisions.
        RequestedAction = null;
        RequestedFireVariant = 0;
        _wantFire = false;
        _wantAlternateFire = false;
        _wantRemoteMine = false;
        _actionComplete = false;
        _medipackUsed = false;
        MedipackUsedThisTick = false;
        MedipackStartedThisTick = false;
        // Releasing fire clears the wait, so the next press can open the medipack again from
        // Ready.
        if (!input.IsSet(PlayerInputSlot.Fire))
        {
            _medipackAwaitingRelease = false;
        }

        // Stored before Step because Ready compares it with CurrentAction.
        _locomotionAction = locomotionAction;
        Step(input);
    }

    /// <summary>
    /// Applies one heal tick from a held medipack, returning true when a pack was used. Each use takes one
    /// pack and starts a cooldown; a released trigger, full health or no packs left begin the close.
    /// </summary>
    internal bool TryUseMedipack(HumanHealth health)
    {
        // Refuses outside the medipack state, after a use or finish this tick, without a medipack
        // in hand, on the tick the state was entered, before the injection loop has started, and
        // while closing.
        if (State != HumanWeaponState.Medipack || _medipackUsed || InHand is not { } medipack ||
            medipack.Weapon.Category != WeaponCategory.Medipack ||
            MedipackStartedThisTick || !_medipackInjectionLoopStarted || _medipackClosing)
        {
            return false;
        }

        // The trigger counts as released when Fire is no longer in the flags or a release is
        // already awaited.
        bool releaseEnded = !Flags.HasFlag(HumanWeaponFlagWord.Fire) || _medipackAwaitingRelease;
        // With a cooldown pending, no pack is used this call. For example, a cooldown of 3 returns
        // false on three calls (3 to 2, 2 to 1, 1 to 0) and heals on the fourth.
        if (_medipackCooldownTicks != 0)
        {
            _medipackCooldownTicks--;
            if (releaseEnded)
            {
                BeginMedipackFinish();
            }
            return false;
        }

        // Uses the fixed id 12 when the held gun has no ammo entry.
        int ammo = medipack.Gun.Ammo?.AmmoId ?? 12;
        // With no packs left, no heal value, or health already full, the close begins without
        // taking a pack.
        if (_owner.Ammunition.Count(ammo) <= 0 || medipack.Weapon.Weapon.Values.Count == 0 ||
            health.RemainingFraction >= 1f)
        {
            BeginMedipackFinish();
            return false;
        }

        // One pack is taken, health is raised by the weapon's first value, and the cooldown is set
        // from the rounds-per-minute rate.
        _owner.Ammunition.Take(ammo, 1);
        _medipackUsed = true;
        MedipackUsedThisTick = true;
        health.HealFraction(medipack.Weapon.Weapon.Values[0]);
        _medipackCooldownTicks = GunTiming.TicksPerRound(medipack.Weapon.RoundsPerMinute);
        // The close also begins after a successful use when the trigger is up, health became full
        // or that was the last pack; the call still returns true.
        if (releaseEnded || health.RemainingFraction >= 1f || _owner.Ammunition.Count(ammo) <= 0)
        {
            BeginMedipackFinish();
        }

        return true;
    }

    /// <summary>
    /// Starts the medipack close once; repeated calls return early. It marks the pack used and
    /// awaits a trigger release.
    /// </summary>
    private void BeginMedipackFinish()
    {
        if (_medipackClosing)
        {
            return;
        }

        _medipackUsed = true;
        _medipackAwaitingRelease = true;
        _medipackClosing = true;
        _medipackCloseAdvanced = false;
        // The terminal clip counts as missing when no weapon is in hand or the animation table has
        // no full-body clip for Fire variant 2. In that case Medipack returns to Ready at once
        // instead of playing a close.
        _medipackTerminalClipMissing = InHand is not { } medipack ||
            WeaponAnimationTable.Select(medipack.Weapon, WeaponAction.Fire, 2).FullBody < 0;
        if (!_medipackTerminalClipMissing)
        {
            Request(WeaponAction.Fire, 2);
        }
    }

    /// <summary>
    /// Opening is honoured only from Ready and closing only from MapComputer; other states ignore
    /// the call. Enter has no map-computer case, so no action is requested.
    /// </summary>
    internal void SetMapComputerOpen(bool open)
    {
        if (open)
        {
            if (State == HumanWeaponState.Ready)
            {
                PreviousState = State;
                State = HumanWeaponState.MapComputer;
                Enter(State);
            }

            return;
        }

        if (State == HumanWeaponState.MapComputer)
        {
            PreviousState = State;
            State = HumanWeaponState.Ready;
            Enter(State);
        }
    }

    /// <summary>
    /// Works from any state: it clears Dead and Dying, requests None and enters Ready, which has no
    /// entry effects.
    /// </summary>
    internal void Revive()
    {
        PreviousState = State;
        State = HumanWeaponState.Ready;
        Flags &= ~(HumanWeaponFlagWord.Dead | HumanWeaponFlagWord.Dying);
        Request(WeaponAction.None);
        Enter(State);
    }

    /// <summary>
    /// Clears the input flags from the flag word and marks Dead and Dying without calling Enter.
    /// Advance maps Suspended directly to Ready, so the next Step leaves this state.
    /// </summary>
    internal void StopForDeath()
    {
        PreviousState = State;
        State = HumanWeaponState.Suspended;
        Flags = (Flags & ~(HumanWeaponFlagWord.ClipEnded | HumanWeaponFlagWord.AlternateFire |
            HumanWeaponFlagWord.Reload | HumanWeaponFlagWord.Fire)) |
            HumanWeaponFlagWord.Dead | HumanWeaponFlagWord.Dying;
        _wantFire = false;
        _wantAlternateFire = false;
        _throwReleased = false;
        _throwCooking = false;
        _recovering = false;
        _actionComplete = false;
        Request(WeaponAction.None);
    }

    /// <summary>
    /// Enter runs only when Advance returns a different state; staying in place has no entry
    /// effects.
    /// </summary>
    private void Step(PlayerInputState input)
    {
        HumanWeaponState next = Advance(input);
        if (next == State)
        {
            return;
        }

        // Leaving the resting state for a strike, a dry fire or a reload resets the view.
        if (State == HumanWeaponState.Ready && next is HumanWeaponState.Striking or HumanWeaponState.DryFire
            or HumanWeaponState.Reloading)
        {
            ViewResetPending = true;
        }

        // Reloading straight out of firing also resets the view.
        if (State == HumanWeaponState.Firing && next == HumanWeaponState.Reloading)
        {
            ViewResetPending = true;
        }

        PreviousState = State;
        State = next;
        Enter(next);
    }

    /// <summary>
    /// States without their own handler, MapComputer among them, fall to the default and return to
    /// Ready once the clip ends.
    /// </summary>
    private HumanWeaponState Advance(PlayerInputState input) => State switch
    {
        HumanWeaponState.Suspended => HumanWeaponState.Ready,
        HumanWeaponState.Ready => Ready(input),
        HumanWeaponState.Firing => Firing(input),
        HumanWeaponState.Striking => Striking(input),
        HumanWeaponState.DryFire => DryFire(input),
        HumanWeaponState.Reloading => Reloading(),
        HumanWeaponState.ChangingWeapon => ChangingWeapon(),
        HumanWeaponState.Peeking => Peeking(input),
        HumanWeaponState.Throwing => Throwing(input),
        HumanWeaponState.Placing => Placing(),
        HumanWeaponState.Medipack => Medipack(),
        HumanWeaponState.AlternateFire => AlternateFireState(),
        _ => Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Ready : State,
    };

    /// <summary>
    /// Check order sets priority: fire, then alternate fire, reload, peek, a pending weapon change
    /// and the map computer. A fire press on a knife strikes even when a reload is due.
    /// </summary>
    private HumanWeaponState Ready(PlayerInputState input)
    {
        // Requests the locomotion action only when it differs from the current one, so
        // RequestedAction is not raised every tick.
        if (CurrentAction != _locomotionAction)
        {
            Request(_locomotionAction);
        }

        if (InHand is { } carried)
        {
            int inClip = carried.Gun.RoundsInClip;
            int reserve = carried.Gun.Reserve(_owner.Ammunition);
            if (Flags.HasFlag(HumanWeaponFlagWord.Fire))
            {
                switch (carried.Weapon.Category)
                {
                    // Binoculars and bombs stay ready on fire.
                    case WeaponCategory.Binocular or WeaponCategory.Bomb:
                        break;
                    case WeaponCategory.Knife:
                        return HumanWeaponState.Striking;
                    case WeaponCategory.Grenade when inClip != 0:
                        return HumanWeaponState.Throwing;
                    case WeaponCategory.ProximityMine when inClip != 0:
                        return HumanWeaponState.Placing;
                    case WeaponCategory.Medipack when !_medipackAwaitingRelease:
                        return HumanWeaponState.Medipack;
                    // An empty grenade or mine and a medipack awaiting release drop through to the
                    // reload check. For example, a grenade with 0 in the clip, reserve 2 and a
                    // clip size of 1 goes to Reloading.
                    case WeaponCategory.Grenade or WeaponCategory.ProximityMine or WeaponCategory.Medipack:
                        break;
                    default:
                        // Any other weapon fires when rounds remain and dry-fires on an empty
                        // clip.
                        return inClip == 0 ? HumanWeaponState.DryFire : HumanWeaponState.Firing;
                }
            }
            else if (Flags.HasFlag(HumanWeaponFlagWord.AlternateFire))
            {
                // Alternate fire launches a grenade only from an M16A2 with a grenade round
                // available; on a proximity mine it starts a remote placement.
                if (PlayerWeapons.IsM16A2(carried.Weapon) && _owner.HasM203Round())
                {
                    return HumanWeaponState.AlternateFire;
                }

                if (carried.Weapon.Category == WeaponCategory.ProximityMine)
                {
                    _placeRemote = true;
                    return HumanWeaponState.Placing;
                }
            }

            // For example, 0 of 30 rounds with a reserve of 60 reloads without a key press, but a
            // full 30 of 30 does not reload even with Reload held.
            if (carried.Weapon.Category is not WeaponCategory.Binocular and not WeaponCategory.Bomb and
                not WeaponCategory.Medipack &&
                (Flags.HasFlag(HumanWeaponFlagWord.Reload) || inClip == 0) && reserve != 0 &&
                inClip < carried.Weapon.RoundsPerClip)
            {
                return HumanWeaponState.Reloading;
            }

            if (carried.Weapon.Category != WeaponCategory.Binocular && Flags.HasFlag(HumanWeaponFlagWord.Peek) &&
                Flags.HasFlag(HumanWeaponFlagWord.OnGround))
            {
                return HumanWeaponState.Peeking;
            }
        }

        // -1 means no change is pending.
        if (_selector.PendingWeaponId != -1)
        {
            _selector.SetBinocularOpenPending(_selector.PendingWeaponId);
            return HumanWeaponState.ChangingWeapon;
        }

        if (input.IsRisingEdge(PlayerInputSlot.MapComputer) &&
            Flags.HasFlag(HumanWeaponFlagWord.OnGround))
        {
            return HumanWeaponState.MapComputer;
        }

        return HumanWeaponState.Ready;
    }

    /// <summary>
    /// Holds the alternate fire until the action clip ends, then returns to ready.
    /// </summary>
    private HumanWeaponState AlternateFireState() => Flags.HasFlag(HumanWeaponFlagWord.ClipEnded)
        ? HumanWeaponState.Ready
        : HumanWeaponState.AlternateFire;

    private HumanWeaponState Firing(PlayerInputState input)
    {
        // Ready enters Firing only with a weapon in hand.
        CarriedWeapon gun = InHand!.Value;
        int inClip = gun.Gun.RoundsInClip;
        int reserve = gun.Gun.Reserve(_owner.Ammunition);
        bool fire = input.IsSet(PlayerInputSlot.Fire);
        bool clipEnded = Flags.HasFlag(HumanWeaponFlagWord.ClipEnded);
        if (!fire)
        {
            // A released trigger goes on to a reload when one is asked for or the clip is empty.
            if (gun.Weapon.Category is not WeaponCategory.Gun &&
                (input.IsSet(PlayerInputSlot.Reload) || inClip == 0) &&
                reserve != 0 && inClip < gun.Weapon.RoundsPerClip)
            {
                return HumanWeaponState.Reloading;
            }
        }
        else
        {
            // An empty clip turns into a dry fire only once the current clip has ended.
            if (inClip == 0 && clipEnded)
            {
                return HumanWeaponState.DryFire;
            }

            _wantFire = true;
        }

        // Each shot the owner fired this tick requests a timed fire action.
        if (FiredThisTick)
        {
            Request(WeaponAction.FireTimed);
        }

        // Firing stays while the trigger is held or the clip is still playing. Ready follows only
        // when the trigger is up and the clip has ended.
        return !clipEnded || fire
            ? HumanWeaponState.Firing
            : HumanWeaponState.Ready;
    }

    private HumanWeaponState Striking(PlayerInputState input)
    {
        // Further strikes are requested only while the variant is below 3.
        if (input.IsSet(PlayerInputSlot.Fire) && FireVariant < 3)
        {
            _wantFire = true;
        }

        // Each fired tick requests Fire with the current variant and then increments it, so
        // successive strikes use variants 0, 1, 2 and upward from the reset in Enter.
        if (FiredThisTick)
        {
            Request(WeaponAction.Fire, FireVariant);
            FireVariant++;
        }

        return Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Ready : HumanWeaponState.Striking;
    }

    /// <summary>
    /// Holds while fire is held and returns to Ready on release.
    /// </summary>
    private static HumanWeaponState DryFire(PlayerInputState input) =>
        input.IsSet(PlayerInputSlot.Fire) ? HumanWeaponState.DryFire : HumanWeaponState.Ready;

    /// <summary>
    /// Starts cooking at the pin event, releases the throw once the trigger is up at the clip end, throws at
    /// the release event, then snaps the view low and raises it while the next round is taken.
    /// </summary>
    private HumanWeaponState Throwing(PlayerInputState input)
    {
        if (_recovering)
        {
            return Recover(HumanWeaponState.Throwing);
        }

        if (!_throwReleased)
        {
            // Cooking starts once the pin event is crossed, and from then on every tick adds to
            // the charge.
            if (_crossedEvent(ThrowPinEvent))
            {
                _throwCooking = true;
            }

            if (_throwCooking)
            {
                _throwChargeTicks++;
            }

            // Release needs both the end of the current clip and a released trigger; it requests
            // Fire variant 1.
            if (Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) && !input.IsSet(PlayerInputSlot.Fire))
            {
                Request(WeaponAction.Fire, 1);
                _throwReleased = true;
            }

            return HumanWeaponState.Throwing;
        }

        _throwChargeTicks++;
        if (_crossedEvent(ThrowReleaseEvent))
        {
            _wantFire = true;
            _throwCooking = false;
        }

        // After the throw, the state waits for the clip to end before standing and snapping the
        // view.
        if (!Flags.HasFlag(HumanWeaponFlagWord.ClipEnded))
        {
            return HumanWeaponState.Throwing;
        }

        Request(WeaponAction.Stand);
        // Snaps the sway to -35 and -20 degrees, converted to radians.
        _owner.Sway.SnapTo(-35f * MathF.PI / 180f, -20f * MathF.PI / 180f);
        HumanWeaponState next = TakeNextRound(HumanWeaponState.Throwing);
        // The view is raised only when the state is recovering, not when TakeNextRound started a
        // weapon change.
        if (_recovering)
        {
            _owner.Sway.Raise();
        }

        return next;
    }

    /// <summary>
    /// Places a mine once the fire has gone out this tick, snaps the view low, then re-arms with the next
    /// mine or changes weapon.
    /// </summary>
    private HumanWeaponState Placing()
    {
        if (_recovering)
        {
            return Recover(HumanWeaponState.Placing);
        }

        // If the owner did not fire on this tick, nothing is placed and the state returns to
        // Ready.
        if (!FiredThisTick)
        {
            return HumanWeaponState.Ready;
        }

        _owner.Sway.SnapTo(-35f * MathF.PI / 180f, -20f * MathF.PI / 180f);
        HumanWeaponState next = TakeNextRound(HumanWeaponState.Placing);
        if (_recovering)
        {
            _owner.Sway.Raise();
        }

        return next;
    }

    /// <summary>
    /// Without reserve, and unless ammo is infinite, the selector is asked for another carried
    /// item. If it finds none, the state only recovers, without reloading.
    /// </summary>
    private HumanWeaponState TakeNextRound(HumanWeaponState state)
    {
        CarriedWeapon carried = InHand!.Value;
        if (carried.Gun.Reserve(_owner.Ammunition) == 0 && !_owner.InfiniteAmmo)
        {
            if (_selector.SelectNextCarried())
            {
                _changeAtLowering = true;
                return HumanWeaponState.ChangingWeapon;
            }

            // No further spare grenade or mine.
            _recovering = true;
            return state;
        }

        // With infinite ammo the round is not reloaded from the pool.
        if (!_owner.InfiniteAmmo)
        {
            carried.Gun.Reload(_owner.Ammunition);
        }

        _recovering = true;
        return state;
    }

    /// <summary>
    /// Waits until the sway has settled, then clears recovery and returns to Ready.
    /// </summary>
    private HumanWeaponState Recover(HumanWeaponState state)
    {
        if (!_owner.Sway.Settled)
        {
            return state;
        }

        _recovering = false;
        return HumanWeaponState.Ready;
    }

    /// <summary>
    /// One magazine change per cycle (the SPAS 12 reloads shell by shell), then the weapon resumes at rest.
    /// </summary>
    private HumanWeaponState Reloading()
    {
        // The first tick after entry chooses the reload style; later ticks only advance it.
        if (_reloadStarting)
        {
            _reloadStarting = false;
            if (InHand is { } pump && LoadsByTheShell(pump.Weapon))
            {
                return LoadingShells(pump.Gun);
            }

            Request(WeaponAction.Reload);
            return HumanWeaponState.Reloading;
        }

        if (InHand is { } shotgun && LoadsByTheShell(shotgun.Weapon))
        {
            return LoadingShells(shotgun.Gun);
        }

        // A magazine reload refills only once the reload clip has ended, then reports completion.
        if (!Flags.HasFlag(HumanWeaponFlagWord.ClipEnded))
        {
            return HumanWeaponState.Reloading;
        }

        InHand?.Gun.Reload(_owner.Ammunition);
        _actionComplete = true;
        return HumanWeaponState.Ready;
    }

    /// <summary>
    /// The shell-by-shell reload in three animation steps: open the breech, insert shells, close it. The
    /// insert repeats while ammunition remains and the chamber is not full.
    /// </summary>
    private HumanWeaponState LoadingShells(HeldGun gun)
    {
        // ReloadStage is kept on the gun state, so progress persists between ticks: 0 opens the
        // breech, 1 waits for the open clip, 2 inserts shells, and 3 waits for the close before
        // returning to 0.
        GunState state = gun.State;
        bool cycleEnded = Flags.HasFlag(HumanWeaponFlagWord.ClipEnded);
        // With no reserve before the breech opens, the reload completes immediately without any
        // animation.
        if (gun.Reserve(_owner.Ammunition) <= 0 && state.ReloadStage == 0)
        {
            _actionComplete = true;
            return HumanWeaponState.Ready;
        }

        switch (state.ReloadStage)
        {
            case 0:
                Request(WeaponAction.ShellReloadOpen);
                state.ReloadStage = 1;
                break;
            case 1:
                if (cycleEnded)
                {
                    Request(WeaponAction.ShellReloadInsert);
                    state.ReloadStage = 2;
                }

                break;
            case 2:
                if (cycleEnded)
                {
                    // Another insert is requested only while reserve remains and LoadShell returns
                    // more than 1; otherwise the breech closes.
                    if (gun.Reserve(_owner.Ammunition) > 0 && gun.LoadShell(_owner.Ammunition) > 1)
                    {
                        Request(WeaponAction.ShellReloadInsert);
                    }
                    else
                    {
                        Request(WeaponAction.ShellReloadClose);
                        state.ReloadStage = 3;
                    }
                }

                break;
            case 3:
                if (cycleEnded)
                {
                    state.ReloadStage = 0;
                    _actionComplete = true;
                    return HumanWeaponState.Ready;
                }

                break;
        }

        return HumanWeaponState.Reloading;
    }

    /// <summary>
    /// Matches the weapon type name by ordinal, case-sensitive comparison.
    /// </summary>
    private static bool LoadsByTheShell(WeaponType weapon)
        => string.Equals(weapon.Weapon.TypeName, "TASKTYPE_GUNSPAS12", StringComparison.Ordinal);

    /// <summary>
    /// The medipack opens, loops the injection while the trigger is held, and closes once the trigger is
    /// released or the treatment has ended.
    /// </summary>
    private HumanWeaponState Medipack()
    {
        // The opening clip requested by Enter must end before the injection loop begins;
        // TryUseMedipack heals nothing until then.
        if (!_medipackInjectionLoopStarted)
        {
            if (Flags.HasFlag(HumanWeaponFlagWord.ClipEnded))
            {
                _medipackInjectionLoopStarted = true;
                Request(WeaponAction.MedipackLoop);
            }

            return HumanWeaponState.Medipack;
        }

        if (_medipackClosing)
        {
            // Without a closing clip the state returns to Ready at once.
            if (_medipackTerminalClipMissing)
            {
                return HumanWeaponState.Ready;
            }

            // The first closing tick is passed over, so only a clip end from a later tick returns
            // to Ready.
            if (!_medipackCloseAdvanced)
            {
                _medipackCloseAdvanced = true;
                return HumanWeaponState.Medipack;
            }

            return Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Ready : HumanWeaponState.Medipack;
        }

        // A released trigger or a pending release starts the close here even when TryUseMedipack
        // was not called.
        if (!Flags.HasFlag(HumanWeaponFlagWord.Fire) || _medipackAwaitingRelease)
        {
            BeginMedipackFinish();
        }

        return HumanWeaponState.Medipack;
    }

    /// <summary>
    /// Once the lowering settles the held weapon becomes the pending one and the view raises again; a
    /// further pending change lowers again, and the change completes when the raise settles.
    /// </summary>
    private HumanWeaponState ChangingWeapon()
    {
        // The lowering half waits for the sway to settle, swaps to the pending weapon, requests an
        // immediate stand and starts the raise.
        if (!_swapped)
        {
            if (!_owner.Sway.Settled)
            {
                return HumanWeaponState.ChangingWeapon;
            }

            _selector.SwapToPending();
            _swapped = true;

            Request(WeaponAction.StandImmediate);
            _owner.Sway.Raise();
            return HumanWeaponState.ChangingWeapon;
        }

        // A new pending weapon during the raise restarts the change with another lowering.
        if (_selector.PendingWeaponId != -1)
        {
            BeginChange();
            return HumanWeaponState.ChangingWeapon;
        }

        // The change completes, and is reported through ActionComplete, only after the raise
        // settles.
        if (!_owner.Sway.Settled)
        {
            return HumanWeaponState.ChangingWeapon;
        }

        _actionComplete = true;
        return HumanWeaponState.Ready;
    }

    private HumanWeaponState Peeking(PlayerInputState input)
    {
        // The peek holds while the peek key is down.
        if (input.IsSet(PlayerInputSlot.Peek))
        {
            return HumanWeaponState.Peeking;
        }

        // Releasing peek raises the view that Enter lowered.
        _owner.Sway.Raise();
        return HumanWeaponState.Ready;
    }

    private void BeginChange()
    {
        // Clearing _swapped makes the next ChangingWeapon tick wait for this lowering before
        // swapping.
        _swapped = false;

        Request(WeaponAction.StandAlternate);
        _owner.Sway.Lower();
    }

    private void Enter(HumanWeaponState state)
    {
        // Entry effects for the new state; Ready, Firing, DryFire and MapComputer have none.
        switch (state)
        {
            case HumanWeaponState.Suspended:
                Request(WeaponAction.None);
                break;
            case HumanWeaponState.Peeking:
                Request(WeaponAction.Stand);
                _owner.Sway.Lower();
                break;
            case HumanWeaponState.Striking:
                FireVariant = 0;
                break;
            case HumanWeaponState.Throwing:
                // Each throw starts from zero charge, unreleased and not cooking, and requests
                // Fire variant 0.
                _throwChargeTicks = 0;
                _throwReleased = false;
                _throwCooking = false;
                _recovering = false;

                Request(WeaponAction.Fire);
                break;
            case HumanWeaponState.Placing:
                _wantFire = true;
                _wantRemoteMine = _placeRemote;
                _placeRemote = false;
                _recovering = false;
                break;
            case HumanWeaponState.AlternateFire:
                _wantAlternateFire = true;
                Request(WeaponAction.Fire, 1);
                break;
            case HumanWeaponState.Medipack:
                // All medipack progress is reset. MedipackStartedThisTick makes TryUseMedipack
                // refuse on the entry tick.
                _medipackUsed = false;
                _medipackInjectionLoopStarted = false;
                _medipackClosing = false;
                _medipackCloseAdvanced = false;
                _medipackTerminalClipMissing = false;
                _medipackCooldownTicks = 0;
                MedipackStartedThisTick = true;

                Request(WeaponAction.Fire, 0);
                break;
            case HumanWeaponState.Reloading:
                _reloadStarting = true;
                break;
            case HumanWeaponState.ChangingWeapon:
                if (_changeAtLowering)
                {
                    _changeAtLowering = false;
                    _swapped = false;

                    // The lowering has already been started, so no second one begins here.
                    break;
                }

                BeginChange();
                break;
        }
    }

    /// <summary>
    /// Sets the persistent CurrentAction and the per-tick RequestedAction; the last call in a tick
    /// wins. For example, Ready may request the locomotion action and Enter(Throwing) then requests
    /// Fire, so Fire is reported.
    /// </summary>
    private void Request(WeaponAction action, int fireVariant = 0)
    {
        CurrentAction = action;
        RequestedAction = action;
        RequestedFireVariant = fireVariant;
    }
}
