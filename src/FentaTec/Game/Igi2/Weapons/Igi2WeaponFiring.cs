namespace FentaTec.Game.Igi2.Weapons;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.World;

/// <summary>
/// igi2.exe: the per-frame weapon-fire machine — igi2.cpp RunGunShot,
/// RunDelayedAction, UpdateFireStatus, Reload, ReleaseAutoFire, ReleaseTriggers,
/// ReleasePrimaryIfBusy, TakeKickback, SingleFire and SingleRelease, and the
/// IGI2WeaponTypeTask projectile creation.
///
/// The shooter's aim frame is the owner's gun position and orientation; the
/// bullet is traced into the shared <see cref="IIgi2GunShotWorld"/> when one
/// is set, and the muzzle flashes run after it.
/// </summary>
public sealed partial class Igi2WeaponFiring
{
    /// <summary>The shot sound slot.</summary>
    public const int FireSoundSlot = 0;

    /// <summary>igi2.cpp's fusing-sound slot: the pull-pin count-down.</summary>
    public const int FuseSoundSlot = 1;

    /// <summary>
    /// While a pin is pulled, the fuse tick sounds on every thirtieth tick.
    /// </summary>
    public const int FuseTickInterval = 30;

    /// <summary>The sound played on each fuse tick.</summary>
    public const string FuseTickSound = "grenade_tick";

    /// <summary>
    /// Index 0 is the primary fire type and index 1 the secondary; every loop and array here
    /// assumes exactly two.
    /// </summary>
    private readonly Igi2FireTypeState[] _fireTypes = [new(), new()];
    /// <summary>
    /// Set only for slot 0 by UpdateStatus, so RunDelayed can keep a burst going after the trigger
    /// has been let go.
    /// </summary>
    private readonly bool[] _completingBurst = [false, false];
    private readonly Igi2Inventory _inventory;
    private readonly Igi2WeaponTables _tables;
    private readonly Igi2FireTaskTypes _taskTypes;
    /// <summary>
    /// Maps a fire-type task to its handler; a handler that is null or lacks release support makes
    /// fire or release do nothing.
    /// </summary>
    private readonly Func<object, IIgi2FireHandler> _handlers;

