using System;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Player;

/// <summary>
/// Per-tick weapon state machine for the player. Tick must run once per game tick before
/// TryUseMedipack, since Tick clears the per-tick request and medipack outputs that TryUseMedipack
/// then sets.
/// </summary>
internal sealed class PlayerWeaponStateMachine
{
    private readonly PlayerWeapons _owner;
    private readonly PlayerWeaponSelector _selector;

    bool _wantFire, _wantAlternateFire, _reloadStarting;
    int _throwChargeTicks;
    bool _throwReleased;
    bool _placingFirePending;
    bool _actionComplete;
    bool _medipackUsed, _medipackAwaitingRelease, _medipackInjectionLoopStarted, _medipackClosing;
    bool _medipackCloseAdvanced, _medipackTerminalClipMissing;
    int _medipackCooldownTicks;
    bool _swapped;
    WeaponAction _locomotionAction = WeaponAction.Stand;

    internal HumanWeaponState State { get; private set; } = HumanWeaponState.Ready;
    internal HumanWeaponState PreviousState { get; private set; } = HumanWeaponState.Ready;

    internal PlayerWeaponStateMachine(PlayerWeapons owner, PlayerWeaponSelector selector)
    {
        _owner = owner;
        _selector = selector;
    }

    internal HumanWeaponFlagWord Flags { get; private set; }
    internal int FireVariant { get; private set; }
    internal bool MedipackUsedThisTick { get; private set; }
    internal bool MedipackStartedThisTick { get; private set; }
    internal WeaponAction? RequestedAction { get; private set; }
    internal int RequestedFireVariant { get; private set; }
    internal WeaponAction CurrentAction { get; private set; }
    internal bool WantFire => _wantFire;
    internal bool WantAlternateFire => _wantAlternateFire;
    internal int ThrowChargeTicks => _throwChargeTicks;
    internal bool ThrowReleased => _throwReleased;
    internal bool ActionComplete => _actionComplete;

    CarriedWeapon? InHand => _selector.InHand;
    AmmoPool Ammunition => _owner.Ammunition;
    HumanViewSway Sway => _owner.Sway;
    bool FiredThisTick => _owner.FiredThisTick;

    internal void ClearPlacingFirePending()
    {
        _placingFirePending = false;
    }

    /// <summary>
    /// Order matters: flags are rebuilt and every per-tick output is reset before Step, so a
    /// request made during Step is the only one visible to callers this tick.
    /// </summary>
    internal void Tick(PlayerInputState input, bool clipEnded, bool onGround, WeaponAction locomotionAction)
    {
        Flags = HumanWeaponFlagBuilder.Build(Flags, input.Current, clipEnded, false);
        if (onGround)
            Flags |= HumanWeaponFlagWord.OnGround;
        else
            Flags &= ~HumanWeaponFlagWord.OnGround;
        RequestedAction = null;
        RequestedFireVariant = 0;
        _wantFire = false;
        _wantAlternateFire = false;
        _actionComplete = false;
        _medipackUsed = false;
        MedipackUsedThisTick = false;
        MedipackStartedThisTick = false;
        // The release latch only clears once Fire is up, so a held button cannot restart the
        // medipack after its tail has played.
        if (!input.IsSet(PlayerInputSlot.Fire))
            _medipackAwaitingRelease = false;
        _locomotionAction = locomotionAction;
        Step(input);
    }

