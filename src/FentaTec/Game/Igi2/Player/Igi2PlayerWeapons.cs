using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// A human's weapon inventory and one-shot fire dispatch
/// (<c>IGHUMAN.CC:21913</c>).
/// </summary>
/// <remarks>
/// <para>
/// The inventory half is the player's own weapon inventory, so a round count cannot
/// leak into another instance.
/// </para>
/// <para>
/// The fire half is <c>CHumanObj::FireWeapon</c>, run through the weapon firing
/// pipeline this class owns.
/// </para>
/// </remarks>
/// <param name="inventory">The player's own weapon inventory.</param>
/// <param name="taskTypes">The weapon task types, for resolving the active weapon's zoom overlay.</param>
/// <param name="clips">The player rig's animation clips, or null before the asset resolves, for each weapon's body clips.</param>
public sealed class Igi2PlayerWeapons(Igi2Inventory inventory, Igi2FireTaskTypes taskTypes, Igi2AnimationLibrary clips) : IIgi2PlayerWeaponControl, IIgi2HumanWeapon
{
    /// <summary>Each weapon's rig body clips, keyed by weapon type and rig.</summary>
    private readonly Dictionary<(Igi2WeaponTypeTask Type, Igi2BoneHierarchy Rig), Igi2AnimationClip[]?> _bodyClips = [];

    /// <summary>The rig-independent knife body cycle.</summary>
    private readonly Igi2KnifeClipCycle _knifeClips = new();

    /// <summary>
    /// The fire tasks' held passes and the round-consuming fire pipeline
    /// (<c>CWeaponPtr::FirePrimary</c>), wired to this inventory's rounds
    /// and the fire tables the templates were built from.
    /// </summary>
    private readonly Igi2WeaponFiring _firing = new(inventory, inventory.Tables, taskTypes, Igi2FireHandlers.Create(inventory.Tables));
    /// <summary>The player's weapon inventory.</summary>
    public Igi2Inventory Inventory
    {
        // The inventory is the one passed in, not a copy, so changes made here are seen by whoever
        // else holds it.
        get { return inventory; }
    }

    /// <summary>The active weapon's fire tasks.</summary>
    public Igi2WeaponFiring Firing
    {
        get { return _firing; }
    }

    /// <summary>The engine's weapon effect surface, <see cref="Firing"/>'s one-to-one binding.</summary>
    public IIgi2WeaponEffects? Effects
    {
        get { return _firing.Effects; }
        set { _firing.Effects = value; }
    }

    /// <summary>The body-impact side of <see cref="Effects"/>.</summary>
    public IIgi2GunShotEffects? ImpactEffects
    {
        get { return _firing.ImpactEffects; }
        set { _firing.ImpactEffects = value; }
    }

    /// <summary>The world's line query, for the gun shot's projectile search.</summary>
    public IIgi2GunShotWorld? World
    {
        get { return _firing.World; }
        set { _firing.World = value; }
    }

    /// <summary>
    /// One gun shot (<c>CWeaponPtr::GunShot</c>): the projectile search,
    /// the body damage and the bullet trace, through <see cref="Firing"/>'s
    /// <see cref="IIgi2GunShotWorld"/>.
    /// </summary>
    public void RunGunShot()
    {
        _firing.RunGunShot();
    }

    /// <summary>The active weapon's create-category, or null with no weapon held.</summary>
    public int? ActiveCategory
    {
        get { return Held?.WeaponCategory; }
    }

    /// <summary>Whether a weapon is held.</summary>
    public bool IsHolding
    {
        get { return Held is not null; }
    }

    /// <summary>
    /// Whether the held weapon's zoom task is installed (its second fire-task slot,
    /// <c>CWeaponTypePtr::IsZoomFireModeInstalled</c>).
    /// </summary>
    public bool ActiveIsZoom
    {
        // The zoom task is recognised only in the second fire-task slot, slot 1.
        get { return Held is { } held && held.FireTaskType(1) == taskTypes.Zoom; }
    }

    /// <summary>
    /// Whether the held weapon's primary fire is a missile launcher: a gun task
    /// whose projectile task type is the missile type.
    /// </summary>
    public bool ActiveIsMissileLauncher
    {
        // All three must hold: a gun task in slot 0, a gun task object there, and that gun's
        // projectile type equal to the missile type.
        get { return Held is { } held && held.FireTaskType(0) == taskTypes.Gun && held.FireType(0) is Igi2GunTask gun && gun.ProjectileTaskType == taskTypes.Missile; }
    }

