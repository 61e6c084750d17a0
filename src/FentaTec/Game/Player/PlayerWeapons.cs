using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Player;

/// <summary>
/// Drives the player's weapons across their weapon-handling state machine: holding
/// the selected weapon, firing the in-hand gun, page flips, swapping to the request,
/// reloading, using a medipack, and cooking a thrown grenade/mine.
///
/// The one-state-per-frame machine lives in <see cref="PlayerWeaponStateMachine"/>
/// and the carried-weapon list selection, pickup dispatch and fire-mode idle hold
/// in <see cref="PlayerWeaponSelector"/>. This class is the facade that owns the
/// carried weapons, ammo pool and fired-shot lists and wires them together, with
/// <c>CTBWPNS::Callback[wpn_mode]</c>
/// (<c>run/3DXTools/INFECTED/SOURCE/CLASSES/HUMAN/CTBWPNS.CPP:992-2120</c>).
///
/// The carried list is a descending weapon cycle. The wheel assembles it from the
/// marine's currently carried guns in a fixed four-bucket order
/// (<c>CTBWPNS::AddWeaponToCycleLst</c>); the level preset supplies a literal list
/// while that preset is loaded (<c>CTBWPNS::LoadCycle</c>). Either way the front
/// carried weapon is held at level start instead of holstering on a bare button
/// press (one that wraps back to a weapon already held does holster). Page flips
/// repoint the step at the pressed weapon's page (<c>CTBWPNS::StuffWeaponsInCycle</c>),
/// and as the list is rebuilt the held weapon stays under the marine's index
/// (<c>CTBWPNS::SetWpnCycleIndex</c>).
/// </summary>
public sealed class PlayerWeapons
{
    /// <summary>
    /// The weapon list's category for a looked-at pickup
    /// (<c>CTBWPNS::AddWeaponToCycleLst</c>).
    /// </summary>
    public const int StrikingCategory = 3;

    /// <summary>
    /// The weapon list's category for thrown grenades and mines
    /// (<c>CTBWPNS::AddWeaponToCycleLst</c>).
    /// </summary>
    public const int ThrownCategory = 4;

    /// <summary>
    /// The weapon list's category for medipacks
    /// (<c>CTBWPNS::AddWeaponToCycleLst</c>).
    /// </summary>
    public const int MedipackCategory = 6;

    /// <summary>
    /// The medipack's ammunition index (<c>CTBWPNS::ABDAMM[13]</c>).
    /// </summary>
    public const int MedipackAmmoId = 12;

    /// <summary>
    /// The weapon list's category for a weapon a drop placed in the level, swapped in
    /// by a page flip (<c>CTBWPNS::AddWeaponToCycleLst</c>).
    /// </summary>
    public const int PlacedCategory = 7;

    /// <summary>
    /// M16A2 weapon script id used to identify the separately-fired M203 grenade barrel.
    /// </summary>
    public const string M16A2WeaponScriptId = "WEAPON_ID_M16A2";

    /// <summary>
    /// Dual UZI script id. The first HUMPWPNS weapon order places size index 1 here,
    /// and the firing panel draws model 2 for both nozzles while reloading.
    /// </summary>
    public const string DualUziWeaponScriptId = "WEAPON_ID_UZIX2";

    /// <summary>
    /// The number of fire-animation variants a weapon's fire action has
    /// (<c>pgfire_v1</c> to <c>pgfire_v3</c>), which the first-person model tags
    /// pick between per shot (<c>CTBWPNS.H</c> <c>INFMENSUB</c>).
    /// </summary>
    public const int FireVariantCount = 3;

    /// <summary>
    /// The share of last tick's recoil kick left in the live value each frame
    /// (<c>INFMENSUB::recoilX</c>'s <c>* 0.9</c>).
    /// </summary>
    public const float RecoilDamping = 0.9f;

    /// <summary>
    /// The cycle index meaning no position in the weapon cycle.
    /// </summary>
    public const int NoCycleIndex = -1;

    private readonly IgiRandom _random;
    private readonly PlayerWeaponSelector _selector;
    private readonly PlayerWeaponStateMachine _machine;
    private AmmoType? _m203Ammunition;
    private bool _firedThisTick;
    private int _shotSequence;
    private HeldGun? _mineGun;
    private bool _mineTriggerDown;
    private readonly List<CarriedWeapon> _carried = [];
    private readonly List<GunProjectile> _shots = [];
    private readonly List<M203Projectile> _m203Shots = [];
    private PlayerCheatOptions _cheats = PlayerCheatOptions.Retail;

    /// <summary>
    /// The first-person view sway.
    /// </summary>
    public HumanViewSway Sway { get; } = new HumanViewSway();

    /// <summary>
    /// The player's ammunition pool.
    /// </summary>
    public AmmoPool Ammunition { get; } = new AmmoPool();