    internal bool TryUseMedipack(HumanHealth health)
    {
        // MedipackStartedThisTick blocks a heal on the same tick the state was entered, so the
        // opening clip always plays before any item is used.
        if (State != HumanWeaponState.Medipack || _medipackUsed || InHand is not { } medipack ||
            medipack.Weapon.Category != WeaponCategory.Medipack || MedipackStartedThisTick)
        {
            return false;
        }
        // IGIA runs Medipack only after the opening clip ends, then holds the
        // injection loop while the fire edge stays down. A fresh edge takes
        // this first heal without reopening the opening clip; release then
        // plays the one-shot tail and returns to Ready.
        if (!_medipackInjectionLoopStarted || _medipackClosing)
            return false;
        // Falls back to ammo type 12 when the medipack's gun has no ammo entry.
        int ammoType = medipack.Gun.Ammo?.AmmoId ?? 12;
        bool continueHolding = Flags.HasFlag(HumanWeaponFlagWord.Fire) && !_medipackAwaitingRelease;
        // A nonzero cooldown counts down one tick per call and heals nothing; letting go of Fire
        // while it runs still starts the closing tail.
        if (_medipackCooldownTicks != 0)
        {
            _medipackCooldownTicks--;
            if (!continueHolding)
                BeginMedipackFinish();
            return false;
        }
        // An empty supply, a weapon with no heal value, or full health all end the session without
        // taking an item. Values[0] is read below, so the empty-list check must come first.
        if (Ammunition.Count(ammoType) <= 0 || medipack.Weapon.Weapon.Values.Count == 0 ||
            health.RemainingFraction >= 1f)
        {
            BeginMedipackFinish();
            return false;
        }
        Ammunition.Take(ammoType, 1);
        _medipackUsed = true;
        MedipackUsedThisTick = true;
        health.HealFraction(medipack.Weapon.Weapon.Values[0]);
        // The cooldown is derived from the weapon's rounds per minute; GunTiming owns the
        // conversion to ticks.
        _medipackCooldownTicks = GunTiming.TicksPerRound(medipack.Weapon.RoundsPerMinute);
        // The tail is closing as soon as health is full or the supply is gone;
        // holding fire must not keep pouring out the last usable item.
        if (!continueHolding || health.RemainingFraction >= 1f || Ammunition.Count(ammoType) <= 0)
            BeginMedipackFinish();
        return true;
    }

    void BeginMedipackFinish()
    {
        // Idempotent: once closing, later calls change nothing, so the tail is requested at most
        // once per session.
        if (_medipackClosing)
            return;
        _medipackUsed = true;
        _medipackAwaitingRelease = true;
        _medipackClosing = true;
        _medipackCloseAdvanced = false;
        // With no full-body clip for Fire variant 2, the Medipack state returns to Ready on its
        // next step instead of waiting for a clip end.
        _medipackTerminalClipMissing = InHand is not { } medipack ||
            WeaponAnimationTable.Select(medipack.Weapon, WeaponAction.Fire, 2).FullBody < 0;
        // Start IGIA's MEDIPACKFIRE_03 tail on this tick; the next one returns
        // to Ready after the clip (or immediately when 04/05 is absent).
        if (!_medipackTerminalClipMissing)
            Request(WeaponAction.Fire, 2);
    }

    internal void SetMapComputerOpen(bool open)
    {
        if (open)
        {
            // The map only opens from Ready; a request in any other state is dropped, not queued.
            if (State == HumanWeaponState.Ready)
            {
                PreviousState = State;
                State = HumanWeaponState.MapComputer;
                Enter(State);
            }
        }
        else if (State == HumanWeaponState.MapComputer)
        {
            PreviousState = State;
            State = HumanWeaponState.Ready;
            Enter(State);
        }
    }

    internal void StopForDeath()
    {
        PreviousState = State;
        State = HumanWeaponState.Suspended;
        // Keep map/weapon state alive. Clearing those flags makes IGI 2 reload the
        // old level's map, even though IGIA latches the rides off permanently.
        Flags |= HumanWeaponFlagWord.Dead | HumanWeaponFlagWord.Dying;
        _wantFire = false;
        _wantAlternateFire = false;
        _throwReleased = false;
        _actionComplete = false;
        // Death bypasses Step, so Enter is not called; the None request is made here directly.
        Request(WeaponAction.None);
    }

    // Empty throwables can still carry reserves. Switch only when both the
    // clip and bag are empty, so the next grenade/mine starts IGIA's IDLE1.
    bool OutOfThrowables()
        => InHand is not { } c || (c.Gun.RoundsInClip <= 0 && c.Gun.Reserve(Ammunition) <= 0);

    void Step(PlayerInputState input)
    {
        var next = Advance(input);
        if (next == State) return;
        PreviousState = State;
        State = next;
        Enter(next);
    }

