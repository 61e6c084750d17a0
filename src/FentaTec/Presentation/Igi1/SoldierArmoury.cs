using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// Resolves the weapon models the soldiers carry, the stationary guns use and the vehicle
/// guns mount, for one loaded level.
/// </summary>
internal sealed class SoldierArmoury
{
    private readonly List<SoldierGroup> _groups;
    private readonly SoldierSimulation _sim;
    private readonly SoldierMeshBuilder _meshes;
    private readonly IFentaTecLogger _logger;

    /// <summary>Held weapons resolved so far, by gun model.</summary>
    private readonly Dictionary<string, SoldierHeldWeapon> _heldWeaponsByModel;
    /// <summary>
    /// A stationary gun with no weapon, or with a model that failed to build, maps to null.
    /// </summary>
    private readonly Dictionary<AiStationaryGun, SoldierHeldWeapon> _stationaryWeaponVisuals;

    /// <summary>Vehicle gun weapons, by model.</summary>
    private readonly Dictionary<string, SoldierHeldWeapon> _vehicleWeaponVisuals;
    private Func<IEnumerable<VehicleGunVisual>>? _vehicleGuns;
    /// <summary>
    /// Task ids already reported, so each stationary gun is logged only on its first draw.
    /// </summary>
    private readonly HashSet<int> _reportedStationaryVisuals;

    /// <summary>Creates an empty armoury over the level's soldier groups.</summary>
    public SoldierArmoury(
        List<SoldierGroup> groups,
        SoldierSimulation sim,
        SoldierMeshBuilder meshes,
        IFentaTecLogger logger)
    {
        _groups = groups;
        _sim = sim;
        _meshes = meshes;
        _logger = logger;

        _heldWeaponsByModel = new Dictionary<string, SoldierHeldWeapon>(StringComparer.OrdinalIgnoreCase);
        _stationaryWeaponVisuals = new Dictionary<AiStationaryGun, SoldierHeldWeapon>();
        _vehicleWeaponVisuals = new Dictionary<string, SoldierHeldWeapon>(StringComparer.OrdinalIgnoreCase);
        _reportedStationaryVisuals = [];
    }

    /// <summary>Every stationary gun and the model it is armed with.</summary>
    public Dictionary<AiStationaryGun, SoldierHeldWeapon> StationaryWeaponVisuals => _stationaryWeaponVisuals;

    /// <summary>The vehicle guns to draw, set when any vehicle weapon was resolved.</summary>
    public Func<IEnumerable<VehicleGunVisual>>? VehicleGuns => _vehicleGuns;

    /// <summary>Looks up the vehicle gun weapon for <paramref name="model"/>.</summary>
    public bool TryGetVehicleWeapon(string model, out SoldierHeldWeapon? visual)
        => _vehicleWeaponVisuals.TryGetValue(model, out visual);

    /// <summary>Looks up an already resolved held weapon by gun model.</summary>
    public bool TryGetHeldWeapon(string gunModel, out SoldierHeldWeapon? weapon)
        => _heldWeaponsByModel.TryGetValue(gunModel, out weapon);

    /// <summary>The held weapon for <paramref name="gunModel"/>, built and cached the first
    /// time it resolves.</summary>
    public SoldierHeldWeapon? HeldWeaponFor(LoadedMission mission, string gunModel)
    {
        // Failed builds are not cached here, so each call for a missing model tries the build
        // again.
        if (!_heldWeaponsByModel.TryGetValue(gunModel, out SoldierHeldWeapon? weapon))
        {
            weapon = _meshes.BuildWeapon(mission, gunModel);
            if (weapon is not null)
            {
                _heldWeaponsByModel[gunModel] = weapon;
            }
        }

        return weapon;
    }

    /// <summary>Whether <paramref name="taskId"/> is seen here for the first time.</summary>
    public bool FirstDrawOf(int taskId) => _reportedStationaryVisuals.Add(taskId);