    /// <summary>
    /// Creates the player's weapons over the given weapon cycle; without a random
    /// stream a fixed-seed one is used.
    /// </summary>
    public PlayerWeapons(IReadOnlyList<int> weaponCycle, IgiRandom? random = null)
    {
        // The null check has to run before the selector is built, because the selector copies the
        // cycle in its constructor.
        ArgumentNullException.ThrowIfNull(weaponCycle);
        // The selector is handed this class's own carried list, not a copy, so Carry, Disarm and
        // the selector's Remove all change the same list.
        _selector = new PlayerWeaponSelector(_carried, weaponCycle);
        _random = random ?? new IgiRandom(1u);
        // The machine is built last because it needs both this facade and the selector already in
        // place.
        _machine = new PlayerWeaponStateMachine(this, _selector);
    }

    /// <summary>
    /// Sets the weapon categories the category keys select from.
    /// </summary>
    public void UseCategories(IReadOnlyList<HumanPlayerWeaponCategory> categories)
    {
        ArgumentNullException.ThrowIfNull(categories);
        _selector.UseCategories(categories);
    }

    /// <summary>
    /// The state the machine is in.
    /// </summary>
    public HumanWeaponState State => _machine.State;

    /// <summary>
    /// The state the machine was in before the current one.
    /// </summary>
    public HumanWeaponState PreviousState => _machine.PreviousState;

    /// <summary>
    /// False while swapping, reloading or at the map computer.
    /// </summary>
    public bool IsWeaponReady =>
        State is not (HumanWeaponState.ChangingWeapon or HumanWeaponState.Reloading or HumanWeaponState.MapComputer);

    /// <summary>
    /// Returns and clears the machine's pending view reset.
    /// </summary>
    public bool ConsumeViewReset()
    {
        // The pending flag is read and then cleared, so only the first caller after the machine
        // sets it sees true.
        bool pending = _machine.ViewResetPending;
        _machine.ViewResetPending = false;
        return pending;
    }

    /// <summary>
    /// The machine's weapon flag word.
    /// </summary>
    public HumanWeaponFlagWord Flags => _machine.Flags;

    /// <summary>
    /// Whether the player's carry is limited.
    /// </summary>
    public bool LimitsCarry { get; set; }

    /// <summary>
    /// Get carried list cycle.
    /// </summary>
    public IReadOnlyList<CarriedWeapon> Carried => _carried;

    /// <summary>
    /// Player cheats.
    /// </summary>
    public PlayerCheatOptions Cheats => _cheats;

    /// <summary>
    /// Cheat-enabled ammunition policy (<c>cants_cheat_ammo_used</c>, the
    /// <c>PLAYERWEAPONS</c> header),
    /// whose only reader is the cycle build
    /// (<c>run/3DXTools/INFECTED/SOURCE/CLASSES/HUMAN/CTBWPNS.CPP:1448-1453</c>).
    /// Internal so <see cref="PlayerWeaponSelector"/> keeps that read out of the
    /// facade.
    /// </summary>
    internal bool InfiniteAmmo => _cheats.InfiniteAmmo;

    /// <summary>
    /// The tick's chosen mine placement, or null. Set while the exchange-hand gun is
    /// a mine and a fire press edge lands in play (<c>CTBWPNS.CPP</c>
    /// <c>694A34B7</c>); the game layer consumes it.
    /// </summary>
    public MinePlacementRequest? MinePlacement { get; private set; }

    /// <summary>
    /// Drops a mine routed through the gun's own fire model (<c>CTBWPNS.CPP</c>
    /// <c>694AB0F4</c>): the carry decrement through the inventory action-use (the clip, which
    /// holds the count). An already decremented clip (statement frame) is left alone.
    /// </summary>
    public void MineLaid()
    {
        // The clip is decremented only while it still holds rounds. A clip already at zero is left
        // alone, so a repeated call cannot push it negative.
        if (InHand is { } held && held.Gun.DrawsFromMagazine && held.Gun.State.RoundsInClip > 0) {
            held.Gun.State.RoundsInClip--;
        }

        // The shot stamp advances even when no round was taken, so the model still sees a fire
        // frame for the placement.
        _firedThisTick = true;
        _shotSequence++;
    }

    /// <summary>
    /// Selector: consume the binoculars toggle-close intent
    /// (<c>POTBWPNS::ExchangeHand</c> <c>CTBWPNS.CPP:8236-8279</c>).
    /// </summary>
    public bool ConsumeBinocularToggle()
    {
        return _selector.ConsumeBinocularToggle();
    }

    /// <summary>
    /// The dedicated-key toggle re-targets the currently held binocular to wantedweapon = -1
    /// (<c>POTBWPNS::ExchangeHand</c>); the panel then closes through the exchange-growl
    /// Down/Hide walk (<c>CHUM::BipedXBuilder</c> <c>CHUMMMAN.CPP:21516-21527</c>). Whether such a toggle-close is queued.
    /// </summary>
    public bool BinocularCloseQueued => _selector.BinocularCloseQueued;

