using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Player;

/// <summary>The player's carried weapons: selection, firing, and the current
/// recoil pitch/yaw (0 when not fired) the first-person view reads.</summary>
public sealed class PlayerWeapons
{
    /// <summary>
    /// <c>mpCategories[3]</c> is striking and <c>[4]</c> thrown.
    /// </summary>
    public const int StrikingCategory = 3;
    public const int ThrownCategory = 4;
    /// <summary>
    /// <c>mpCategories[6]</c> is <c>GUN_MEDIPACK_CATEGORY</c>.
    /// </summary>
    public const int MedipackCategory = 6;
    public const int MedipackAmmoId = 12;
    /// <summary>
    /// <c>mpCategories[7]</c>, the placed weapons such as proximity mines.
    /// </summary>
    public const int PlacedCategory = 7;
    /// <summary>
    /// The script id of the M16A2, the rifle that carries the M203 grenade launcher.
    /// </summary>
    public const string M16A2WeaponScriptId = "WEAPON_ID_M16A2";
    public const string DualUziWeaponScriptId = "WEAPON_ID_UZIX2";
    /// <summary>
    /// The number of <c>*_SHOT</c> fire animation variants.
    /// </summary>
    public const int FireVariantCount = 3;
    public const float RecoilDamping = 0.9f;
    /// <summary>
    /// The "no sequence played yet" sentinel.
    /// </summary>
    public const int NoCycleIndex = -1;

    public const float MinimumThrowShare = 0.45f;

    public const float MaximumThrowShare = 1.8f;

    public HumanViewSway Sway { get; } = new HumanViewSway();

    /// <summary>The ammo the player carries per model — drawn from when a gun
    /// reloads.</summary>
    public AmmoPool Ammunition { get; } = new AmmoPool();

    /// <summary>
    /// The field initializer for _carried runs before this body, so the selector is handed the live
    /// list and sees every later Carry.
    /// </summary>
    public PlayerWeapons(IReadOnlyList<int> weaponCycle, IgiRandom? random = null)
    {
        ArgumentNullException.ThrowIfNull(weaponCycle);
        _selector = new PlayerWeaponSelector(_carried, weaponCycle);
        _random = random ?? new IgiRandom(1u);
        _machine = new PlayerWeaponStateMachine(this, _selector);
    }

    /// <summary>Sets the weapon categories the category hotkeys choose from, in roster order.</summary>
    public void UseCategories(IReadOnlyList<HumanPlayerWeaponCategory> categories)
    {
        ArgumentNullException.ThrowIfNull(categories);
        _selector.UseCategories(categories);
    }

    /// <summary>Current holster/draw state.</summary>
    public HumanWeaponState State => _machine.State;

    /// <summary>State before the most recent transition (useful for debug tooling).</summary>
    public HumanWeaponState PreviousState => _machine.PreviousState;

    /// <summary>Bit flags mirroring <c>HumanFlags</c>.</summary>
    public HumanWeaponFlagWord Flags => _machine.Flags;

    /// <summary>Carried arms.</summary>
    public IReadOnlyList<CarriedWeapon> Carried => _carried;

    private PlayerCheatOptions _cheats = PlayerCheatOptions.Retail;

    /// <summary>The options last applied via <see cref="ApplyCheats"/>.</summary>
    public PlayerCheatOptions Cheats => _cheats;

    /// <summary>Consumes a pending binocular open/close toggle once the binocular is in hand.</summary>
    public bool ConsumeBinocularToggle() => _selector.ConsumeBinocularToggle();

    /// <summary>The weapon in hand, or null before the first draw.</summary>
    public CarriedWeapon? InHand => _selector.InHand;

    /// <summary>The fire animation variant (0 = ANIM_HUMAN_SHOT, 1 = _SHOT1, 2 = _SHOT2) the current shot drew from.</summary>
    public int FireVariant => _machine.FireVariant;

    /// <summary>Accumulated or decaying recoil pitch.</summary>
    public float RecoilPitch { get; private set; }

    /// <summary>Whether the trigger is held on a shot that isn't blocked this tick.</summary>
    public bool TriggerHeldThisTick { get; private set; }

