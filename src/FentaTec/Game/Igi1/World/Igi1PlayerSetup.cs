/*
 * Builds and wires the human player rigs for a mission, along with any extra humans that join the
 * same level. Begin stores the loaded mission, level, solids and mission text, takes the mission's
 * weapon and ammunition tables, and builds the main rig with its world callbacks and pickups. The
 * later calls Configure, UseViewRig, CarryDeclaredLoadout, ConnectSoldiers, Stand and ArmVehicles
 * work on that rig through Candidate, so they need Begin to have run first. Configure, UseViewRig
 * and ConnectSoldiers also keep the tuning, view rig and deflection callback, and BeginExtra
 * reuses them when it builds another rig. Restock, Give, Arm and Kit move weapon kits between rigs
 * through Hand and FillTo.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using System.Linq;
using LevelTask = FentaTec.Engine.Tasks.LevelTask;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// IGI 1 human bring-up: wires the player rig (world, pickups, carried kit, health,
/// hearing, shooting) for the mission.
/// </summary>
public sealed partial class Igi1PlayerSetup : IPlayerBringUp
{
    private MissionWorld _mission;
    private Igi1PlayerHarm _harm;
    private Igi1MissionAudio _audio;
    private Igi1HumanSounds _sounds;
    private Igi1PlayerAnimations _animations;
    private IPlayerSetupHost _host;

    public Igi1PlayerSetup(MissionWorld mission, Igi1PlayerHarm harm, Igi1MissionAudio audio, Igi1HumanSounds sounds, Igi1PlayerAnimations animations, IPlayerSetupHost host)
    {
        _mission = mission;
        _harm = harm;
        _audio = audio;
        _sounds = sounds;
        _animations = animations;
        _host = host;
    }

    public BoneAnimationSet? BodyAnimations => _animations.Body;

    /// <summary>
    /// Null until Begin copies the mission's weapon table; Give, Restock and Arm do nothing without
    /// it.
    /// </summary>
    public WeaponTypeRegistry? Weapons { get; private set; }

    public AmmoTypeRegistry? Ammunition { get; private set; }

    /// <summary>
    /// The main rig built by Begin. Members that dereference it with the null-forgiving operator
    /// assume Begin has already run.
    /// </summary>
    public PlayerCamera? Candidate { get; private set; }

    private const string AmmoPickupMessage = "PICKEDUPAMMO";

    private const string AmmoPickupPortrait = "ammo.spr";

    /// <summary>
    /// The tuning that Configure read, kept so BeginExtra can tune extras the same way. It stays
    /// null if Configure never ran or the read failed.
    /// </summary>
    private HumanPlayerConfig? _config;

    /// <summary>
    /// Kept by ConnectSoldiers so that extras built later share the same deflection handler.
    /// BeginExtra falls back to a no-op when it is unset.
    /// </summary>
    private Action<Vector3d>? _deflected;

    private BoneAnimationSet? _viewRig;

    /// <summary>
    /// The arguments of the last Begin call. BeginExtra(), LevelSpawn and Restock read the level
    /// and solids from it; it is null before Begin.
    /// </summary>
    private (LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText)? _bringUp;

    /// <summary>
    /// Returns null before Begin; otherwise it builds an extra rig on the same mission, level,
    /// solids and text.
    /// </summary>
    public (PlayerCamera Rig, HumanHealth Health)? BeginExtra()
    {
        if (!_bringUp.HasValue)
            return null;

        var (loaded, level, solids, missionText) = _bringUp.Value;
        return BeginExtra(loaded, level, solids, missionText);
    }

    /// <summary>
    /// Null before Begin, or when the level declares no gameplay spawn.
    /// </summary>
    public PlayerSpawnPoint? LevelSpawn()
    {
        if (_bringUp.HasValue)
        {
            var (_, level, _, _) = _bringUp.Value;
            if (PlayerSpawn.TryFindGameplay(level, out var spawn))
                return spawn;
        }

        return null;
    }

    void IPlayerBringUp.Begin(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText)
        => Begin(loaded, levelRoot, solids, missionText);

    /// <summary>
    /// Makes the mission's player: the rig stands on the level's solids, terrain and ladders, takes the
    /// mission's weapon and ammunition tables, has its projectiles, interactions and pickups wired, and
    /// announces its pickups through the mission's text. The mission state is kept, so extras made later
    /// join the same level.
    /// </summary>
    public void Begin(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(missionText);
        // Stored before the rig is built, so later extras and restocks use this same level and
        // solids.
        _bringUp = (loaded, levelRoot, solids, missionText);
        Weapons = _mission.WeaponTypes;
        Ammunition = _mission.AmmoTypes;
        // A missing scene gives an empty ladder list, so the rig still gets a world made from
        // solids and terrain alone.
        var candidate = Igi1PlayerRig.Build(Igi1PlayerWorld.Of(solids, _host.Terrain, _host.Scene?.Ladders ?? []), _animations.Body, _host.Logger);
        WirePlayer(candidate, loaded);
        WirePickups(candidate, missionText);
        // A gun dropped or thrown in play is shown where it lies, and hidden when the level takes it back.
        if (_mission.GunPickups is { } lying)
        {
            // Each dropped gun is handed to the host along with the loaded mission, so the host
            // can show its model.
            lying.Spawned += pickup => _host.WeaponDropped(loaded, pickup);
            lying.Removed += _host.WeaponRemoved;
        }
        // Assigned last, so Candidate stays null if any of the wiring above throws.
        Candidate = candidate;
    }

    public void ArmVehicles(LoadedMission loaded, LevelTask levelRoot) => ArmVehicles(loaded, levelRoot, Weapons!, Candidate!);

    public void Configure() => Configure(Candidate!);

    /// <summary>
    /// Returns false and changes nothing when the animations have no view rig. Otherwise the rig is
    /// kept so that BeginExtra gives extras the same one.
    /// </summary>
    public bool UseViewRig()
    {
        var rig = _animations.ViewRig;
        if (rig is null)
            return false;

        _viewRig = rig;
        Candidate!.UseViewRig(rig);
        return true;
    }

    /// <summary>
    /// The return value says whether the level declared a loadout. carried is Carry's result, which
    /// is false when the rig has no view or the loadout lists no weapons.
    /// </summary>
    public bool CarryDeclaredLoadout(LevelTask levelRoot, out bool carried)
    {
        carried = false;
        if (!PlayerLoadout.TryRead(levelRoot, out var loadout) || loadout is null)
            return false;

        _host.Logger.Information("Player", $"Carrying {loadout}.");
        carried = Carry(Candidate!, loadout, Weapons!, Ammunition!);
        return true;
    }

    public void ConnectSoldiers(Action<Vector3d> deflected)
    {
        // Stored even when the mission has no soldier presenter, so extras still get it.
        _deflected = deflected;
        if (_mission.SoldierPresenter is { } guards)
            ConnectSoldiers(Candidate!, guards, deflected, soldiersThrowHere: true);
    }

    /// <summary>
    /// A gameplay spawn declared in the level comes first. Without one, the opening position and
    /// yaw are used; with neither, the rig is not placed and false is returned.
    /// </summary>
    public bool Stand(LevelTask levelRoot, IGroundHeightField? ground, ObjectCollisionIndex solids, Vector3d? opening, float openingYaw, out PlayerSpawnPoint spawn)
    {
        ArgumentNullException.ThrowIfNull(solids);

        bool standing;
        if (PlayerSpawn.TryFindGameplay(levelRoot, out spawn))
            standing = Candidate!.PlaceAt(ground, spawn, solids.PlayerRegistrationCaster());
        else if (opening is Vector3d o)
            standing = Candidate!.Place(ground, o, openingYaw);
        else
            standing = false;

        if (standing)
        {
            // Only a rig that is actually standing becomes the mission player. The gameplay task
            // then gets the mission's player events and a body.
            _mission.Player = Candidate;
            _mission.PlayerTask = PlayerSpawn.FindGameplayTask(levelRoot);
            if (_mission.PlayerTask is { } p)
            {
                p.Events = _mission.PlayerEvents;
                // The lambda reads _mission.Player each time it runs, so the body follows
                // whichever rig is the player at that moment.
                p.Body = new Igi1PlayerBody(() => _mission.Player!, p);
            }
        }

        return standing;
    }

    /// <summary>
    /// Returns null unless the vehicle physics types contain the model and that type yields a
    /// missile definition. A model with no loaded mesh still fires, with a null mesh.
    /// </summary>
    private RetailMissileBody? FireMissile(LoadedMission loaded, string model, Vector3d at, Matrix3f frame, float speed, Vector3d target)
    {
        if (_mission.VehiclePhysics?.Types is not { } types || !types.TryFind(model, out var type) || MissileTypeDefinition.Of<X87>(type) is not { } definition)
            return null;

        return RetailMissileBody.Fire(
            type,
            definition,
            loaded.TryGetModel(model, out var mesh) ? mesh : null,
            at,
            frame,
            speed,
            target, targetTask: null, random: _mission.MissileStream.Random);
    }

    private void WirePlayer(PlayerCamera candidate, LoadedMission loaded)
    {
        if (_mission.Materials is { } materials)
            candidate.UseMaterials(materials);
        // Mines refuse the surfaces that RefusesMine lists: some owner types and moving vehicles.
        candidate.MineSurfaceRefused = hit => RefusesMine(hit);
        // A grenade gets a ray model only when the model is loaded and its container reads as a
        // collision mesh at index 0 with at least one face. In every other case it gets null.
        candidate.Grenades.Solids = (owner, model) =>
        {
            if (!loaded.TryGetModel(model, out var mesh)
                || mesh is null
                || !MefCollisionMesh.TryRead(mesh.Container, 0, out var collision, layout: null)
                || collision is null
                || collision.Faces.Length == 0)
                return null;
            return new RetailRayModel(owner, new RetailRayMesh(collision), mesh.NativeMarkerBound);
        };
        // An unloaded model gives a zero bound and a default vertex. Otherwise it gives the mesh's
        // marker bound and its first magic vertex, or default when there is none.
        candidate.MineModel = model =>
        {
            if (!loaded.TryGetModel(model, out var mesh) || mesh is null)
                return (0f, default);
            var fieldWorking = mesh.NativeMarkerBound;
            return (fieldWorking, mesh.TryGetMagicVertex(0, out var magic) ? magic : default);
        };
        // These lambdas read RetailWorld when they are called, not when they are wired, so they
        // see the world as it is at that moment.
        candidate.Grenades.World = () => _mission.RetailWorld;
        candidate.Missiles.World = () => _mission.RetailWorld;
        candidate.Missiles.Bodies = (model, at, frame, speed, target) => FireMissile(loaded, model, at, frame, speed, target);
        // The mission's vehicle missiles are rewired on every WirePlayer call, so the last rig
        // wired supplies the loaded mission they use.
        _mission.VehicleMissiles.World = () => _mission.RetailWorld;
        _mission.VehicleMissiles.Bodies = (model, at, frame, speed, target) => FireMissile(loaded, model, at, frame, speed, target);
        // Only models listed in the vehicle physics types get a grenade body; any other model gets
        // null.
        candidate.Grenades.Bodies = (model, at, velocity, frame) =>
            _mission.VehiclePhysics?.Types.TryFind(model, out var physics) == true
                ? RetailPhysicsObjectBody.Create(physics, loaded.TryGetModel(model, out var mesh) ? mesh : null, at, frame, velocity)
                : null;

        if (_mission.Interactions is { } registry)
        {
            candidate.UseInteractions(registry);
            // With no soldiers in the mission, task activation is dropped.
            candidate.TaskActivated += id => _mission.Soldiers?.ActivateTask(id);
            candidate.ElectrifiedFenceTouched += fence => _harm.ResolvePlayerElectricFence(candidate, fence);
            candidate.UnarmedStationaryGun += gun => _host.Logger.Warning("Player", $"Mounted stationary gun {gun.TaskId}, but its {gun.WeaponId} is not bound to a weapon; it cannot fire.");
            _host.Logger.Information("Player", $"{registry.Items.Count} direct world interaction(s).");
        }
    }

    private void WirePickups(PlayerCamera candidate, MissionStringResolver missionText)
    {
        if (_mission.GunPickups is { } gunPickups)
        {
            candidate.UseGunPickups(gunPickups);
            candidate.GunPickedUp += pickup =>
            {
                // The comparison runs when the pickup happens, so an extra, or a rig not yet
                // standing, takes the gun silently.
                var isPlayerCandidate = candidate == _mission.Player;
                if (!isPlayerCandidate)
                    return;
                _audio.PlayGunPickupSound(pickup);
                // The message key is "PICKEDUPWEAPON" joined to the weapon's display name. It
                // shows for two seconds with no portrait.
                _mission.Objectives?.ShowTransientMessage(missionText.Get("PICKEDUPWEAPON" + pickup.Weapon.DisplayName), 2f, "");
            };
        }

        if (_mission.GenericPickups is { } genericPickups)
        {
            candidate.UseGenericPickups(genericPickups);
            candidate.GenericPickedUp += pickup =>
            {
                // The ammo check is an exact, case-sensitive match on the pickup task's type name.
                var isAmmo = string.Equals(pickup.Task.Type.Name, "AmmoPickup", StringComparison.Ordinal);
                var weapons = candidate.Weapons;
                // Ammunition is credited before the player check, so extras collect rounds too;
                // only the mission player hears a sound or sees a message.
                if (weapons is not null
                    && _mission.AmmoTypes is { } ammunition
                    && AmmoPickupCatalog.TryResolve(pickup, ammunition, out var carried))
                    weapons.Ammunition.Add(carried.AmmoId, AmmoPickupCatalog.Amount(pickup, carried.AmmoId));
                if (candidate != _mission.Player)
                    return;
                _audio.PlayGenericPickupSound(isAmmo);
                if (isAmmo)
                    _mission.Objectives?.ShowTransientMessage(missionText.Get(AmmoPickupMessage), 2f, AmmoPickupPortrait);
            };
        }
    }

    /// <summary>Build the extra human from an explicitly supplied loaded mission.</summary>
    public (PlayerCamera Rig, HumanHealth Health) BeginExtra(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText)
    {
        // solids and missionText are not checked here.
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        var extra = Igi1PlayerRig.Build(Igi1PlayerWorld.Of(solids, _host.Terrain, _host.Scene?.Ladders ?? []), _animations.Body, _host.Logger);
        WirePlayer(extra, loaded);
        WirePickups(extra, missionText);
        // Extras copy whatever tuning and view rig the main rig received earlier. Calling
        // BeginExtra before Configure or UseViewRig leaves the extra untuned or without a view
        // rig.
        if (_config is { } config)
            Igi1PlayerRig.Tune(extra, config, _host.Logger);
        if (_viewRig is { } rig)
            extra.UseViewRig(rig);
        // The declared loadout is carried only once Begin has set both registries.
        if (PlayerLoadout.TryRead(levelRoot, out var loadout) && loadout is not null && Weapons is { } weapons && Ammunition is { } ammunition)
            Carry(extra, loadout, weapons, ammunition);

        // Each extra gets its own HumanHealth, separate from the shared PlayerLife.Health. Its
        // maximum comes from PlayerLife, and its damage scale comes from the mission difficulty.
        var health = new HumanHealth(HumanHitZoneTable.Player, _mission.PlayerLife.MaximumHealth)
        {
            DamageScale = HumanHealth.DifficultyDamageScale(_mission.PlayerDifficulty),
        };
        extra.UseHealth(health);
        extra.Body.SetFallImpactSink(impact => _harm.ResolvePlayerFallImpact(extra, impact));
        if (_mission.SoldierPresenter is { } guards)
            ConnectSoldiers(extra, guards, _deflected ?? (_ => { }), soldiersThrowHere: false);
        return (extra, health);
    }

    /// <summary>
    /// Only IO, invalid-data and missing-key failures are caught and logged; other exceptions
    /// propagate. After a caught failure, the stage still ends and the rig still gets health and
    /// fall damage.
    /// </summary>
    public void Configure(PlayerCamera candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        try
        {
            var config = Igi1PlayerRig.ReadTuning(_host.Game, _host.Resources, _host.Logger);
            // Kept before Tune runs, so extras reuse the config even when Tune returns no
            // parameters.
            _config = config;
            if (Igi1PlayerRig.Tune(candidate, config, _host.Logger) is { } parameters)
                _mission.PlayerLife.Tune(parameters, _mission.PlayerDifficulty);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or KeyNotFoundException)
        {
            _host.Logger.Warning("Player", $"Could not run humanplayer.qvm: {ex.Message}");
        }

        _host.EndStage("humanplayer.qvm");
        // The main rig uses the mission's shared player health; extras get their own in
        // BeginExtra.
        candidate.UseHealth(_mission.PlayerLife.Health);

        candidate.Body.SetFallImpactSink(impact => _harm.ResolvePlayerFallImpact(candidate, impact));
    }

    public void ArmVehicles(LoadedMission loaded, LevelTask levelRoot, WeaponTypeRegistry roster, PlayerCamera player)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(roster);
        ArgumentNullException.ThrowIfNull(player);
        // Nothing is armed unless the mission has both cutscenes and magic objects.
        if (_mission.Cutscenes is not { } cutscenes || _mission.MagicObjects is not { } magic)
            return;
        new Igi1VehicleArming(_mission, _host, loaded, roster, player, cutscenes, magic).Arm(levelRoot);
    }

    public bool Carry(PlayerCamera candidate, PlayerLoadout loadout, WeaponTypeRegistry roster, AmmoTypeRegistry ammunition)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(loadout);
        ArgumentNullException.ThrowIfNull(roster);
        ArgumentNullException.ThrowIfNull(ammunition);

        // The M203 round is assigned before the checks below, so it is set even when the loadout
        // carries nothing.
        if (ammunition.Types.FirstOrDefault(a => string.Equals(a.ScriptId, "AMMO_ID_M203", StringComparison.Ordinal)) is { } grenade)
            candidate.Weapons?.SetM203Ammunition(grenade);

        if (candidate.View == null || loadout.Weapons.Count == 0)
            return false;

        foreach (var declared in loadout.Weapons)
        {
            if (!roster.TryGetByScriptId(declared.WeaponId, out var weapon))
            {
                _host.Logger.Warning("Weapon", $"{declared.WeaponId} is not in the roster; it is not carried.");
                continue;
            }

            // A weapon whose calibre has no ammunition type is still carried, with a null round.
            var hasAmmo = ammunition.TryGetByCalibre(weapon.CalibreId, out var round);
            candidate.Carry(weapon, hasAmmo ? round : null);
        }

        foreach (var declared in loadout.Ammunition)
        {
            // Declared ammunition is matched by script id; entries with no match are skipped
            // without a warning.
            if (ammunition.Types.FirstOrDefault(a => string.Equals(a.ScriptId, declared.AmmoId, StringComparison.Ordinal)) is { } round)
                candidate.Weapons?.Ammunition.Add(round.AmmoId, declared.Count);
        }

        return true;
    }

    /// <summary>Gives the candidate its hit tests, sound targets, and wiring.</summary>
    public void ConnectSoldiers(PlayerCamera candidate, ISoldierPresenter guards, Action<Vector3d> deflected, bool soldiersThrowHere = true)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(guards);
        ArgumentNullException.ThrowIfNull(deflected);
        // Hit tests go through the mission's bodies, passing the player task. Each struck human
        // gets a hit marked as coming from the player, credited to this rig's shots, with the
        // script id of the weapon in hand.
        candidate.Humans = (Vector3d origin, Vector3d end, float damageFactor, WeaponCategory category, double stopDistance, bool alreadyHeard, out HumanHit hit) => _mission.Bodies.Shoot(origin, end, _mission.PlayerTask, stopDistance, alreadyHeard, struck =>
            new Igi1WeaponHit(struck, origin, end, damageFactor, category, Shooter: null, FromPlayer: true, Credit: candidate.Shots, Weapon: candidate.Weapons?.InHand?.Weapon.ScriptId).ToShared(), out hit);
        candidate.HumanProbes = guards.Simulation.Probe();
        var soldierProximity = guards.Simulation.ProximityProbe();
        // The nearest soldier is found first. The rig then replaces it if the mission's player
        // life is not dead, the rig is inside the radius, and it is closer. For example, with a
        // radius of 10, a soldier at 6 and the rig at 4, the target becomes the rig at distance 4.
        candidate.HumanProximityTargets = (Vector3d center, float radiusUnits, out HumanProximityTarget target) =>
        {
            var soldierFound = soldierProximity(center, radiusUnits, out target);
            if (!_mission.PlayerLife.Health.IsDead)
            {
                var playerDistance = Vector3d.Distance(center, candidate.Body.Position);
                if (playerDistance <= radiusUnits && (!soldierFound || playerDistance < target.Distance))
                {
                    target = new HumanProximityTarget(candidate.Body.Position, playerDistance);
                    soldierFound = true;
                }
            }
            return soldierFound;
        };
        // Hearing is attached to the soldier simulation.
        Igi1PlayerHearing.Attach(candidate, guards.Simulation);
        candidate.Deflected = deflected;
        // One list is reused across calls and cleared each time, so a returned list is only valid
        // until the next call.
        var places = new List<HumanPlace>();
        candidate.Grenades.MineSensors = () =>
        {
            places.Clear();
            guards.Simulation.AddHumanPlaces(places);
            var possible = guards.Simulation.PlayerHumanRadius;
            if (_mission.Player is { } local)
                places.Add(new HumanPlace(local.Body.Origin, possible));
            // The local player and every partner get the simulation's player radius.
            foreach (var player in _mission.Partners)
                places.Add(new HumanPlace(player.Player.Body.Origin, possible));
            // The candidate is added only when it is neither the local player nor a partner, so an
            // unregistered extra still counts once.
            if (_mission.Player != candidate && !_mission.Partners.Any(p => p.Player == candidate))
                places.Add(new HumanPlace(candidate.Body.Origin, possible));
            return places;
        };
        if (soldiersThrowHere)
            guards.Simulation.SetGrenades(candidate.Grenades);
    }

    /// <summary>Gives the player everything the declarations carry, plus the extra kit.</summary>
    public void Restock(PlayerCamera rig, IReadOnlyList<(string ScriptId, int Rounds)> extra)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(extra);
        if (rig.Weapons is not { } weapons || Weapons == null || Ammunition == null)
            return;
        if (_bringUp is { } up && PlayerLoadout.TryRead(up.levelRoot, out var declared) && declared is not null)
        {
            foreach (var weapon in declared.Weapons)
                Hand(rig, weapons, weapon.WeaponId, 0);
            foreach (var ammo in declared.Ammunition)
                if (Ammunition.Types.FirstOrDefault(a => string.Equals(a.ScriptId, ammo.AmmoId, StringComparison.Ordinal)) is { } type)
                    FillTo(weapons, type.AmmoId, ammo.Count);
        }
        foreach (var (scriptId, rounds) in extra)
            Hand(rig, weapons, scriptId, rounds);
    }

    /// <summary>Writes one multiplayer diagnostic line to the log.</summary>
    public void NoteSession(string line) => _host.Logger.Information("NetDiag", line);

    /// <summary>Put one weapon in the rig's hands and bring its magazine up to <paramref name="rounds"/>.</summary>
    public bool Give(PlayerCamera rig, string scriptId, int rounds)
    {
        ArgumentNullException.ThrowIfNull(rig);

        return rig.Weapons is { } weapons && Weapons is not null && Ammunition is not null && Hand(rig, weapons, scriptId, rounds);
    }

    /// <summary>
    /// Only weapons whose carry slot is at or below Counted are chosen. The wheel is addressed by
    /// the numeric weapon id formatted with invariant culture.
    /// </summary>
    public static void TakeInHand(PlayerCamera rig, Igi1PlayerSetup setup, string scriptId)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(setup);
        var roster = setup.Weapons;
        if (roster is not null
            && roster.TryGetByScriptId(scriptId, out var weapon)
            && CarrySlots.Of(weapon) <= CarrySlot.Counted)
        {
            rig.ChooseFromWheel(weapon.WeaponId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static void Disarm(PlayerCamera rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        rig.Weapons?.Disarm();
    }

    /// <summary>What the player carries now: weapons, with the round count of each one's calibre.</summary>
    public IReadOnlyList<(string ScriptId, int Rounds)> Kit(PlayerCamera rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        if (rig.Weapons is not { } weapons)
            return [];
        return [.. weapons.Carried.Select(c => (c.Weapon.ScriptId,
            Ammunition is not null && Ammunition.TryGetByCalibre(c.Weapon.CalibreId, out var ammo) ? weapons.Ammunition.Count(ammo.AmmoId) : 0))];
    }

    /// <summary>Put the weapons in the rig's hands, <paramref name="fresh"/> discarding what it carried before.</summary>
    public void Arm(PlayerCamera rig, IReadOnlyList<(string ScriptId, int Rounds)> kit, bool fresh)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(kit);
        if (rig.Weapons is not { } weapons || Weapons == null || Ammunition == null)
            return;
        if (fresh)
            weapons.Disarm();
        foreach (var (scriptId, rounds) in kit)
        {
            if (!Hand(rig, weapons, scriptId, 0) || !Weapons.TryGetByScriptId(scriptId, out var weapon) || !Ammunition.TryGetByCalibre(weapon.CalibreId, out var ammo))
                continue;
            // Adds the difference between the kit's count and the current pool. For example, a
            // pool of 30 with a kit count of 50 adds 20.
            weapons.Ammunition.Add(ammo.AmmoId, rounds - weapons.Ammunition.Count(ammo.AmmoId));
        }
    }

    /// <summary>
    /// The caller must have checked both registries. A weapon already held is not carried a second
    /// time, so repeated calls don't duplicate it. Zero rounds leaves the ammunition untouched.
    /// </summary>
    private bool Hand(PlayerCamera rig, PlayerWeapons weapons, string scriptId, int rounds)
    {
        if (!Weapons!.TryGetByScriptId(scriptId, out var weapon))
            return false;
        var hasAmmo = Ammunition!.TryGetByCalibre(weapon.CalibreId, out var round);
        if (!weapons.HasWeapon(weapon.WeaponId))
            rig.Carry(weapon, hasAmmo ? round : null);
        if (hasAmmo && rounds > 0)
            FillTo(weapons, round.AmmoId, rounds);
        return true;
    }

    /// <summary>
    /// Only ever tops up. For example, a pool of 20 with a target of 50 adds 30, while a pool of 60
    /// adds nothing.
    /// </summary>
    private static void FillTo(PlayerWeapons weapons, int ammoId, int rounds)
    {
        var remaining = rounds - weapons.Ammunition.Count(ammoId);
        if (remaining > 0)
            weapons.Ammunition.Add(ammoId, remaining);
    }

    /// <summary>
    /// Owners of the listed types refuse mines. So does a hit whose placement is the same object as
    /// a vehicle's among the destructibles.
    /// </summary>
    private bool RefusesMine(WorldTraceHit hit)
    {
        switch (hit.Owner?.Type.Name)
        {
            case "Door":
            case "Heli":
            case "Missile":
            case "Train":
            case "Plane":
            case "Car":
            case "KnifeStab":
                return true;
        }

        if (hit.Placement is not { } placement || _mission.Destructibles is not { } destructibles)
            return false;

        foreach (var moving in destructibles.Objects)
            if (moving.Kind == DestructibleObjectKind.Vehicle && ReferenceEquals(moving.Placement, placement))
                return true;
        return false;
    }

    /// <summary>
    /// Reads the mission's player at call time.
    /// </summary>
    private PlayerCamera? CurrentPlayer() => _mission.Player;
}