    /// <summary>The summed movement slow-down weight, 0 unarmed with no hand template.</summary>
    public float SummedMovementSlowDown => inventory.SummedMovementSlowDown;

    /// <summary>The active weapon's precision values (<c>CWeaponPtr::InitPrecision</c>), or null unarmed.</summary>
    public Igi2WeaponPrecision? ActivePrecision
    {
        get
        {
            if (Held is not { } held)
            {
                return null;
            }

            // A new precision value is built on each read from the held weapon's current fields.
            return new Igi2WeaponPrecision(
                held.StandingPrecisionDegrees,
                held.RunningPrecisionDegrees,
                held.WalkingPrecisionDegrees,
                held.CrouchingPrecisionDegrees,
                held.CrouchWalkingPrecisionDegrees,
                held.LyingFlatPrecisionDegrees,
                held.CrawlingPrecisionDegrees,
                held.JumpingPrecisionModifier,
                held.TurningPrecisionModifier);
        }
    }

    /// <summary>
    /// Whether the active weapon's zoom overlay is installed
    /// (<c>CHumanObj::IsWeaponZoomFireModeActive</c>). False when no weapon
    /// is held, the overlay is off, or the held weapon has no zoom task.
    /// </summary>
    public bool IsZoomFireModeActive
    {
        // Both conditions are needed: an overlay left running after switching to a weapon without
        // zoom in slot 1 still reads false.
        get { return _firing.OverlayStatus != Igi2WeaponOverlayStatus.None && Held is { } held && held.FireTaskType(1) == taskTypes.Zoom; }
    }