    /// <summary>The eye-yaw half of <see cref="RecoilPitch"/>.</summary>
    public float RecoilYaw { get; private set; }

    /// <summary>
    /// Whether a gun fired this tick. Reset at the start of every
    /// <see cref="ResolveFire"/>.
    /// </summary>
    public bool FiredThisTick { get; private set; }

    /// <summary>Clears <see cref="FiredThisTick"/> for callers outside a
    /// frame's own <see cref="ResolveFire"/>.</summary>
    public void ClearFiredThisTick() => FiredThisTick = false;

    /// <summary>Increments after every shooter-side shot.</summary>
    public int ShotSequence { get; private set; }

    /// <summary>The projectiles this tick's <see cref="ResolveFire"/> spawned.</summary>
    public IReadOnlyList<GunProjectile> Shots => _shots;

    /// <summary>The M203 rounds this tick's
    /// <see cref="ResolveFire"/> spawned.</summary>
    public IReadOnlyList<M203Projectile> M203Shots => _m203Shots;

    public bool MedipackUsedThisTick => _machine.MedipackUsedThisTick;

    public bool MedipackStartedThisTick => _machine.MedipackStartedThisTick;

    public WeaponAction? RequestedAction => _machine.RequestedAction;

    /// <summary>The dual Uzis hide the first-person weapon while reloading.</summary>
    public bool HideFirstPersonWeapon =>
        (State == HumanWeaponState.Reloading || CurrentAction == WeaponAction.Reload) &&
        string.Equals(InHand?.Weapon.ScriptId, DualUziWeaponScriptId, StringComparison.Ordinal);

    public int RequestedFireVariant => _machine.RequestedFireVariant;

    public WeaponAction CurrentAction => _machine.CurrentAction;

    private readonly System.Collections.Generic.List<CarriedWeapon> _carried = [];
    private readonly List<GunProjectile> _shots = [];
    private readonly List<M203Projectile> _m203Shots = [];

    private readonly PlayerWeaponSelector _selector;
    private readonly PlayerWeaponStateMachine _machine;

    private readonly IgiRandom _random;

    private GarnoVik.Game.Weapons.AmmoType? _m203Ammunition;

    /// <summary>The players' M203 ammo type for this mission.</summary>
    public void SetM203Ammunition(GarnoVik.Game.Weapons.AmmoType ammunition)
    {
        ArgumentNullException.ThrowIfNull(ammunition);
        _m203Ammunition = ammunition;
    }

    /// <summary>Carries a weapon without making it the hand weapon.
    /// <paramref name="ammo"/> is the type it draws from.</summary>
    public HeldGun Carry(WeaponType weapon, AmmoType? ammo = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        var gun = new HeldGun(weapon, ammo);
        _carried.Add(new CarriedWeapon(weapon, gun));
        ApplyCheatsTo(gun);
        return gun;
    }

    /// <summary>Whether the given weapon id is carried.</summary>
    public bool HasWeapon(int weaponId) => _selector.IndexOf(weaponId) >= 0;

    /// <summary>Asks for the carried weapon with the given id. The state
    /// machine owns the holster and draw.</summary>
    public void RequestWeapon(int weaponId) => _selector.Pick(weaponId);

    public void EnsureCycleContains(int weaponId) => _selector.EnsureCycleContains(weaponId);

    /// <summary>Applies the cheat options (refilling magazines, removing
    /// recoil) — also applied to every weapon carried later.</summary>
    public void ApplyCheats(PlayerCheatOptions cheats)
    {
        // The early return makes repeated calls with equal options leave magazines untouched.
        if (cheats == _cheats) return;
        _cheats = cheats;
        foreach (var carried in _carried) ApplyCheatsTo(carried.Gun);
        if (cheats.NoRecoil) { RecoilPitch = 0; RecoilYaw = 0; }
    }

    private void ApplyCheatsTo(HeldGun gun)
    {
        gun.PreserveMagazine = _cheats.InfiniteAmmo;
        // Only guns that consume ammunition get their clip topped up to RoundsPerClip.
        if (gun.PreserveMagazine && gun.ConsumesAmmunition)
            gun.State.RoundsInClip = gun.Weapon.RoundsPerClip;
    }