    /// <summary>
    /// The carried weapon currently in the exchange hand, or null when empty.
    /// </summary>
    public CarriedWeapon? InHand => _selector.InHand;

    /// <summary>
    /// Logical id of the carried weapon the marine wants — the pending selection while an
    /// exchange is in flight (<c>POTBWPNS.SELECTN[0]</c>), else the holstered one.
    /// </summary>
    public int ChosenWeaponId => _selector.ChosenWeaponId;

    /// <summary>
    /// The carried weapon the page has queued — the pending selection while an
    /// exchange is in flight (<c>POTBWPNS.SELECTN[0]</c>), else the holstered one —
    /// or the wheel's cursor pick
    /// while that is still ahead; -1 when nothing's held (<c>POTBWPNS::WantedWeaponId</c>).
    /// </summary>
    public int WantedWeaponId => _selector.WantedWeaponId;

    /// <summary>
    /// Clears weapon requests so the held gun stays ready (<c>CHUMMMAN</c>'s hand-at-hoist
    /// hold pins <c>SELECTN[0]</c> to the held weapon while the fire key is down).
    /// </summary>
    public void KeepInHand() => _selector.KeepInHand();

    /// <summary>
    /// True when the named carried weapon is a binocular
    /// (<c>BIPWPN::Binoculars</c>).
    /// </summary>
    public bool IsBinoculars(int weaponId) => _selector.IsBinoculars(weaponId);

    /// <summary>
    /// The first-person model tag of the pending shot — <c>pgfire_v1</c> to
    /// <c>pgfire_v3</c> (<c>infmensub::FireCallback</c> <c>CTBWPNS.CPP:1368-1377</c>). Which variant the player wields
    /// fires next; <see cref="RequestedFireVariant"/> names the one reported this
    /// tick. The three variants are alternating single shots, not burst rounds
    /// (<c>WEATBLE.DTA</c>).
    /// </summary>
    public int FireVariant => _machine.FireVariant;

    /// <summary>
    /// This tick's per-sample recoil kick — the <c>INFMENSUB::recoilX</c> field the
    /// first-person delta derives from (<c>CTBWPNS.CPP:1362</c>): the scope shake across
    /// burst shots plus the per-shot random push, damped 0.9 toward zero each tick.
    /// </summary>
    public float RecoilPitch { get; private set; }

    /// <summary>
    /// True while the fire action has an effective trigger the gun may shoot on — a
    /// hold or a (empty-armed) rising edge (<c>H_WANT_FIRE</c>, <c>CTBWPNS.CPP</c>
    /// <c>INFMENSUB::SetWantFire 694AF740</c>). The first-person extra's recoil flinch
    /// (<c>CTBWP1EX.CPP</c> <c>CWP1EXTRA::FireFrame 69625884</c>) reads this, not
    /// <see cref="FiredThisTick"/>: the gun-order record's non-silenced volume
    /// beat (<c>BANGUNS</c> <c>CTBWPNS.CPP:1078</c>) plays on every pressed
    /// sample. Cleared by <see cref="ClearFiredThisTick"/>.
    /// </summary>
    public bool TriggerHeldThisTick { get; private set; }

    /// <summary>
    /// This tick's per-sample yaw kick — <c>INFMENSUB::recoilZ</c>, the burst drift
    /// (<c>CTBWPNS.CPP:2018,1369</c>).
    /// </summary>
    public float RecoilYaw { get; private set; }

    /// <summary>
    /// True if the last fire-state frame fired a shot.
    /// </summary>
    public bool FiredThisTick => _firedThisTick;

    /// <summary>
    /// Clears the fired-this-tick flag; the owner calls it once the shot has been
    /// spawned so the next frame starts clean.
    /// </summary>
    public void ClearFiredThisTick() => _firedThisTick = false;

    /// <summary>
    /// The fire-sequence stamp — bumps once per fire frame that actually shot, so
    /// the model's <c>FireCallback</c> can tell a genuine shot from holding still
    /// (<c>CTBWPNS.CPP:694AF740</c>).
    /// </summary>
    public int ShotSequence => _shotSequence;

    /// <summary>
    /// Triggered gun projectiles fired this exchange-clock tick, in line of fire
    /// order. Cleared at the start of every <see cref="ResolveFire"/>.
    /// </summary>
    public IReadOnlyList<GunProjectile> Shots => _shots;

    /// <summary>
    /// M203 grenade projectiles fired this gun tick; cleared at the start of every
    /// <see cref="ResolveFire"/>.
    /// </summary>
    public IReadOnlyList<M203Projectile> M203Shots => _m203Shots;

    /// <summary>
    /// True while the medipack drink clip is playing (WC 49 <c>MMDRINK1</c>).
    /// </summary>
    public bool MedipackUsedThisTick => _machine.MedipackUsedThisTick;

    /// <summary>
    /// True only on the drink clip's source-tagged heal begin; the puff at hand follows the
    /// animation's later tag (<c>__HEALUP</c> <c>CTBWPNS.CPP:1035-1038</c>).
    /// </summary>
    public bool MedipackStartedThisTick => _machine.MedipackStartedThisTick;