    /// <summary>
    /// The active weapon's zoom scope the overlay zooms (<c>CWeaponTypePtr::
    /// ZoomUpdateTask</c>), or null.
    /// </summary>
    public Igi2ZoomTask? ActiveScope
    {
        get
        {
            if (_firing.OverlayStatus == Igi2WeaponOverlayStatus.None || Held is not { } held)
            {
                return null;
            }

            // Unlike IsZoomFireModeActive, both fire-task slots are searched and slot 0 is tried
            // first.
            for (int slot = 0; slot < 2; slot++)
            {
                if (held.FireTaskType(slot) == taskTypes.Zoom && held.FireType(slot) is Igi2ZoomTask zoomTask)
                {
                    return zoomTask;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The held weapon's type task, null unarmed.
    /// </summary>
    private Igi2WeaponTypeTask? Held
    {
        get { return inventory.Current?.WeaponType; }
    }

    /// <summary>
    /// The held weapon's body clips, built for <paramref name="rig"/> on first use.
    /// </summary>
    /// <param name="rig">The rig whose bone count clips must match.</param>
    /// <returns>The weapon's clips, or null unarmed or with no library.</returns>
    public IReadOnlyList<Igi2AnimationClip>? BodyClips(Igi2BoneHierarchy rig)
    {
        // A null library is handled at run time, so clips can be null here.
        if (Held is not { } held || rig is null || clips is null)
        {
            return null;
        }

        // Clips are cached per weapon type and rig pair, so one weapon seen on two rigs builds two
        // tables.
        if (!_bodyClips.TryGetValue((held, rig), out Igi2AnimationClip[]? built))
        {
            built = Igi2WeaponTypeAnims.BuildTable(clips, rig, held.WeaponAnimationName, (Igi2WeaponAnimFamily)held.WeaponType);
            // A null result is cached too, so a weapon with no matching clips is not rebuilt on
            // every call.
            _bodyClips[(held, rig)] = built;
        }

        return built;
    }

    /// <summary>The engine's animation picker (<c>CWeaponTypePtr::GetAnim</c>), through the held weapon's type subclass.</summary>
    public Igi2WeaponAnim? GetAnim(Igi2WeaponAnimRequest request, Igi2BoneHierarchy rig, int fireType)
    {
        if (Held is not { } held)
        {
            // Unarmed returns the default value without consulting the knife cycle or clip
            // library.
            return default;
        }

        return Igi2WeaponTypeAnim.Get(held, request, rig, clips, BodyClips(rig), fireType, _knifeClips, RoundsCarried(fireType));
    }

    /// <summary>The player's grenade request surface, bound to the active drop rig.</summary>
    public IIgi2GrenadeWorld? Grenades
    {
        get { return _firing.Grenades; }
        set { _firing.Grenades = value; }
    }

    /// <summary>
    /// The rounds available to the held weapon's <paramref name="fireType"/>, or 0
    /// unarmed or for a fire type other than 0 or 1.
    /// </summary>
    private int RoundsCarried(int fireType)
    {
        // The unsigned compare rejects negative fire types along with 2 and above in one test, so
        // -1 gives 0.
        if ((uint)fireType >= 2u || inventory.Current is not { } current)
        {
            return 0;
        }

        return inventory.FireTypeRounds(current, fireType).Available;
    }

    /// <summary>Discards the whole slot array (<c>Igi2InventoryComponent::ClearAllWeapons</c>).</summary>
    public void ClearAllWeapons()
    {
        inventory.ClearAll();
    }

    /// <summary>One-shot form: the gun switch fires once per call.</summary>
    /// <param name="fireType">0 primary, 1 alternate.</param>
    public void Fire(int fireType)
    {
        _firing.Fire(fireType);
    }

    /// <summary>
    /// Zeroes the weapon delay, as when the player dives
    /// (<c>CHumanObj::HandleWaterEnter</c>).
    /// </summary>
    public void ClearDelay()
    {
        // Only the delay changes; rounds and the active weapon are unaffected.
        inventory.Delay = 0;
    }

    /// <summary>
    /// Holds <paramref name="owner"/> across the fire tasks' fire passes. The player's
    /// rounds must not judge themselves (<c>FirePrimary</c>'s exclude).
    /// </summary>
    /// <param name="owner">The player's weapon-owner data.</param>
    public void Bind(IIgi2WeaponOwner owner)
    {
        _firing.Owner = owner;
    }

    /// <summary>
    /// Runs the fire tasks' per-frame status refresh with the player's predicates.
    /// </summary>
    public void UpdateStatus()
    {
        _firing.UpdateStatus();
    }

    /// <summary>
    /// Runs the fire tasks' delayed passes now: the pending (disengage) pass, then
    /// the active (hold) pass (<c>CHumanObj::ReprocessHandItems</c>).
    /// </summary>
    public void RunDelayed()
    {
        _firing.RunDelayed();
    }

    /// <summary>
    /// The zoom journey: queues the active weapon's zoom while the level admits it
    /// or refocuses it in step with an overlay already running.
    /// </summary>
    /// <param name="zoomIn">True to zoom in, false to zoom out.</param>
    public void Zoom(bool zoomIn)
    {
        _firing.Zoom(zoomIn);
    }

    /// <summary>Prepares <paramref name="item"/>'s weapon for use (<c>Igi2InventoryComponent::ActivateWeaponItem</c>).</summary>
    /// <param name="item">The slot whose weapon to prepare.</param>
    /// <returns>True when the weapon was prepared, false when it was already active or out of play.</returns>
    public bool Activate(Igi2WeaponItem item)
    {
        return _firing.Activate(item);
    }

    /// <summary>
    /// Leaves the active weapon's zoom overlay: <c>CArmsAnimate::
    /// HandleAlternateFireOrObserveZoomMode</c>'s false branch behind
    /// <c>CHumanObj::LeaveZoomAlternateFireMode</c>.
    /// </summary>
    public void LeaveZoomAlternateFireMode()
    {
        // Nothing is changed unless the held weapon's slot-1 zoom overlay is active; an overlay on
        // a weapon without zoom is left alone.
        if (IsZoomFireModeActive)
        {
            _firing.SetOverlayStatus(Igi2WeaponOverlayStatus.None);
        }
    }

    /// <summary>
    /// The weapon sound slot's stop at weapon removal. The sound itself stays
    /// stubbed, so teardown has nothing to stop here.
    /// </summary>
    public void StopSoundSlot()
    {
    }

    /// <summary>
    /// Leaves the zoom overlay state directly (<c>CHumanObj::ReturnToNormalZoom</c>).
    /// </summary>
    public void ClearOverlay()
    {
        // Unlike LeaveZoomAlternateFireMode, this clears the overlay unconditionally, whatever
        // weapon is held.
        _firing.SetOverlayStatus(Igi2WeaponOverlayStatus.None);
    }

    /// <summary>Releases the triggers of each weapon type.</summary>
    public void ReleaseTriggers()
    {
        _firing.ReleaseTriggers();
    }
}