    /// <summary>Picks up a pickup item of the given weapon: a medipack goes to
    /// its own ammo counter; any other weapon stocks the rounds and, when not
    /// already carried, gives the player that weapon with the rounds in its clip.</summary>
    public WeaponPickupResult PickUp(WeaponType weapon, AmmoType? ammo, int rounds)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        if (weapon.Category == WeaponCategory.Medipack)
        {
            // Medipack rounds go to the ammo pool, even on the first pickup, under the pickup's
            // ammo id or MedipackAmmoId when it has none.
            int medipackAmmo = ammo?.AmmoId ?? MedipackAmmoId;
            if (_carried.Any(c => c.Weapon.WeaponId == weapon.WeaponId))
            {
                Ammunition.Add(medipackAmmo, rounds);
                return new WeaponPickupResult(false, rounds);
            }
            Carry(weapon, ammo);
            Ammunition.Add(medipackAmmo, rounds);
            return new WeaponPickupResult(true, rounds);
        }
        // An already carried weapon only takes ammo; without an ammo type the pickup is rejected.
        if (_carried.Any(c => c.Weapon.WeaponId == weapon.WeaponId))
        {
            // A default result reports that nothing was taken.
            if (ammo is null) return default;
            Ammunition.Add(ammo.AmmoId, rounds);
            return new WeaponPickupResult(false, rounds);
        }