    /// <summary>
    /// The exchange state's fed action request — the weapon's, the medipack drink, or
    /// the reload — for the model player.
    /// </summary>
    public WeaponAction? RequestedAction => _machine.RequestedAction;

    /// <summary>
    /// True while the localized first-person panel weapon is withheld. The WESTC reload action
    /// seeks its fixed <c>0..30</c> draw window, but the disjunct reload state does not advance
    /// the enclosing western arm/pose action: the OM-9 therefore first draws in the fire state,
    /// and the two UZI nozzles are absent until reload completes
    /// (<c>CFIRPANWP::CreatePersonView/FiringPanel 68BB9CD7/68BBAAA4</c>,
    /// <c>CWP1EXTRA::FireFrame/GoToReload 6961C282/69646290</c>).
    /// </summary>
    public bool HideFirstPersonWeapon =>
        (State == HumanWeaponState.Reloading || CurrentAction == WeaponAction.Reload)
        && string.Equals(InHand?.Weapon.ScriptId, DualUziWeaponScriptId, StringComparison.Ordinal);

    /// <summary>
    /// The exchange state's fed fire-variant request.
    /// </summary>
    public int RequestedFireVariant => _machine.RequestedFireVariant;

    /// <summary>
    /// The action the machine drives this tick.
    /// </summary>
    public WeaponAction CurrentAction => _machine.CurrentAction;

    /// <summary>
    /// The localisation's pickup-time flag-6 determination (<c>CARMWPNS::CarmToIGI</c>,
    /// <c>INFECTED/SOURCE/CLASSES/HUMAN/CARMMEM.CPP:1321</c>): issued guns arm at level creation
    /// (clip pre-loaded, lockout flag 6 clear — the creation frame keeps it,
    /// <c>CWP1EXTRA::CopyBack</c> <c>CTBWP1EX.CPP:1529-1556</c>) until the live level's first
    /// <c>Run</c> pass (<see cref="LevelRunning"/>), and opt-in held weapons drop to the clean
    /// emptying fire state (<c>PPLAYER::hasKitUndp</c>).
    /// </summary>
    public bool LevelRunning { get; set; }

    /// <summary>
    /// Adds a weapon to the carried list, marked as made at run time while the level is
    /// running, with the active cheats applied to its gun.
    /// </summary>
    public HeldGun Carry(WeaponType weapon, AmmoType? ammo = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        // MadeAtRunTime takes whatever LevelRunning is at this moment. Guns carried before the
        // first run pass are therefore marked as issued at level creation.
        HeldGun gun = new HeldGun(weapon, ammo) { MadeAtRunTime = LevelRunning };
        _carried.Add(new CarriedWeapon(weapon, gun));
        // Cheats are applied after the gun is added, so an infinite-ammo gun starts with a full
        // clip.
        ApplyCheatsTo(gun);
        return gun;
    }

    /// <summary>
    /// Drops the carried weapon; dropping the held one revives the machine unless it is
    /// already in the ready state.
    /// </summary>
    public void Drop(int weaponId)
    {
        // Remove returns true only when the held weapon was removed. Dropping a holstered weapon
        // never revives the machine.
        if (_selector.Remove(weaponId) && State != HumanWeaponState.Ready)
        {
            _machine.Revive();
        }
    }

    /// <summary>
    /// True when the weapon is carried.
    /// </summary>
    public bool HasWeapon(int weaponId) => _selector.IndexOf(weaponId) >= 0;

    /// <summary>
    /// Requests a swap to the carried weapon.
    /// </summary>
    public void RequestWeapon(int weaponId) => _selector.Pick(weaponId);

    /// <summary>
    /// Adds the weapon to the weapon cycle when it is not already in it.
    /// </summary>
    public void EnsureCycleContains(int weaponId) => _selector.EnsureCycleContains(weaponId);

    /// <summary>
    /// Switches the cheat options and applies them to every carried gun; with no recoil
    /// the live recoil is zeroed.
    /// </summary>
    public void ApplyCheats(PlayerCheatOptions cheats)
    {
        // Re-applying the same options is a no-op, so the clips are not refilled again.
        if (cheats == _cheats)
        {
            return;
        }

        _cheats = cheats;
        foreach (CarriedWeapon carried in _carried)
        {
            ApplyCheatsTo(carried.Gun);
        }

        // Only the live recoil is zeroed here. ResolveFire then forces the scale to zero while the
        // cheat stays on.
        if (cheats.NoRecoil)
        {
            RecoilPitch = 0f;
            RecoilYaw = 0f;
        }
    }

    /// <summary>
    /// Sets the ammunition the M203 grenade barrel fires.
    /// </summary>
    public void SetM203Ammunition(AmmoType ammunition)
    {
        ArgumentNullException.ThrowIfNull(ammunition);
        _m203Ammunition = ammunition;
    }