    /// <summary>
    /// Unlisted states, MapComputer among them, leave only when a clip ends, except that
    /// MapComputer also leaves through SetMapComputerOpen.
    /// </summary>
    HumanWeaponState Advance(PlayerInputState input) => State switch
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
        HumanWeaponState.Placing => Placing(input),
        HumanWeaponState.Medipack => Medipack(),
        HumanWeaponState.AlternateFire => AlternateFireState(),
        _ => Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Ready : State,
    };

    HumanWeaponState Ready(PlayerInputState input)
    {
        if (CurrentAction != _locomotionAction)
            Request(_locomotionAction);
        if (InHand is { } hand)
        {
            int rounds = hand.Gun.RoundsInClip, spare = hand.Gun.Reserve(Ammunition);
            // Alternate fire needs the flag plus a fresh press, an M16A2 in hand and an M203
            // round, and it takes priority over primary fire.
            if (Flags.HasFlag(HumanWeaponFlagWord.AlternateFire) && input.IsRisingEdge(PlayerInputSlot.AlternateFire)
                && PlayerWeapons.IsM16A2(hand.Weapon) && _owner.HasM203Round())
                return HumanWeaponState.AlternateFire;
            if (Flags.HasFlag(HumanWeaponFlagWord.Fire))
            {
                switch (hand.Weapon.Category)
                {
                    case WeaponCategory.Knife: return HumanWeaponState.Striking;
                    case WeaponCategory.Grenade when rounds != 0: return HumanWeaponState.Throwing;
                    case WeaponCategory.ProximityMine when rounds != 0: return HumanWeaponState.Placing;
                    case WeaponCategory.Medipack when !_medipackAwaitingRelease: return HumanWeaponState.Medipack;
                    // Binoculars, and throwables or medipacks that fail their guards above, ignore
                    // Fire and fall through to the reload and peek checks.
                    case WeaponCategory.Binocular or WeaponCategory.Grenade or WeaponCategory.ProximityMine or WeaponCategory.Medipack: break;
                    default: return rounds == 0 ? HumanWeaponState.DryFire : HumanWeaponState.Firing;
                }
            }
            bool canReload = hand.Weapon.Category != WeaponCategory.Binocular && hand.Weapon.Category != WeaponCategory.Medipack;
            // An empty clip counts as a reload request, so running dry reloads without a key press
            // whenever reserves remain.
            bool reloadRequested = Flags.HasFlag(HumanWeaponFlagWord.Reload) || rounds == 0;
            if (canReload && reloadRequested && spare != 0 && rounds < hand.Weapon.RoundsPerClip)
                return HumanWeaponState.Reloading;
            // IGIA 1.5 stores PeekL/PeekR but never dispatches them through GENERAL_HUMAN.
            // Only IGIA 1.3's 0x0218 poke branch is real: reload check first, off-ground ignored.
            if (hand.Weapon.Category != WeaponCategory.Binocular &&
                Flags.HasFlag(HumanWeaponFlagWord.Peek) &&
                Flags.HasFlag(HumanWeaponFlagWord.OnGround))
                return HumanWeaponState.Peeking;
        }
        // A pending weapon change is only honoured once none of the weapon actions above has
        // claimed the tick.
        if (_selector.PendingWeaponId != -1)
        {
            // IGIA 1.3's binocular-open bug folded this into 0xC7E. Flag 13 is the observable difference:
            // every other weapon stays AL_FASTCHANGE; Binocular becomes NORMALCHANGE.
            _selector.SetBinocularOpenPending(_selector.PendingWeaponId);
            return HumanWeaponState.ChangingWeapon;
        }
        if (input.IsRisingEdge(PlayerInputSlot.MapComputer) && Flags.HasFlag(HumanWeaponFlagWord.OnGround))
            return HumanWeaponState.MapComputer;
        return HumanWeaponState.Ready;
    }

    HumanWeaponState AlternateFireState()
        => Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Ready : HumanWeaponState.AlternateFire;

    HumanWeaponState Firing(PlayerInputState input)
    {
        // Firing is only entered from Ready with a weapon in hand, so the null-forgiving read
        // holds as long as that stays the only entry.
        var c = InHand!.Value;
        int rounds = c.Gun.RoundsInClip, spare = c.Gun.Reserve(Ammunition);
        bool holding = input.IsSet(PlayerInputSlot.Fire);
        bool clipEnded = Flags.HasFlag(HumanWeaponFlagWord.ClipEnded);
        if (!holding)
        {
            // The automatic reload on release applies to every category except Rifle and Pistol.
            bool reloadCategory = InHand?.Weapon.Category is not (WeaponCategory.Rifle or WeaponCategory.Pistol);
            if (reloadCategory && (input.IsSet(PlayerInputSlot.Reload) || rounds == 0) && spare != 0 &&
                rounds < c.Weapon.RoundsPerClip)
                return HumanWeaponState.Reloading;
        }
        else
        {
            // An empty clip switches to DryFire only after the current clip ends, so the last
            // shot's animation is not cut off.
            if (rounds == 0 && clipEnded)
                return HumanWeaponState.DryFire;
            _wantFire = true;
        }
        if (FiredThisTick)
            Request(WeaponAction.FireTimed);
        if (!clipEnded || holding)
            return HumanWeaponState.Firing;
        return HumanWeaponState.Ready;
    }

    HumanWeaponState Striking(PlayerInputState input)
    {
        // Strikes are capped at three follow-ups: FireVariant goes 0, 1, 2, 3 and requests stop
        // once it reaches 3.
        if (input.IsSet(PlayerInputSlot.Fire) && FireVariant < 3)
            _wantFire = true;
        if (FiredThisTick)
        {
            Request(WeaponAction.Fire, FireVariant);
            FireVariant++;
        }
        return !Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Striking : HumanWeaponState.Ready;
    }

    static HumanWeaponState DryFire(PlayerInputState input)
        => input.IsSet(PlayerInputSlot.Fire) ? HumanWeaponState.DryFire : HumanWeaponState.Ready;

    HumanWeaponState Throwing(PlayerInputState input)
    {
        // First phase: each held tick adds one charge tick. For example, holding for 30 ticks
        // gives ThrowChargeTicks = 30 at release.
        if (!_throwReleased)
        {
            if (input.IsSet(PlayerInputSlot.Fire))
            {
                _throwChargeTicks++;
                return HumanWeaponState.Throwing; // keep winding
            }
            // Fire let go: set LiveTime and play the variant-1 throw for 1.13.5's shoulder or
            // the ordinary variant-0 throw for the flashbang.
            _throwReleased = true;
            _wantFire = true;
            return HumanWeaponState.Throwing;
        }
        if (FiredThisTick)
        {
            // Throwables that have a second fire animation use variant 1; all others use variant
            // 0.
            Request(WeaponAction.Fire, InHand is { } throwable && throwable.Weapon.FireAnimation2 >= 0 ? 1 : 0);
            Sway.SnapTo(-35f * (float)(Math.PI / 180), -20f * (float)(Math.PI / 180)); // SWAYTHROW
            // An empty throwable leaves for the next carried weapon only when a switch target
            // exists; otherwise the arm is raised again.
            if (OutOfThrowables() && _selector.SelectNextCarried())
            {
                BeginChange();
                return HumanWeaponState.ChangingWeapon;
            }
            Sway.Raise();
        }
        return !Flags.HasFlag(HumanWeaponFlagWord.ClipEnded) ? HumanWeaponState.Throwing : HumanWeaponState.Ready;
    }

    HumanWeaponState Placing(PlayerInputState input)
    {
        // Ground placement is driven by IDLE2/PULL's own TASKNOFIRENOW
        // state-machine event, not a Select/Fire frame boundary.
        if (_placingFirePending)
        {
            _wantFire = true;
            return HumanWeaponState.Placing;
        }
        // Keep holding while the placement anim runs. WeaponAnimationTable's mine-end/ride2
        // sets drive the 1.13.1 exit flags; the state polls Fire every tick, so
        // releasing it finishes the mine.
        if (input.IsSet(PlayerInputSlot.Fire)) return HumanWeaponState.Placing;
        return OutOfThrowables() && _selector.SelectNextCarried()
            ? HumanWeaponState.ChangingWeapon : HumanWeaponState.Ready;
    }

    HumanWeaponState Reloading()
    {
        // The first Reloading tick only starts the clip. Ammo moves later, when the clip ends, so
        // an interrupted reload takes nothing.
        if (_reloadStarting)
        {
            _reloadStarting = false;
            if (InHand is { Weapon: { } shellWeapon } && LoadsByTheShell(shellWeapon))
                return LoadingShells(InHand.Value.Gun);
            Request(WeaponAction.Reload); // event 761 begins the 1.13.1 MSTARTRELOAD sound
            return HumanWeaponState.Reloading;
        }
        if (InHand is { Weapon: { } weapon } && LoadsByTheShell(weapon))
            return LoadingShells(InHand.Value.Gun);
        // The 1.13.0 state charges only at the reload base animation's first->last transition.
        if (!Flags.HasFlag(HumanWeaponFlagWord.ClipEnded)) return HumanWeaponState.Reloading;
        InHand?.Gun.Reload(Ammunition);
        _actionComplete = true;
        return HumanWeaponState.Ready;
    }

    //   0 (open)   - ReloadOpen plays; the ammo poster (0xCAD) fires 1 shell
    //   1 (load-A) - ReloadLoadA plays; on its end, 1 more shell pends; back to open
    //   2 (load-B) - ReloadLoadB plays; on its end, 1 more pends; on to close
    //   3 (close)  - ReloadClose plays; on its end reload ends and the 0xCAD
    //                Changing-to-closing edge charges every pending shell
    // so an eight-shell drum has eight visible O-A-B cycles (plus the open and close half
    // cycles either side). ReloadStage is per-run and survives the holster round-trip.
    HumanWeaponState LoadingShells(HeldGun gun)
    {
        var state = gun.State;
        bool clipEnded = Flags.HasFlag(HumanWeaponFlagWord.ClipEnded);
        // With no reserve at stage 0, the shell reload ends at once without opening the breech.
        if (gun.Reserve(Ammunition) <= 0 && state.ReloadStage == 0)
        {
            _actionComplete = true; // 1.13.0 imm_unit(0x1FA11F,1)
            return HumanWeaponState.Ready;
        }
        switch (state.ReloadStage)
        {
            case 0: // open the breech - RELOADBASIC
                Request(WeaponAction.ShellReloadOpen);
                state.ReloadStage = 1;
                break;
            case 1: // first ReloadLoadA - RELOADADDSHELL
                if (clipEnded)
                {
                    Request(WeaponAction.ShellReloadInsert);
                    state.ReloadStage = 2;
                }
                break;
            case 2: // first ReloadLoadB - RELOADADDSHELL
                if (clipEnded)
                {
                    // LoadShell runs only while reserve remains. A result of 1 or less, or no
                    // reserve, closes the breech instead of inserting again.
                    if ((gun.Reserve(Ammunition) > 0 ? gun.LoadShell(Ammunition) : 0) > 1)
                    {
                        Request(WeaponAction.ShellReloadInsert);
                    }
                    else
                    {
                        Request(WeaponAction.ShellReloadClose); // RELOADSSREADY
                        state.ReloadStage = 3;
                    }
                }
                break;
            case 3: // ReloadClose - RELOADREADY
                if (clipEnded)
                {
                    // The stage is reset only when the close clip ends, so a reload cut short
                    // resumes from its saved stage.
                    state.ReloadStage = 0; // the 1.13.0 flag22 clear at 0x1FA97C
                    _actionComplete = true;
                    return HumanWeaponState.Ready;
                }
                break;
        }
        return HumanWeaponState.Reloading;
    }

    /// <summary>
    /// Shell-by-shell loading is picked by an exact, case-sensitive match on the type name.
    /// </summary>
    static bool LoadsByTheShell(WeaponType weapon)
        => string.Equals(weapon.Weapon.TypeName, "TASKTYPE_GUNSPAS12", StringComparison.Ordinal);

    HumanWeaponState Medipack()
    {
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
            if (_medipackTerminalClipMissing)
                return HumanWeaponState.Ready;
            // Closing waits one extra step before polling ClipEnded, so a clip end left over from
            // the injection loop is not taken as the end of the tail.
            if (!_medipackCloseAdvanced)
            {
                _medipackCloseAdvanced = true;
                return HumanWeaponState.Medipack;
            }
            return Flags.HasFlag(HumanWeaponFlagWord.ClipEnded)
                ? HumanWeaponState.Ready : HumanWeaponState.Medipack;
        }
        // Holding Fire is the continuous injection loop. Releasing it plays the
        // one-shot tail, then returns to Ready.
        if (!Flags.HasFlag(HumanWeaponFlagWord.Fire) || _medipackAwaitingRelease)
            BeginMedipackFinish();
        return HumanWeaponState.Medipack;
    }

    HumanWeaponState ChangingWeapon()
    {
        if (!_swapped)
        {
            // The swap waits for the lowered sway to settle, so the model never changes while it
            // is still on screen.
            if (!Sway.Settled) return HumanWeaponState.ChangingWeapon;
            _selector.SwapToPending();
            _swapped = true;
            Request(WeaponAction.StandImmediate);
            Sway.Raise();
            return HumanWeaponState.ChangingWeapon;
        }
        // The double grenade/mine switch remains in ChangingWeapon. The old
        // Throwing->Throwing branch existed only in IGIA's analytic odd machine.
        if (_selector.PendingWeaponId != -1)
        {
            BeginChange();
            return HumanWeaponState.ChangingWeapon;
        }
        // A one-shot placement remains in control while its own idle returns to ground.
        if (!Sway.Settled) return HumanWeaponState.ChangingWeapon;
        _actionComplete = true;
        return HumanWeaponState.Ready;
    }

    HumanWeaponState Peeking(PlayerInputState input)
    {
        // Option 11 is hold-to-peek in the shipped input table, matching Ready's neighbouring Leg edges.
        if (input.IsSet(PlayerInputSlot.Peek)) return HumanWeaponState.Peeking;
        Sway.Raise();
        return HumanWeaponState.Ready;
    }

    // Every proper switch first lowers the current item. The direct binocular
    // close path uses the same lower, swaps behind LOWEQUIP opcode 1, then raises.
    void BeginChange()
    {
        // Resetting _swapped here is what makes ChangingWeapon lower the arm again before the next
        // swap.
        _swapped = false;
        Request(WeaponAction.StandAlternate);
        Sway.Lower();
    }

    void Enter(HumanWeaponState state)
    {
        switch (state)
        {
            case HumanWeaponState.Suspended:
                Request(WeaponAction.None);
                break;
            case HumanWeaponState.Peeking:
                Request(WeaponAction.Stand); // forcethestandup
                Sway.Lower();
                break;
            case HumanWeaponState.Striking:
                FireVariant = 0;
                break;
            case HumanWeaponState.Throwing:
                _throwChargeTicks = 0;
                _throwReleased = false;
                Request(WeaponAction.Fire); // Throw1 = equipslotfire, not Idle1
                break;
            case HumanWeaponState.Placing:
                // Press-place plays PULLTHREAT; sustained-press IGIA uses IDLE2THREAT.
                _placingFirePending = true;
                _wantFire = true;
                Request(WeaponAction.Fire);
                Sway.SnapTo(-35f * (float)(Math.PI / 180), -20f * (float)(Math.PI / 180));
                break;
            case HumanWeaponState.AlternateFire:
                _wantAlternateFire = true;
                Request(WeaponAction.Fire, 1);
                break;
            case HumanWeaponState.MapComputer:
                break;
            case HumanWeaponState.Medipack:
                _medipackUsed = false;
                _medipackInjectionLoopStarted = false;
                _medipackClosing = false;
                _medipackCloseAdvanced = false;
                _medipackTerminalClipMissing = false;
                _medipackCooldownTicks = 0;
                MedipackStartedThisTick = true;
                Request(WeaponAction.Fire); // equipslotfire -> MEDIPACKFIRE_01
                break;
            case HumanWeaponState.Reloading:
                _reloadStarting = true;
                break; // the Reload opcode itself makes the IGIA state's first animation call
            case HumanWeaponState.ChangingWeapon: BeginChange(); break; // normal change
            // Exit WEAPONCHANGE1 is the implicit base-idle branch (Ready), never
            // IDLE1 = equipslotfire. No exit-time action is sent from here.
        }
    }

    // Every player-visible body change crosses this one method so anything that belongs
    // to the change (arm drop/raise, shoulder switch) is applied immediately instead of
    // being inferred a render frame later.
    void Request(WeaponAction action, int fireVariant = 0)
    {
        // Selecting the animation is immediate: every GunState method starts its clip on the
        // same tick as the state transition, so no accumulated body time is discarded at 50 Hz.
        CurrentAction = action;
        RequestedAction = action;
        RequestedFireVariant = fireVariant;
    }
}