        // A newly carried weapon gets the rounds straight into its clip, so the result reports 0
        // rounds stocked.
        Carry(weapon, ammo).State.RoundsInClip = rounds;
        return new WeaponPickupResult(true, 0);
    }

    /// <summary>Advances weapon selection and the holster/draw state machine.
    /// <paramref name="clipEnded"/> reports that the current weapon animation
    /// reached its end this tick.</summary>
    public void Tick(
        PlayerInputState input,
        bool clipEnded,
        bool onGround,
        Weapons.WeaponAction locomotionAction = Weapons.WeaponAction.Stand)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The no-reload cheat keeps the gun in hand refilled from the carried ammunition.
        if (_cheats.NoReload && !_cheats.InfiniteAmmo && InHand is { } reloaded)
            reloaded.Gun.Reload(Ammunition);

        // The order matters. SelectCategory reads the wheel pick that Pick stored, and
        // CycleWeapons queues the category pick. A cycle step in the same tick replaces both.
        _selector.SelectBinoculars(input);
        _selector.SelectCategory(input);
        _selector.CycleWeapons(input);
        _machine.Tick(input, clipEnded, onGround, locomotionAction);
    }

    /// <summary>Uses a medipack on the given health when the state machine allows it.</summary>
    public bool TryUseMedipack(HumanHealth health, float animationProgress = 1f)
    {
        ArgumentNullException.ThrowIfNull(health);
        return _machine.TryUseMedipack(health);
    }

    /// <summary>Tells the state machine whether the map computer is open.</summary>
    public void SetMapComputerOpen(bool open) => _machine.SetMapComputerOpen(open);

    /// <summary>
    /// Stops the weapons for the player's death and drops this tick's shots.
    /// </summary>
    public void StopForDeath()
    {
        _machine.StopForDeath();
        FiredThisTick = false;
        _shots.Clear();
        _m203Shots.Clear();
    }

    /// <summary>Refunds this tick's shot when the simulation rejected it: an
    /// M203 round goes back to the ammo pool, bullets back to the magazine.
    /// Returns false when there was nothing to refund.</summary>
    public bool RefundRejectedSimulationShot()
    {
        if (_m203Shots.Count > 0)
        {
            if (_m203Ammunition is not { } rejectedM203) return false;
            // With infinite ammo nothing was taken when the round fired, so nothing is given back.
            if (!_cheats.InfiniteAmmo) Ammunition.Add(rejectedM203.AmmoId, _m203Shots.Count);
            _m203Shots.Clear();
            FiredThisTick = false;
            // Only one shot is counted per tick, so the sequence steps back by one at most and
            // never goes below zero.
            if (ShotSequence > 0) ShotSequence--;
            return true;
        }

        // A refund only goes into a gun that draws from its magazine and has a clip count of zero
        // or more. Any other gun in hand gets nothing back.
        if (_shots.Count == 0 || InHand is not { Gun.DrawsFromMagazine: true, Gun.State.RoundsInClip: >= 0 } held)
            return false;
        // Each round emits BulletsPerRound projectiles, so the integer division turns projectiles
        // back into rounds. Eight pellets from an eight-pellet gun refund one round. The Math.Max
        // guards against a divide by zero when the count is 0.
        int pelletsPerRound = Math.Max(1, held.Weapon.BulletsPerRound), rounds = _shots.Count / pelletsPerRound;
        if (rounds <= 0) return false;
        held.Gun.State.RoundsInClip += rounds;
        _shots.Clear();
        FiredThisTick = false;
        if (ShotSequence > 0) ShotSequence--;
        return true;
    }

    /// <summary>
    /// Resolves this tick's fire: the M16A2's alternate fire launches an M203
    /// round, any other shot goes through the gun in hand and adds its recoil.
    /// </summary>
    public bool ResolveFire(Vector3d eye, Vector3f forward, Vector3f right, Vector3f up, float recoilScale = 1f)
    {
        // The projectile lists and flags are cleared before anything else. A refund or reader
        // later in the tick then only sees shots from this call, even when the method returns
        // early.
        _shots.Clear();
        _m203Shots.Clear();
        FiredThisTick = false;
        TriggerHeldThisTick = false;
        if (InHand is not { } carried) return false;
        if (_machine.WantAlternateFire && IsM16A2(carried.Weapon))
        {
            AmmoType? m203 = _m203Ammunition;
            if (m203 is null || !HasM203Round()) return false;
            // The round is taken before the projectile is spawned. A rejected shot is returned
            // through RefundRejectedSimulationShot.
            if (!_cheats.InfiniteAmmo) Ammunition.Take(m203.AmmoId, 1);
            // These defaults apply when the weapon's config lacks the matching tag. The velocity
            // tag is named in km/h.
            float velocity = 270, radius = 5, activateRadius = 1;
            var tag = carried.Weapon.RetailConfig;
            if (tag != null && WeaponConfigRegistry.TryGetRealTag(tag, "M203 - Muzzle velocity (km/h)", out float configuredVelocity)) velocity = configuredVelocity;
            if (tag != null && WeaponConfigRegistry.TryGetRealTag(tag, "M203 - Explosion radius (meters)", out float configuredRadius)) radius = configuredRadius;
            if (tag != null && WeaponConfigRegistry.TryGetRealTag(tag, "M203 - Activate radius (meters)", out float configuredActivation)) activateRadius = configuredActivation;
            // An empty model string in the config also falls back to the default model.
            string m203Model = tag != null && WeaponConfigRegistry.TryGetStringTag(tag, "M203 - Model", out string configuredModel) && configuredModel.Length > 0
                ? configuredModel : "108_05_1";
            _m203Shots.Add(new M203Projectile(eye, forward, velocity, radius, activateRadius, m203Model,
                    M203Physics.LaunchOrientation(forward)));
            FiredThisTick = true;
            ShotSequence++;
            return true;
        }
        carried.Gun.Tick(_machine.WantFire);
        float? throwSpeed = carried.Weapon.Category == WeaponCategory.Grenade &&
            _machine.ThrowReleased
            ? ChargedThrowSpeed(carried.Weapon.MuzzleVelocity, _machine.ThrowChargeTicks)
            : null;
        GunFireResult result = carried.Gun.Fire(_machine.WantFire, eye, forward, right, up, _random, throwSpeed);
        FiredThisTick = result.Fired;
        // The trigger counts as held only when the block is a real hold-off. Ready, a committed
        // fire frame and an empty gun do not count.
        TriggerHeldThisTick = _machine.WantFire && result.Block is not (GunFireBlock.Ready
            or GunFireBlock.FireFrameAlreadyCommitted or GunFireBlock.Empty);
        if (result.Fired && carried.Weapon.Category == WeaponCategory.ProximityMine)
            _machine.ClearPlacingFirePending();
        if (result.Fired)
        {
            ShotSequence++;
            _shots.AddRange(result.Projectiles);
        }
        // Recoil still decays each call when nothing fires. A pitch of 1.0 becomes 0.9, then 0.81,
        // because the damping multiplies the running value.
        if (_cheats.NoRecoil) recoilScale = 0;
        RecoilPitch = (result.RecoilX * recoilScale + RecoilPitch) * RecoilDamping;
        RecoilYaw = (result.RecoilZ * recoilScale + RecoilYaw) * RecoilDamping;
        return result.Fired;
    }

    /// <summary>How many ticks the current throw has been charged.</summary>
    public int ThrowChargeTicks => _machine.ThrowChargeTicks;
    /// <summary>Whether a throw is being charged and not yet released.</summary>
    public bool IsChargingThrow => State is HumanWeaponState.Throwing && !_machine.ThrowReleased;

    /// <summary>The throw speed for a charge: the charge ticks are clamped to 3–60 and
    /// blended between <see cref="MinimumThrowShare"/> and <see cref="MaximumThrowShare"/>
    /// of the muzzle velocity.</summary>
    public static float ChargedThrowSpeed(float muzzleVelocity, int chargeTicks)
    {
        // The charge is clamped to 3–60 ticks, so a zero, negative or very long charge still gives
        // a finite speed inside the two shares.
        float chargeTime = Math.Clamp(chargeTicks, 3, 60);
        float actual = MathF.Pow(chargeTime * 50f, 0.7f) + chargeTime * 0.1f;
        // carryMinimum is the value of actual at 3 ticks (3 × 50 = 150, plus 3 × 0.1), so the
        // shortest charge gives a blend of exactly 0.
        float carryMinimum = MathF.Pow(150f, 0.7f) + 0.3f;
        // carryMaximum is the value of actual at 60 ticks (60 × 50 = 3000, plus 60 × 0.1), so the
        // longest charge gives a blend of exactly 1.
        float carryMaximum = MathF.Pow(3000f, 0.7f) + 6f;
        float blend = (actual - carryMinimum) / (carryMaximum - carryMinimum);
        // The result runs from 0.45 to 1.8 times the muzzle velocity. With a muzzle velocity of
        // 20, 3 ticks gives 9 and 60 ticks gives 36. The curve is not linear because of the 0.7
        // power.
        return muzzleVelocity * (MinimumThrowShare + (MaximumThrowShare - MinimumThrowShare) * blend);
    }
    /// <summary>True once the current weapon action has completed.</summary>
    public bool ActionCompleted => _machine.ActionComplete;

    /// <summary>Whether the M203 grenade launcher may fire this round — its
    /// ammo type is set and the player holds at least one round of it, or
    /// infinite ammo is on.</summary>
    internal bool HasM203Round() =>
        _m203Ammunition is not null && (_cheats.InfiniteAmmo || Ammunition.Count(_m203Ammunition.AmmoId) > 0);

    internal static bool IsM16A2(GarnoVik.Game.Weapons.WeaponType weapon) =>
        string.Equals(weapon.ScriptId, M16A2WeaponScriptId, StringComparison.Ordinal);

}