    /// <summary>
    /// Picks up a weapon: carries it and returns its pickup's row, not merely whether rounds
    /// actually went in. <c>CARMWPNS::CarmToIGI</c> selects the branch and stores that first
    /// locker member's <c>first</c>; <c>CWP1EXTRA::CopyBack</c> tips the looked-at action's
    /// <c>wantedaction</c> from that same row (<c>CTBWP1EX.CPP:1239-1290</c>).
    /// The medipack overload is exact enough for the play loop's call: action 27 from
    /// <c>INI/WC/WC49enemymedi0.DTA</c>.
    /// </summary>
    public WeaponPickupResult PickUp(WeaponType weapon, AmmoType? ammo, int rounds)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        if (weapon.Category == WeaponCategory.Medipack) {
            // A medipack whose ammo type is null is counted under the fixed medipack ammunition
            // index.
            int ammoId = ammo?.AmmoId ?? MedipackAmmoId;
            // Only the first medipack pickup adds a carried weapon. Later ones only add to the
            // pool, and both branches report every round as added.
            if (!_carried.Any(carried => carried.Weapon.WeaponId == weapon.WeaponId)) {
                Carry(weapon, ammo);
                Ammunition.Add(ammoId, rounds);
                return new WeaponPickupResult(true, rounds);
            }

            Ammunition.Add(ammoId, rounds);
            return new WeaponPickupResult(false, rounds);
        }

        if (_carried.Any(carried => carried.Weapon.WeaponId == weapon.WeaponId)) {
            // A duplicate weapon with no ammo type adds nothing and returns the default result.
            if (ammo == null) {
                return default;
            }

            Ammunition.Add(ammo.AmmoId, rounds);
            return new WeaponPickupResult(false, rounds);
        }