    public Igi2WeaponFiring(
        Igi2Inventory inventory,
        Igi2WeaponTables tables,
        Igi2FireTaskTypes taskTypes,
        Func<object, IIgi2FireHandler> handlers)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(handlers);
        _inventory = inventory;
        _tables = tables;
        _taskTypes = taskTypes;
        _handlers = handlers;
    }

    public Igi2Inventory Inventory => _inventory;

    public IIgi2WeaponOwner? Owner { get; set; }

    public IIgi2WeaponEffects Effects { get; set; } = new Igi2NoWeaponEffects();

    public Igi2GunShot GunShot { get; } = new();

    /// <summary>
    /// igi2.cpp FireAccessories — the tracers' own clock, which runs whether or
    /// not a shot was sent.
    /// </summary>
    public Igi2MuzzleFlashes Flashes { get; } = new();

    public IIgi2GrenadeWorld Grenades { get; set; } = new Igi2NoGrenades();

    /// <summary>
    /// The projectile world the gunshot traces into.  Without one no bullet
    /// is traced.
    /// </summary>
    public IIgi2GunShotWorld? World { get; set; }

    /// <summary>The mine world a PlantMine resolves its center point against.</summary>
    public IIgi2MineWorld? Mines { get; set; }

    /// <summary>igi2.cpp MultiPlayer::m_LaserDesignator; see Igi2WeaponServices.</summary>
    public Igi2LaserDesignatorState? LaserDesignator { get; set; }

    public IIgi2GunShotEffects ImpactEffects { get; set; } = new Igi2NoGunShotEffects();

    /// <summary>
    /// igi2.cpp RunGunShot: the bullet travels first, then the tracers' clock
    /// runs.
    /// </summary>
    public void RunGunShot()
    {
        if (World is { } world)
        {
            // The owner may be null here; GunShot.Run receives it as given.
            GunShot.Run(Owner, HitProbability, world, ImpactEffects);
        }

        // The flashes run even without a world, so tracers keep fading after the last shot.
        Flashes.Run();
    }

    /// <summary>The hit probability handed to the gunshot.</summary>
    public float HitProbability { get; set; } = 1f;

    /// <summary>igi2.cpp AI::WeaponData::FireType</summary>
    public int FireType { get; set; }

    /// <summary>igi2.cpp WeaponData::IsUnlimitedAmmo</summary>
    public bool IsUnlimitedAmmo { get; set; }

    /// <summary>igi2.cpp AI::WeaponData::IsAutoFire</summary>
    public bool IsAutoFire { get; set; }

    /// <summary>igi2.cpp AI::WeaponData::AutoTimer</summary>
    public int AutoTimer { get; private set; }

    /// <summary>igi2.cpp AI::WeaponData::IsKickback</summary>
    public bool IsKickback { get; set; }

    /// <summary>igi2.cpp WeaponData::Kickback[0].AlphaValue</summary>
    public float AlphaKickback { get; private set; }

    /// <summary>igi2.cpp WeaponData::Kickback[1].GammaValue</summary>
    public float GammaKickback { get; private set; }

    /// <summary>igi2.cpp WeaponData::Kickback[1].DampingValue</summary>
    public float KickbackDamping { get; private set; }

    /// <summary>igi2.cpp WeaponData::CrosshairDampingValue</summary>
    public float CrossHairDamping { get; private set; }

    /// <summary>
    /// igi2.cpp IGI2WeaponTypeTask::CreateGunShot / CreateGrenade / the other
    /// projectile task types.  Gunshots, grenades, impact grenades and missiles
    /// go to their worlds; any other projectile task goes to the effects'
    /// CreateProjectile.
    /// </summary>
    public void CreateProjectile(in Igi2ProjectileLaunch launch, GameTask fireTypeParameters)
    {
        ArgumentNullException.ThrowIfNull(fireTypeParameters);

        // Comparisons go by task-type id, so custom types declared with the same name reach the
        // same branch.
        if (launch.ProjectileTaskType == _taskTypes.GunShot)
        {
            GunShot.CreateProjectile(in launch, Igi2GunShotParameters.Of(fireTypeParameters));
        }
        else if (launch.ProjectileTaskType == _taskTypes.Grenade)
        {
            Igi2GrenadeParameters parameters = Igi2GrenadeParameters.Of(fireTypeParameters);
            Igi2GrenadeThrow grenadeThrow = Igi2GrenadeThrow.Of(in launch, in parameters);
            Grenades.Launch(in grenadeThrow);
        }
        else if (launch.ProjectileTaskType == _taskTypes.ImpactGrenade)
        {
            Grenades.LaunchImpact(in launch, fireTypeParameters);
        }
        else if (launch.ProjectileTaskType == _taskTypes.Missile)
        {
            Grenades.LaunchMissile(in launch, fireTypeParameters);
        }
        else
        {
            Effects.CreateProjectile(in launch);
        }
    }

    public Igi2WeaponOverlayStatus OverlayStatus { get; private set; }

    public void SetOverlayStatus(Igi2WeaponOverlayStatus status)
    {
        // Only None tears down the zoom view and overlay; other statuses just record the new
        // value.
        if (status == Igi2WeaponOverlayStatus.None)
        {
            // igi2.cpp DisableZoomMode: the sniper scope's overlay entity goes.
            Owner?.ZoomView?.DisableZoomMode();
            Effects.RemoveOverlay();
        }

        OverlayStatus = status;
    }

    /// <summary>
    /// igi2.cpp IGI2Inventory::ActivateItem.  An inactive item is refused; the
    /// current weapon's overlay is cleared before the item is activated.
    /// </summary>
    public bool Activate(Igi2WeaponItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsActive)
        {
            return false;
        }

        // The old overlay is cleared before switching items, so a scope cannot stay over the new
        // weapon.
        if (_inventory.Current is not null)
        {
            SetOverlayStatus(Igi2WeaponOverlayStatus.None);
        }

        return _inventory.Activate(item);
    }

    internal void MarkOverlayStatus(Igi2WeaponOverlayStatus status) => OverlayStatus = status;

    /// <summary>
    /// igi2.cpp IGI2WeaponItem::ManualZoomOut / ManualZoomIn: routed by task
    /// type rather than by weapon type, so a custom weapon reaches whichever
    /// handler its fire-type task names.
    /// </summary>
    public void Zoom(bool zoomIn)
    {
        Igi2WeaponItem? item = _inventory.Current;
        if (item is null)
        {
            return;
        }

        // Both fire types can zoom, so a weapon with zoom handlers on both slots runs both in one
        // call.
        for (int i = 0; i < 2; i++)
        {
            if (item.WeaponType.FireTaskType(i) == Igi2WeaponConstants.NoTaskType)
            {
                continue;
            }

            GameTask? task = item.WeaponType.FireType(i);
            if (task is null || _handlers(task) is not IIgi2ZoomHandler zoom)
            {
                continue;
            }

            zoom.Zoom(new(this, Owner, zoomIn, task));
        }
    }

    public Igi2FireTypeState FireTypeState(int slot) => _fireTypes[slot];

    public bool IsCompletingBurst(int slot) => _completingBurst[slot];

    /// <summary>
    /// igi2.cpp Inventory::Fire (the public fire action behind FIRE_MSG).
    /// </summary>
    public void Fire(int fireType)
    {
        // Without a fire frame there is no muzzle position to encode, so nothing fires and nothing
        // changes.
        if (_inventory.Current is not { } item || Owner is not { HasFireFrame: true } owner)
        {
            return;
        }

        Igi2WeaponTypeTask weaponType = item.WeaponType;
        if (weaponType.FireTaskType(fireType) == Igi2WeaponConstants.NoTaskType)
        {
            return;
        }
        // An empty clip sets Empty even in the force-reload case, before SingleFire could check
        // the reserve.
        if (item.Loaded(fireType) == 0)
        {
            _inventory.Status = Igi2WeaponStatus.Empty;
            return;
        }

        Igi2FireTypeState state = _fireTypes[fireType];
        int count = weaponType.RoundsInSuccession(item.ActiveFireMode);
        if (count != 0)
        {
            // While a delay is pending only a Zoom task may go on. Single-shot modes, and fire
            // type 1 in any mode, fire once per trigger pull: IsFirstFire stays set until a
            // release clears the fire status.
            if ((_inventory.Delay != 0 && weaponType.FireTaskType(fireType) != _taskTypes.Zoom)
                || ((count == 1 || fireType == 1) && state.IsFirstFire))
            {
                return;
            }
            // Once the burst count is reached the trigger locks until it is released; for example
            // with count 3, the fourth call returns here.
            if (state.RoundsFired >= count)
            {
                state.IsFirstFire = false;
                _inventory.Status = Igi2WeaponStatus.Locked;
                return;
            }
        }

        if (!state.IsFireStatus)
        {
            // For a player's grenade the start tick is moved back by the time the grenade was
            // held, so the fuse time counts from the earlier hold.
            if (weaponType.WeaponType == Igi2WeaponConstants.WeaponTypeGrenade && owner.IsPlayer)
            {
                // igi2.cpp hardcodes [0], exactly as the source does: a pin
                // pulled on fire type 1 is charged from primary's release time.
                _fireTypes[0].FireStatusTick = owner.Ticks - owner.GrenadeHeldTime;
            }
            else
            {
                state.FireStatusTick = owner.Ticks;
            }
            state.IsFirstFire = true;
            state.IsFireStatus = true;
        }

        // Held time is cut to a byte, so it wraps after 255 ticks; a pin held 300 ticks reports
        // 44.
        byte heldTime = (byte)(owner.Ticks - state.FireStatusTick);
        SingleFire(Message(item.Number, fireType, heldTime, owner.GetFireFrame(true)));
    }

    /// <summary>
    /// igi2.cpp IGI2::RunDelayedAction — the per-tick part of the machine that
    /// does not depend on a fire message.
    /// </summary>
    public void RunDelayed()
    {
        if (_inventory.Current is null)
        {
            return;
        }

        if (_inventory.Delay != 0)
        {
            _inventory.Delay--;
        }

        // The fuse runs out while the grenade is still held. It fires, then is marked for release
        // at once, and the status is left at ExplodedInHand.
        if (_inventory.IsPinPulled && _inventory.Timer > 0)
        {
            _inventory.Timer--;
            if (_inventory.Timer == 0)
            {
                Fire(0);
                _fireTypes[0].IsReleaseFire = true;
                _inventory.Status = Igi2WeaponStatus.ExplodedInHand;
            }
            else if (_inventory.Timer % FuseTickInterval == 0)
            {
                Effects.PlaySound(FuseSoundSlot, FuseTickSound, false);
            }
        }

        bool fireCheck;
        if (IsAutoFire)
        {
            AutoTimer++;
            fireCheck = true;
        }
        else
        {
            AutoTimer = 0;
            // Without auto fire only a burst left unfinished at release keeps firing each tick.
            fireCheck = _completingBurst[FireType];
        }

        if (fireCheck && _inventory.Current is { } item && Owner is { } owner)
        {
            byte heldTime = (byte)(owner.Ticks - _fireTypes[FireType].FireStatusTick);
            // The message always says fire type 0, while the held time is read from slot
            // FireType's state.
            SingleFire(Message(item.Number, 0, heldTime, owner.GetFireFrame(true)));

            Igi2WeaponItem current = _inventory.Current;
            int type = FireType;
            // The auto or burst run stops when the clip is empty or the burst count is reached. A
            // count of 0 counts as reached at once, so that mode stops after one shot.
            if (current.Loaded(type) == 0
                || _fireTypes[type].RoundsFired >= current.WeaponType.RoundsInSuccession(current.ActiveFireMode))
            {
                IsAutoFire = false;
                _completingBurst[type] = false;
                _fireTypes[type].IsReleaseFire = true;
                _fireTypes[type].RoundsFired = 0;
            }
        }

        Effects.MaintainSoundSequence();

        // Delay only returns to Ready here, once the countdown above has reached 0.
        if (_inventory.Status == Igi2WeaponStatus.Delay && _inventory.Delay == 0)
        {
            _inventory.Status = Igi2WeaponStatus.Ready;
        }
    }

    /// <summary>igi2.cpp IGI2::UpdateFireStatus.</summary>
    public void UpdateStatus()
    {
        if (_inventory.Current is null || Owner is not { HasFireFrame: true } owner)
        {
            return;
        }

        for (int i = 0; i < 2; i++)
        {
            Igi2FireTypeState state = _fireTypes[i];
            if (!state.IsReleaseFire)
            {
                continue;
            }

            Igi2WeaponItem current = _inventory.Current;
            int count = current.WeaponType.RoundsInSuccession(current.ActiveFireMode);
            Igi2FireTypeRounds ammo = _inventory.FireTypeRounds(current, i);

            // An unfinished first burst whose weapon still has clip to give
            // carries on through the release.
            if (i == 0 && count > 1 && state.RoundsFired > 0
                && state.RoundsFired < count && count < ammo.RoundsPerClip)
            {
                _completingBurst[0] = true;
                state.IsReleaseFire = false;
                continue;
            }

            _completingBurst[i] = false;
            // Abs keeps the held time positive when a grenade's start tick was moved back or the
            // tick counter has wrapped.
            int heldTime = Math.Abs(owner.Ticks - state.FireStatusTick);
            Igi2FireFrame frame = owner.GetFireFrame(true);
            SingleRelease(new(
                current.Number,
                i,
                heldTime,
                frame.Position,
                Igi2Pose.Angles(frame.Orientation)));
            state.IsFireStatus = false;
            state.IsReleaseFire = false;
            state.RoundsFired = 0;
        }
    }

    /// <summary>
    /// igi2.cpp IGI2::Reload: every fire type is topped up from its own ammo
    /// type, cancelling any pending delay first.  Force-reload fire types are
    /// skipped.
    /// </summary>
    public void Reload()
    {
        if (_inventory.Current is not { } item)
        {
            return;
        }

        // Clearing the delay first lets a reload end a cooldown at once.
        _inventory.Delay = 0;
        Igi2WeaponTypeTask weaponType = item.WeaponType;
        for (int fireType = 0; fireType < 2; fireType++)
        {
            Igi2FireTypeAmmo ammo = weaponType.AmmoInfo(fireType, _tables);
            Igi2AmmoTypeTask? ammoType = ammo.AmmoType;
            if (ammoType is null)
            {
                continue;
            }

            Igi2AmmoItem? reserve = _inventory.FindAmmo(ammoType.AmmoId);
            int needed = ammo.RoundsPerClip - item.Loaded(fireType);
            // The burst count is reset even for fire types that skip loading below.
            _fireTypes[fireType].RoundsFired = 0;

            // Force-reload types draw straight from the reserve when fired, so nothing is loaded
            // into them here.
            if (weaponType.IsForceReload(fireType) || needed == 0)
            {
                continue;
            }

            if (weaponType.IsReloadRoundsIndividually(fireType))
            {
                needed = 1;
            }

            // Without an ammo record nothing is loaded.
            if (reserve is null)
            {
                continue;
            }

            if (!IsUnlimitedAmmo)
            {
                // Loads at most what the reserve holds; for example a 30-round clip with 10 loaded
                // and 5 in reserve ends with 15 loaded.
                if (needed > reserve.Count)
                {
                    needed = reserve.Count;
                }

                reserve.Spend(needed);
            }

            if (needed != 0)
            {
                item.SetLoaded(fireType, item.Loaded(fireType) + needed);
            }
        }

        // Only Empty changes; Locked, Delay and other statuses stay as they were after a reload.
        if (_inventory.Status == Igi2WeaponStatus.Empty)
        {
            _inventory.Status = Igi2WeaponStatus.Ready;
        }
    }

    /// <summary>igi2.cpp IGI2::ReleaseAutoFire.</summary>
    public void ReleaseAutoFire()
    {
        if (IsAutoFire)
        {
            IsAutoFire = false;
            _fireTypes[0].IsReleaseFire = true;
            _fireTypes[1].IsReleaseFire = true;
        }
    }

    /// <summary>igi2.cpp IGI2::ReleaseTriggers.</summary>
    public void ReleaseTriggers()
    {
        _fireTypes[0].IsReleaseFire = true;
        _fireTypes[1].IsReleaseFire = true;
        _inventory.Status = Igi2WeaponStatus.Ready;
    }

    /// <summary>igi2.cpp IGI2::ReleasePrimaryIfBusy.</summary>
    public void ReleasePrimaryIfBusy()
    {
        if (_inventory.Status != Igi2WeaponStatus.Ready)
        {
            _fireTypes[0].IsReleaseFire = true;
            _inventory.Status = Igi2WeaponStatus.Ready;
        }
    }

    /// <summary>igi2.cpp IGI2::TakeKickback.</summary>
    public void TakeKickback() => IsKickback = false;

    private void SingleFire(in Igi2FireMessage message)
    {
        int fireType = message.FireType;
        Igi2FireTypeState state = _fireTypes[fireType];
        // IsFirstFire is cleared even when the checks below return early.
        state.IsFirstFire = false;
        FireType = fireType;

        // IsAutoFire is set when the primary fire type of a weapon that fires
        // rounds in succession fires.
        if (_inventory.Current is { } active && fireType == 0
            && active.WeaponType.RoundsInSuccession(active.ActiveFireMode) > 1)
        {
            IsAutoFire = true;
        }

        // igi2.cpp searches the whole inventory, not just the equipped list:
        // a not-yet-deployable weapon in the inventory is still found, and
        // custom types reach down here.
        if (_inventory.WeaponByNumber(message.WeaponId) is not { } item)
        {
            return;
        }

        Igi2WeaponTypeTask weaponType = item.WeaponType;
        if (weaponType.FireTaskType(fireType) == Igi2WeaponConstants.NoTaskType
            || weaponType.FireType(fireType) is not { } task
            || _handlers(task) is not { } handler)
        {
            return;
        }

        state.LastStatusTick = Owner?.Ticks ?? 0;
        Igi2FireTypeAmmo ammo = weaponType.AmmoInfo(fireType, _tables);

        bool needsReload = weaponType.IsForceReload(fireType);
        Igi2AmmoItem? reserve = ammo.AmmoType is { } ammoType ? _inventory.FindAmmo(ammoType.AmmoId) : null;
        // A force-reload type checks the reserve; with no ammo type at all it can fire only when
        // it needs 0 rounds.
        bool canFire = needsReload
            ? (ammo.AmmoType is not null ? ammo.RoundsToFire <= (reserve?.Count ?? 0) : ammo.RoundsToFire == 0)
            : ammo.RoundsToFire <= item.Loaded(fireType);

        if (!canFire)
        {
            _inventory.Status = Igi2WeaponStatus.Empty;
            return;
        }
        // Fired during a delay, the call sets Delay and sends nothing, so RunDelayed can later put
        // the status back to Ready.
        if (_inventory.Delay != 0 && weaponType.FireTaskType(fireType) != _taskTypes.Zoom)
        {
            _inventory.Status = Igi2WeaponStatus.Delay;
            return;
        }

        Igi2FireRequest request = Request(item, fireType, message.HeldTime, Position(message.Position), message.Direction, task);
        Igi2FireResult result = handler.Fire(in request);

        int shotsFired = result.BulletsFired;
        _inventory.TotalBulletsFired += shotsFired;
        // A handler result with no shots and no delay leaves the delay and ammo alone, but the
        // status still becomes Fire.
        if (shotsFired != 0 || result.Delay != 0)
        {
            _inventory.Delay = result.Delay;
            if (needsReload)
            {
                if (reserve is not null)
                {
                    reserve.Spend(shotsFired);
                    CountShots(fireType, shotsFired);
                }
            }
            else
            {
                int loaded = item.Loaded(fireType) - shotsFired;
                // The loaded count is clamped at 0 if the handler reports more shots than the clip
                // held.
                item.SetLoaded(fireType, loaded <= 0 ? 0 : loaded);
                state.RoundsFired += shotsFired;
                CountShots(fireType, shotsFired);
            }
        }

        _inventory.Status = Igi2WeaponStatus.Fire;
        SetKickback(in result);
    }

    private void SingleRelease(in Igi2ReleaseMessage message)
    {
        int fireType = message.FireType;
        if (fireType == 0)
        {
            IsAutoFire = false;
        }
        FireType = fireType;

        // igi2.cpp GetItem(), whose GetInventoryItem is equipped-then-
        // unequipped: a detonator's release reaches the owner's not-yet-
        // deployable item exactly as its fire does.
        if (_inventory.WeaponByNumber(message.WeaponId) is not { } item)
        {
            return;
        }

        Igi2WeaponTypeTask weaponType = item.WeaponType;

        // The release handler comes straight off the weapon's fire-type task.
        if (weaponType.FireTaskType(fireType) == Igi2WeaponConstants.NoTaskType
            || weaponType.FireType(fireType) is not { } task
            || _handlers(task) is not { HasRelease: true } handler
            || _inventory.Current is null)
        {
            return;
        }

        Igi2FireResult result = handler.Release(
            Request(item, fireType, message.HeldTime, message.Position, message.Direction, task));
        int shotsFired = result.BulletsFired;
        if (shotsFired != 0)
        {
            _inventory.Delay = result.Delay;
            if (weaponType.IsForceReload(fireType))
            {
                // DestroyForceReloadableRounds: the detonation spends the
                // reload-type round the item is now defined against.
                Igi2FireTypeRounds shot = _inventory.FireTypeRounds(_inventory.Current, fireType);
                if (shot.AmmoType is { } ammoType)
                {
                    _inventory.FindAmmo(ammoType.AmmoId)?.Spend(shotsFired);
                }
            }
            else
            {
                // igi2.cpp spends twice on the ordinary path: the same count
                // is subtracted for the handler's own DestroyLoadedRounds and
                // again for ReleaseTriggers' account of it.
                int loaded = item.Loaded(fireType) - shotsFired - shotsFired;
                item.SetLoaded(fireType, loaded <= 0 ? 0 : loaded);
                _fireTypes[fireType].RoundsFired += shotsFired;
            }
        }

        _inventory.Status = Igi2WeaponStatus.Ready;
    }

    private void SetKickback(in Igi2FireResult result)
    {
        AlphaKickback = result.AlphaKickback;
        KickbackDamping = result.KickbackDamping;
        GammaKickback = result.GammaKickback;
        CrossHairDamping = result.CrossHairDamping;
        // Damping alone does not set kickback; only a non-zero alpha or gamma does.
        IsKickback = result.AlphaKickback != 0
            || result.GammaKickback != 0;
    }

    private void CountShots(int fireType, int shots)
    {
        if (Owner is not { } owner)
        {
            return;
        }

        Igi2WeaponItem? current = _inventory.Current;
        if (current is null)
        {
            return;
        }

        Igi2AmmoTypeTask? ammoType = _inventory.FireTypeRounds(current, fireType).AmmoType;
        int kind = current.WeaponType.WeaponType;
        // Only weapon types 0 to 2 (gun, pistol, shotgun) with scored ammo count toward accuracy.
        if (ammoType is { UsedForAccuracyScore: true }
            && kind is >= 0 and <= Igi2WeaponConstants.WeaponTypeShotgun)
        {
            owner.CountShots(shots);
        }
    }

    private Igi2FireRequest Request(
        Igi2WeaponItem item,
        int fireType,
        int heldTime,
        Vector3d position,
        (float Alpha, float Beta, float Gamma) direction,
        object parameters)
    {
        return new Igi2FireRequest(
            this,
            Owner,
            position,
            EngineEuler.Rotation(direction.Alpha, direction.Beta, direction.Gamma),
            Owner?.AccumulatedSpeed ?? default,
            heldTime,
            parameters,
            item.WeaponType,
            _fireTypes[fireType].RoundsFired);
    }

    private static Igi2FireMessage Message(int weaponId, int fireType, byte heldTime, in Igi2FireFrame frame)
    {
        // Engine units become centimetres: units / 4096 * 100 in single precision, so 4096 units
        // gives 100 cm. The message therefore carries whole centimetres.
        static int centimetres(double units) =>
            X87Single.ToInt32((X87Single)units * (X87Single)0.000244140625 * (X87Single)100d);

        return new(
            (byte)weaponId,
            (byte)fireType,
            heldTime,
            (centimetres(frame.Position.X), centimetres(frame.Position.Y), centimetres(frame.Position.Z)),
            Igi2Pose.Angles(frame.Orientation));
    }

    private static Vector3d Position((int X, int Y, int Z) centimetres)
    {
        // Undoes the centimetre step above: 100 cm gives 4096 units. Positions come back rounded
        // to whole centimetres, not to the exact muzzle point.
        static double units(int cm) => ((X87Single)(double)cm * (X87Single)0.01 * (X87Single)4096d).Value;

        return new(units(centimetres.X), units(centimetres.Y), units(centimetres.Z));
    }
}