internal sealed class PlayerWeaponSelector
{
    private readonly List<CarriedWeapon> _carried;
    // The next member of the current roster category to try.
    private int _memberIndex;
    private bool _wheelBinoculars;
    private bool _binocularTogglePending, _binocularOpenPending;
    private readonly List<int> _cycle = [];
    private readonly List<HumanPlayerWeaponCategory> _categories = [];
    private int _categoryIndex = -1;
    // The weapon cycle cursor: seeded at -1, so the first ever advance picks
    // the start of the cycle.
    private int _cycleIndex = -1;
    // -1 = no pick queued.
    private int _pendingWeaponId = -1;
    // -1 = nothing in the hand yet.
    private int _heldIndex = -1;
    private int _categoryPick = -1, _wheelPick = -1, _lastNonBinocularWeaponId = -1;

    internal PlayerWeaponSelector(List<CarriedWeapon> carried, IReadOnlyList<int> weaponCycle)
    {
        _carried = carried;
        _cycle.AddRange(weaponCycle);
    }

    internal int PendingWeaponId => _pendingWeaponId;
    internal CarriedWeapon? InHand => _heldIndex >= 0 ? _carried[_heldIndex] : null;

    internal void UseCategories(IReadOnlyList<HumanPlayerWeaponCategory> categories)
    {
        _categories.Clear();
        _categories.AddRange(categories);
    }