        // A new gun puts its rounds straight into the clip, not the pool. For that reason the
        // result reports zero rounds added to the pool.
        HeldGun gun = Carry(weapon, ammo);
        gun.State.RoundsInClip = rounds;
        return new WeaponPickupResult(true, 0);
    }

    /// <summary>
    /// Advances one 20 Hz tick: cycles carried weapons on [ and ], enters the
    /// reload state on a fire press or a wheel for an empty gun (and, level's
    /// arbitrary choice, on a press against a full clip or no ammo), and runs the state
    /// machine (fire, page flip, swap, reload, medipack, throw).
    /// </summary>
    public void Tick(
        PlayerInputState input,
        bool clipEnded,
        bool onGround,
        WeaponAction locomotionAction = WeaponAction.Stand,
        Func<int, bool>? crossedEvent = null
    )
    {
        ArgumentNullException.ThrowIfNull(input);

        // With no-reload on and infinite ammo off, the in-hand gun is reloaded from the pool on
        // every tick. Infinite ammo already keeps the clip full.
        if (_cheats.NoReload && !_cheats.InfiniteAmmo) {
            if (InHand is { } weapon) {
                weapon.Gun.Reload(Ammunition);
            }
        }

        // The slot value is 1-indexed, and zero means no press. For example, 3.0 becomes Pick(2),
        // with the result used as a weapon id.
        float slot = input.Current[(int)PlayerInputSlot.SelectedWeaponScratch];
        if (slot >= 1f) {
            _selector.Pick((int)MathF.Round(slot) - 1);
        }

        // The order matters. The binocular and category steps set picks that CycleWeapons turns
        // into a pending swap in the same tick, before the machine consumes it.
        _selector.SelectBinoculars(input);
        _selector.SelectCategory(input);
        _selector.CycleWeapons(input);

        _machine.Tick(input, clipEnded, onGround, locomotionAction, crossedEvent);
    }

    /// <summary>
    /// Queues a medipack use outside the panel state's medipack-binding test when the
    /// state's tail last evaluated it. The full source gate is
    /// <c>POTBWPNS::Callback[exchange]</c> <c>CTBWPNS.CPP:2286-2354</c>:
    /// no reload, panel not off, not climbing, hand down, exchange hand empty and
    /// <c>realmedi() != -2</c>, which this infantry slice has no sector gate for.
    /// Returns false when the panel state declines (whose bail would force the reload
    /// state).
    /// </summary>
    public bool TryUseMedipack(HumanHealth health, float animationProgress = 1f)
    {
        ArgumentNullException.ThrowIfNull(health);

        return _machine.TryUseMedipack(health);
    }

    /// <summary>
    /// Opens or closes the map computer (WC 75, WC.INI
    /// <c>WPNS_DROP_NET_COMPUTER@1</c>). The play loops tick only the player's own list
    /// and skip the panel state's ready body
    /// (<c>trunk/EngineDCore/run/InfectedSourceCode/TESTOBJ/PLYLOOPS.CPP:1113</c>), so
    /// closing the computer restores <see cref="PreviousState"/> directly
    /// (<c>CTBWPNS::Callback[hidecomputer]</c> <c>CTBWPNS.CPP:1491-1500</c>).
    /// </summary>
    public void SetMapComputerOpen(bool open) => _machine.SetMapComputerOpen(open);

    /// <summary>
    /// Re-arms the machine after a death revival — not via <see cref="Disarm"/>, which models the
    /// game-over clear (<c>POTBWPNS::RemoveAllWeapons</c>) instead.
    /// </summary>
    public void Revive() => _machine.Revive();

    /// <summary>
    /// Drops every weapon and all ammunition: game-over re-creates the navigator from an
    /// empty weapon list while after-level creation and after-secret recreation carry the
    /// destroyed weapon into a fresh list
    /// (<c>OFFWORLD.CPP:813</c>, <c>AFTLVL.CPP:1070</c>,
    /// <c>CNAVMENT.CPP:2573</c> and <c>POTBWPNS::RemoveAllWeapons</c> <c>CTBWPNS.CPP:6040-6089</c>).
    ///
    /// Also clears this tick's shots and mine placement and revives the machine unless it
    /// is already in the ready state — so no stale first-person weapon survives the reset.
    /// </summary>
    public void Disarm()
    {
        // The selector is reset after the list is cleared, so its held index never points into an
        // emptied list.
        _carried.Clear();
        _selector.Reset();
        Ammunition.Clear();
        _shots.Clear();
        _m203Shots.Clear();
        _firedThisTick = false;
        MinePlacement = null;

        // A machine already in the ready state is left as it is. Any other state is revived, so no
        // stale swap or reload survives.
        if (State != HumanWeaponState.Ready)
        {
            _machine.Revive();
        }
    }

    /// <summary>
    /// Freezes the machine on death, as the death frame's full reset does
    /// (<c>POTBWPNS::Callback[frame]</c> <c>CTBWPNS.CPP:1971-1983</c>, under
    /// <c>PLYLOOPS.CPP:2936</c>).
    /// </summary>
    public void StopForDeath()
    {
        _machine.StopForDeath();
        // Death also drops this tick's shot lists, so no projectile is spawned from the death
        // frame.
        _firedThisTick = false;
        _shots.Clear();
        _m203Shots.Clear();
    }

    /// <summary>
    /// Refunds the carry this tick's triggered burst drew for rounds the
    /// active game's trace queue rejected (HID 1792: the play loop spawns no
    /// bullet, the gun stays unchanged). The clip decrement lives on the exchange-hand
    /// gun alone, so
    /// the order's rejection falls back to its carry refund
    /// (<c>CWP1EXTRA::FireFrame</c> <c>CTBWP1EX.CPP:1156-1165</c>). Clears the fired flag
    /// (<c>CTBWP1EX.CPP:1089-1090</c>) and the shot's stamp, which
    /// reverts the same frame. Returns true when the carry was refunded.
    /// </summary>
    public bool RefundRejectedSimulationShot()
    {
        // An M203 tick is refunded before bullets. Both lists cannot hold shots together, because
        // the grenade branch returns before the gun fires.
        if (_m203Shots.Count > 0)
        {
            // Without a grenade ammo type there is nothing to credit, so nothing is cleared and
            // the call reports no refund.
            if (_m203Ammunition is not { } ammunition)
            {
                return false;
            }

            // Under infinite ammo nothing was taken, so nothing is given back. The shots and stamp
            // are still reverted.
            if (!_cheats.InfiniteAmmo)
            {
                Ammunition.Add(ammunition.AmmoId, _m203Shots.Count);
            }

            _m203Shots.Clear();
            _firedThisTick = false;
            // The stamp is never taken below zero.
            if (_shotSequence > 0)
            {
                _shotSequence--;
            }

            return true;
        }

        // Only magazine-fed guns are refunded, because the clip is the only place the burst was
        // drawn from.
        if (
            _shots.Count == 0
            || InHand is not ({ } weapon)
            || !weapon.Gun.DrawsFromMagazine
            || weapon.Gun.State.RoundsInClip < 0
        )
        {
            return false;
        }

        // Max(1, ...) guards against dividing by zero when BulletsPerRound is zero or negative.
        int bulletsPerRound = Math.Max(1, weapon.Weapon.BulletsPerRound);
        // Pellets are folded back into rounds. For example, 16 pellets at 8 per round refund 2
        // rounds, while 5 pellets at 8 per round give 0 and no refund.
        int rounds = _shots.Count / bulletsPerRound;
        if (rounds <= 0)
        {
            return false;
        }

        // The refund goes back into the clip, not the pool. That matches where Fire drew the
        // rounds from.
        weapon.Gun.State.RoundsInClip += rounds;

        _shots.Clear();
        _firedThisTick = false;
        if (_shotSequence > 0)
        {
            _shotSequence--;
        }

        return true;
    }

    /// <summary>
    /// Fires the in-hand gun when it is loaded and this tick's state is the fire state.
    ///
    /// The spread roll is threaded only from a projectile-producing gun
    /// (<c>CTBWPNS::FireCallback</c>): a fire press reaches a gun with no projectile stock
    /// at all when ammo is available — the reload armed by an empty-gun fire
    /// press — and the order opens with the game-type projectile lookup
    /// (<c>CTBWPNS.CPP:1281-1286</c>), whose table has no type-16 row, so it issues
    /// no rand (<c>INFECTED/SOURCE/CLASSES/HUMAN/CTBWPNS.CPP:1274</c>).
    /// The B-fire branch threads the roll first and opens with the same empty
    /// check (<c>CTBWPNS.CPP:1171-1174,1109-1113</c>). The caller's
    /// per-tick stream offsets the structural miss: the grenade/M203 projectiles
    /// advance exchange-clock RNG recordings.
    /// </summary>
    public bool ResolveFire(
        Vector3d eye,
        Vector3f forward,
        Vector3f right,
        Vector3f up,
        float recoilScale = 1f
    )
    {
        // All per-tick outputs are cleared first, so every early return below leaves an empty,
        // unfired tick.
        _shots.Clear();
        _m203Shots.Clear();
        _firedThisTick = false;
        TriggerHeldThisTick = false;
        MinePlacement = null;

        if (InHand is not ({ } carried))
        {
            return false;
        }

        // A fire press against a mine is a placement request, never a shot — the mine
        // cycles through the gun's fire action
        // (CTBWPNS.CPP:3258-3296 "694A34B7") — and no first-person projectile record.
        // The rising edge only: _mineGun/_mineTriggerDown mirror the gun's in-class
        // triggerdown frame memory, per gun, reset on swap and at level start.
        if (carried.Weapon.Category == WeaponCategory.ProximityMine) {
            // A different mine gun resets the edge memory, so the first press after a swap always
            // counts as a fresh edge.
            if (!ReferenceEquals(_mineGun, carried.Gun)) {
                _mineGun = carried.Gun;
                _mineTriggerDown = false;
            }

            // Only the rising edge places a mine. Holding fire for several ticks yields one
            // request.
            if (_machine.WantFire && !_mineTriggerDown) {
                MinePlacement = new MinePlacementRequest(eye, forward, _machine.WantRemoteMine);
            }

            // The trigger state is stored after the test, so this tick's press becomes next tick's
            // previous state.
            _mineTriggerDown = _machine.WantFire;
            return false;
        }

        // Alternate fire on the M16A2 fires the grenade barrel instead of the rifle. The rifle gun
        // is neither ticked nor fired on that tick.
        if (_machine.WantAlternateFire && IsM16A2(carried.Weapon)) {
            AmmoType? ammunition = _m203Ammunition;
            // A missing ammo type or an empty pool blocks the grenade, without taking anything.
            if (ammunition == null || !HasM203Round()) {
                return false;
            }

            if (!_cheats.InfiniteAmmo) {
                Ammunition.Take(ammunition.AmmoId, 1);
            }

            WeaponConfigTask? task = carried.Weapon.RetailConfig;
            // These defaults are used whenever the config task is missing or lacks a tag. Each tag
            // overrides only its own value.
            float muzzleVelocity = 270f;
            float explosionRadius = 5f;
            float activationRadius = 1f;
            if (task != null) {
                if (
                    WeaponConfigRegistry.TryGetRealTag(
                        task,
                        "M203 - Muzzle velocity (km/h)",
                        out float configuredMuzzleVelocity
                    )
                ) {
                    muzzleVelocity = configuredMuzzleVelocity;
                }

                if (
                    WeaponConfigRegistry.TryGetRealTag(
                        task,
                        "M203 - Explosion radius (meters)",
                        out float configuredExplosionRadius
                    )
                ) {
                    explosionRadius = configuredExplosionRadius;
                }

                if (
                    WeaponConfigRegistry.TryGetRealTag(
                        task,
                        "M203 - Activate radius (meters)",
                        out float configuredActivationRadius
                    )
                ) {
                    activationRadius = configuredActivationRadius;
                }
            }

            // An empty configured model name is treated like a missing one, and falls back to the
            // default model.
            string projectileModel =
                task != null
                    && WeaponConfigRegistry.TryGetStringTag(
                        task,
                        "M203 - Model",
                        out string configuredModel
                    )
                    && configuredModel.Length > 0
                        ? configuredModel
                        : "108_05_1";
            // MISSILE::MISSILE (MISSILE.CPP:404-464) leaves a grenade model at its
            // fire orientation with AccelleratedLinear motion: no ground constraint,
            // unbounded lifetime (first-person resume tick 106:
            // the launched grenade stays at its fire origin first tick).
            _m203Shots.Add(
                new M203Projectile(
                    eye,
                    forward,
                    muzzleVelocity,
                    explosionRadius,
                    activationRadius,
                    projectileModel,
                    M203Physics.LaunchOrientation(forward)
                )
            );
            _firedThisTick = true;
            _shotSequence++;
            return true;
        }

        // The gun is ticked with the trigger state before firing, so its per-tick trigger memory
        // is current when Fire reads it.
        carried.Gun.Tick(_machine.WantFire);
        GunFireResult result = carried.Gun.Fire(
            _machine.WantFire,
            eye,
            forward,
            right,
            up,
            _random
        );
        // The fired flag is overwritten, not OR-ed, so a miss this tick clears any earlier value.
        _firedThisTick = result.Fired;
        // The first-person extra's flinch gates on a held/edge trigger
        // (CTBWP1EX.CPP INFMENSUB::SetWantFire) — an empty-armed
        // rising edge counts.
        // The empty fire state emits with the same flags as the hold state, so a
        // BLOCK_EMPTY press flinches and renders as held, too.
        TriggerHeldThisTick =
            _machine.WantFire
            && State is not (HumanWeaponState.Reloading or HumanWeaponState.ChangingWeapon)
            && result.Block is not GunFireBlock.Empty;
        if (result.Fired)
        {
            _shotSequence++;
            _shots.AddRange(result.Projectiles);
        }

        // No-recoil zeroes this shot's kick, while the old value keeps decaying through the
        // damping below.
        if (_cheats.NoRecoil)
        {
            recoilScale = 0f;
        }

        // Recoil is a damped running sum. For example, a kick of 2 on top of 1 gives (2 + 1) * 0.9
        // = 2.7, and a tick with no kick then gives 2.7 * 0.9 = 2.43.
        RecoilPitch = (result.RecoilX * recoilScale + RecoilPitch) * RecoilDamping;
        RecoilYaw = (result.RecoilZ * recoilScale + RecoilYaw) * RecoilDamping;
        return result.Fired;
    }

    /// <summary>
    /// The ticks the throw button has been held to cook a grenade/mine (ending roll
    /// slot 10; <c>CTBWPNS::Callback[eventthrow,wpn_mode]</c>).
    /// </summary>
    public int ThrowChargeTicks => _machine.ThrowChargeTicks;

    /// <summary>
    /// True while a grenade/mine is cooking — the wind-up pose, exposed for the
    /// renderer's overlay.
    /// </summary>
    public bool IsChargingThrow => State == HumanWeaponState.Throwing && _machine.ThrowCooking;

    /// <summary>
    /// The retail hand-throw speed curve (<c>CTBWPNS::Callback[eventthrow,wpn_mode]</c>,
    /// INFECTED/SOURCE/CLASSES/HUMAN/CTBWPNS.CPP:1718-1719): ticks*50
    /// is the per-second hold time; between 150 and 3000 cooking ticks the throw
    /// stores <c>pow(z*50, 0.7) + z*0.1</c> raw units per tick, scaled by the gun's
    /// <c>throwSpeed</c>.
    /// Raw units are centimetres; one enacted class unit is
    /// <see cref="ThrowPhysics.RawUnitsPerUnit"/> centimetres.
    /// </summary>
    public static double ThrowSpeedUnitsPerTick(float throwSpeed, int chargeTicks)
    {
        // Charge ticks are clamped to 3..60, so any hold of 3 ticks or less throws like 3, and
        // anything over 60 throws like 60.
        double z = chargeTicks;
        if (3d > z)
        {
            z = 3d;
        }
        else if (60d < z)
        {
            z = 60d;
        }

        float clamped = (float)z;
        // For example, z = 10 gives pow(500, 0.7) ≈ 77.5, plus 10 * 0.1 = 1, for about 78.5 units
        // per tick before scaling by throwSpeed. The 0.1 is widened from float, so it is not
        // exactly 0.1.
        return (Math.Pow(z * 50d, 0.7) + (clamped * (double)0.1f)) * throwSpeed;
    }

    /// <summary>
    /// True on the tick the action reports completion — the throw's launch or an
    /// upper animation's end (<c>CHPLAYER::FireFrame</c>).
    /// </summary>
    public bool ActionCompleted => _machine.ActionComplete;

    internal bool HasM203Round()
    {
        // A grenade round is available only when an ammo type is set, and either infinite ammo is
        // on or the pool holds at least one round of it.
        return _m203Ammunition != null // HUMPWPNS::HasAmmunition (HUMPWPNS.CPP:8062-8081)
            &&
            (_cheats.InfiniteAmmo || Ammunition.Count(_m203Ammunition.AmmoId) > 0);
    }

    private void ApplyCheatsTo(HeldGun gun)
    {
        // Turning infinite ammo off only clears the flag. The clip keeps whatever it holds.
        gun.PreserveMagazine = _cheats.InfiniteAmmo;
        if (gun.PreserveMagazine && gun.ConsumesAmmunition)
        {
            // Only guns that consume ammunition are filled to RoundsPerClip.
            gun.State.RoundsInClip = gun.Weapon.RoundsPerClip;
        }
    }

    /// <summary>
    /// Ordinal comparison, so the script id must match exactly, including case.
    /// </summary>
    internal static bool IsM16A2(WeaponType weapon) =>
        string.Equals(weapon.ScriptId, M16A2WeaponScriptId, StringComparison.Ordinal);
}