    /// <summary>Resolves every weapon the soldiers carry. <paramref name="count"/> is how
    /// many placed soldiers there are, for the load log.</summary>
    public int Dress(LoadedMission mission, int count)
    {
        _heldWeaponsByModel.Clear();
        // This cache is local to one dress pass and also keeps failures as null, so each model is
        // built at most once per pass even when it cannot be resolved.
        Dictionary<string, SoldierHeldWeapon?> cache = new(StringComparer.OrdinalIgnoreCase);
        _stationaryWeaponVisuals.Clear();
        _vehicleWeaponVisuals.Clear();
        _vehicleGuns = null;
        // Every per-level map is reset first, so calling this again for a new level leaves nothing
        // from the previous one.
        _reportedStationaryVisuals.Clear();

        WorldInteractionRegistry? interactions = _sim.Interactions;
        if (interactions is not null)
        {
            // Only interaction items that carry a stationary gun are visited.
            foreach (AiStationaryGun gun in interactions.Items.Select(static item => item.StationaryGun).OfType<AiStationaryGun>())
            {
                WeaponType? weapon = gun.Weapon;
                if (weapon is null)
                {
                    // Unarmed guns are still recorded, so every stationary gun appears as a key.
                    _stationaryWeaponVisuals[gun] = null;
                    continue;
                }

                SoldierHeldWeapon? weaponVisual = ResolveWeapon(weapon.GunModel);
                _stationaryWeaponVisuals[gun] = weaponVisual;

                _logger.Information("Soldier.Gunner",
                    $"task={gun.TaskId} weapon={weapon.ScriptId} model={weapon.GunModel} " +
                    $"position=({gun.Position.X:0.##},{gun.Position.Y:0.##},{gun.Position.Z:0.##}) " +
                    $"visual={(weaponVisual is null ? "missing" : "ready")}");
            }
        }

        int armed = 0;
        foreach (SoldierGroup group in _groups)
        {
            foreach (SoldierMember member in group.Soldiers)
            {
                WeaponType? armedWith = member.Agent.WeaponType;
                if (armedWith is null)
                {
                    continue;
                }

                SoldierHeldWeapon? weapon = ResolveWeapon(armedWith.GunModel);
                if (weapon is null)
                {
                    continue;
                }

                member.Weapon = weapon;
                // Only models that resolved are stored here, which keeps null values out of the
                // held-weapon map.
                _heldWeaponsByModel[armedWith.GunModel] = weapon;
                member.CarriedWeapon = weapon;
                armed++;
            }
        }

        _logger.Information("Soldier",
            $"{armed} of {count} soldier(s) hold a weapon model, " +
            $"over {cache.Values.Count(static w => w is not null)} distinct model(s).");
        return armed;

        SoldierHeldWeapon? ResolveWeapon(string gunModel)
        {
            if (!cache.TryGetValue(gunModel, out SoldierHeldWeapon? weapon))
            {
                weapon = _meshes.BuildWeapon(mission, gunModel);
                cache[gunModel] = weapon;
            }

            return weapon;
        }
    }

    /// <summary>Resolves the vehicle guns' models from the mission; a model that cannot be
    /// built leaves that gun empty.</summary>
    public void ArmVehicleGuns(LoadedMission mission, IEnumerable<string> weaponModels, Func<IEnumerable<VehicleGunVisual>> guns)
    {
        _vehicleWeaponVisuals.Clear();
        foreach (string model in weaponModels)
        {
            // Duplicate model names are built only once, and a failed build is stored as null.
            if (!_vehicleWeaponVisuals.ContainsKey(model))
            {
                _vehicleWeaponVisuals[model] = _meshes.BuildWeapon(mission, model);
            }
        }

        // The gun source is kept only when at least one model name was supplied, even if every
        // build failed.
        _vehicleGuns = _vehicleWeaponVisuals.Count > 0 ? guns : null;
    }

    /// <summary>Forgets the level's held and vehicle weapons.</summary>
    public void Release()
    {
        _heldWeaponsByModel.Clear();
        _vehicleWeaponVisuals.Clear();
        _vehicleGuns = null;
    }
}