    internal void EnsureCycleContains(int weaponId)
    {
        if (!_cycle.Contains(weaponId)) _cycle.Add(weaponId);
    }

    internal bool ConsumeBinocularToggle()
    {
        // The toggle is held until the binocular is actually in hand. A press made while it is
        // still being drawn is not lost.
        if (!((_binocularTogglePending || _binocularOpenPending) &&
            InHand is { } held && held.Weapon.Category == WeaponCategory.Binocular))
            return false;
        _binocularTogglePending = _binocularOpenPending = false;
        return true;
    }

    internal void SelectCategory(PlayerInputState input)
    {
        // A wheel pick from Pick is carried into this tick's category pick and then cleared, so it
        // is used at most once.
        _categoryPick = _wheelPick; _wheelPick = -1;
        if (_categories.Count == 0) return;
        int category = -1;
        // When several category hotkeys rise in one tick, the highest index wins.
        for (int index = 0; index < 9; index++)
        {
            var slot = (PlayerInputSlot)((int)PlayerInputSlot.WeaponCategory1 + index);
            if (input.IsRisingEdge(slot)) category = index;
        }
        if (category < 0 || category >= _categories.Count) return; // invalid hotkey does nothing
        // Pressing the same category again carries on from the next member. Switching category
        // starts again at the first member.
        if (category != _categoryIndex) _memberIndex = 0;
        var roster = _categories[category];
        if (roster.Count == 0) { _categoryIndex = category; return; }
        // Members that are not carried are skipped. The loop stops after one full pass, so a
        // category with nothing carried leaves the earlier pick in place.
        for (int tried = 0; tried < roster.Count; tried++)
        {
            int id = roster.WeaponIds[_memberIndex];
            _memberIndex = ++_memberIndex >= roster.Count ? 0 : _memberIndex;
            if (IndexOf(id) < 0) continue;
            _categoryPick = id;
            int cycle = _cycle.IndexOf(id);
            // The cycle cursor follows the pick only when the weapon is in the cycle, so later
            // next and previous steps move on from it.
            if (cycle < 0) break;
            _cycleIndex = cycle;
            break;
        }
        _categoryIndex = category;
    }

    internal void Pick(int weaponId)
    {
        int carried = IndexOf(weaponId);
        // Asking for the weapon already in hand, or one not carried, does nothing.
        if (carried < 0 || InHand is { Weapon.WeaponId: var held } && held == weaponId) return;
        // A binocular is not queued here. It is handed to SelectBinoculars on the next tick as if
        // its key had been pressed.
        if (_carried[carried].Weapon.Category == WeaponCategory.Binocular) { _wheelBinoculars = true; return; }
        _wheelPick = weaponId;
        int cycle = _cycle.IndexOf(weaponId);
        if (cycle >= 0) _cycleIndex = cycle;
    }

    internal void SelectBinoculars(PlayerInputState input)
    {
        bool wheel = _wheelBinoculars; _wheelBinoculars = false;
        if (!input.IsRisingEdge(PlayerInputSlot.Binoculars) && !wheel) return;
        int binocular = _carried.FindIndex(carried => carried.Weapon.Category == WeaponCategory.Binocular);
        if (binocular < 0) return;
        if (_heldIndex == binocular)
        {
            // A held binocular closes and restores the remembered weapon,
            // or the first non-binocular if none was used.
            _binocularTogglePending = true; _binocularOpenPending = false;
            // _pendingWeaponId briefly holds a carried index here and is turned back into a weapon
            // id below. It stays -1 when only the binocular is carried.
            _pendingWeaponId = IndexOf(_lastNonBinocularWeaponId);
            if (_pendingWeaponId < 0)
                _pendingWeaponId = _carried.FindIndex(carried => carried.Weapon.Category != WeaponCategory.Binocular);
            if (_pendingWeaponId >= 0) _pendingWeaponId = _carried[_pendingWeaponId].Weapon.WeaponId;
        }
        else
        {
            _binocularTogglePending = false; _binocularOpenPending = true;
            _pendingWeaponId = _carried[binocular].Weapon.WeaponId;
        }
    }

    internal void CycleWeapons(PlayerInputState input)
    {
        // Next/previous weapon keys advance the cycle; the very first pass
        // advances to the start of the cycle when the hand is empty and nothing is picked.
        int step = 0;
        if ((_cycleIndex == -1 && _categoryPick == -1 && _pendingWeaponId == -1 && InHand is null)
            || input.IsRisingEdge(PlayerInputSlot.NextWeapon)) step = 1;
        // When next and previous rise together, previous wins.
        if (input.IsRisingEdge(PlayerInputSlot.PreviousWeapon)) step = -1;
        int current = InHand?.Weapon.WeaponId ?? -1;  // -1 = nothing in hand
        if (step == 0 || _cycle.Count == 0)
        {
            // A category pick set this tick queues its weapon.
            if (_categoryPick != -1 && _categoryPick != current && IndexOf(_categoryPick) >= 0)
                _pendingWeaponId = _categoryPick;
            return;
        }
        // The loop makes at most one pass over the cycle, so a cycle with no carried weapons
        // cannot spin forever.
        for (int tried = _cycle.Count; tried > 0; tried--)
        {
            _cycleIndex += step;
            // Past either end just wraps back.
            if (_cycleIndex >= _cycle.Count) _cycleIndex = 0;
            else if (_cycleIndex < 0) _cycleIndex = _cycle.Count - 1;
            int weaponId = _cycle[_cycleIndex];
            if (IndexOf(weaponId) < 0) continue;
            // Landing on the weapon already in hand queues nothing. The cursor still moves, so the
            // next step carries on from it.
            if (weaponId != current)
            {
                _pendingWeaponId = weaponId;
                SetBinocularOpenPending(weaponId);
            }
            return;
        }
    }

    /// <summary>Advances to the next carried weapon in the cycle, skipping the
    /// weapon already in hand. False when there is no eligible weapon to offer.</summary>
    internal bool SelectNextCarried()
    {
        if (_cycle.Count == 0) return false;
        int current = InHand?.Weapon.WeaponId ?? -1;
        for (int tried = _cycle.Count; tried > 0; tried--)
        {
            _cycleIndex++;
            // Unlike CycleWeapons, this skips the weapon in hand and keeps looking, and it does
            // not touch the binocular open flag.
            if (_cycleIndex >= _cycle.Count) _cycleIndex = 0;  // same wrap as CycleWeapons
            int weaponId = _cycle[_cycleIndex];
            if (IndexOf(weaponId) < 0 || weaponId == current) continue;
            _pendingWeaponId = weaponId; return true;
        }
        return false;
    }

    internal void SetBinocularOpenPending(int weaponId)
    {
        // Only a carried binocular sets the flag. Any other weapon clears it.
        _binocularOpenPending = IndexOf(weaponId) >= 0 && _carried[IndexOf(weaponId)].Weapon.Category == WeaponCategory.Binocular;
    }

    // Moves the pending weapon into the hand, remembering the last
    // non-binocular weapon held.
    internal void SwapToPending()
    {
        // An unknown pending id leaves the hand unchanged but still clears the queue.
        int carried = IndexOf(_pendingWeaponId);
        if (carried >= 0)
        {
            // The weapon being put away is remembered only when it is not a binocular, so closing
            // the binocular can go back to it.
            if (InHand is { Weapon.Category: not WeaponCategory.Binocular } prior)
                _lastNonBinocularWeaponId = prior.Weapon.WeaponId;
            _heldIndex = carried;
        }
        _pendingWeaponId = -1;
    }

    internal int IndexOf(int weaponId)
    {
        for (int index = 0; index < _carried.Count; index++) if (_carried[index].Weapon.WeaponId == weaponId) return index;
        return -1;
    }
}
