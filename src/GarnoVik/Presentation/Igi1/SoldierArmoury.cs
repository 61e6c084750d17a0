/*
 * Arm resets every cache. It then binds each stationary gun interaction to its registry weapon,
 * records the gun's muzzle vertex and gives it a gun mesh. Next it equips each soldier with the
 * first weapon in their loadout and tells the soldier's brain whether any loadout weapon is
 * thrown. During one Arm call, each gun model's mesh is built at most once, and stationary guns
 * and soldiers share that mesh. ArmVehicleGuns builds one mesh per distinct vehicle weapon model.
 * Release clears the held and vehicle caches but keeps the stationary visuals and reported task
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Common.Scene;

namespace GarnoVik.Presentation.Igi1;

/// <summary>Weapon catalog wiring: stationary gun hand-off, spawn weapon binding, and vehicle gun visuals.</summary>
internal sealed class SoldierArmoury
{
    private readonly List<SoldierGroup> _groups;
    private readonly SoldierSimulation _sim;
    private readonly SoldierMeshBuilder _meshes;
    private readonly IGarnoVikLogger _logger;

    /// <summary>
    /// Holds only non-null soldier visuals, keyed case-insensitively by gun model, so lookups for
    /// any casing of a model name return the same shared mesh.
    /// </summary>
    private readonly Dictionary<string, SoldierHeldWeapon> _heldWeaponsByModel =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null value means the gun's weapon id is not in the registry or its mesh could not be
    /// built.
    /// </summary>
    private readonly Dictionary<AiStationaryGun, SoldierHeldWeapon?> _stationaryWeaponVisuals = new();
    private readonly Dictionary<string, SoldierHeldWeapon?> _vehicleWeaponVisuals =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> _reportedStationaryVisuals = [];

    public SoldierArmoury(List<SoldierGroup> groups, SoldierSimulation sim, SoldierMeshBuilder meshes, IGarnoVikLogger logger)
    {
        _groups = groups;
        _sim = sim;
        _meshes = meshes;
        _logger = logger;
    }

    public Dictionary<AiStationaryGun, SoldierHeldWeapon?> StationaryWeaponVisuals => _stationaryWeaponVisuals;

    public Func<IEnumerable<VehicleGunVisual>>? VehicleGuns { get; private set; }

    public bool TryGetVehicleWeapon(string model, out SoldierHeldWeapon? visual) =>
        _vehicleWeaponVisuals.TryGetValue(model, out visual);

    public bool TryGetHeldWeapon(string gunModel, out SoldierHeldWeapon? weapon) =>
        _heldWeaponsByModel.TryGetValue(gunModel, out weapon);

    /// <summary>
    /// Returns true only the first time a task id is seen after the last Arm, because HashSet.Add
    /// returns false for ids it already holds.
    /// </summary>
    public bool FirstDrawOf(int taskId) => _reportedStationaryVisuals.Add(taskId);

    public int Arm(LoadedMission mission, WeaponTypeRegistry roster, int count)
    {
        _heldWeaponsByModel.Clear();
        // A model whose build returned null is cached as null too, so it is not rebuilt for later
        // guns or soldiers.
        var meshByGun = new Dictionary<string, SoldierHeldWeapon?>(StringComparer.OrdinalIgnoreCase);
        _stationaryWeaponVisuals.Clear();
        _vehicleWeaponVisuals.Clear();
        VehicleGuns = null;
        _reportedStationaryVisuals.Clear();

        if (_sim.Interactions is not null)
        {
            // One buffer is reused for every gun. MuzzleVertex is set only when the model is found
            // and the magic vertex 2 lookup succeeds.
            Vector3f muzzle = default;
            foreach (AiStationaryGun item in _sim.Interactions.Items
                         .Select(item => item.StationaryGun)
                         .OfType<AiStationaryGun>())
            {
                if (!roster.TryGetByScriptId(item.WeaponId, out WeaponType weapon))
                {
                    // Binding null leaves the gun without a weapon type instead of keeping an
                    // earlier one.
                    item.BindWeapon(null);
                    _stationaryWeaponVisuals[item] = null;
                    _logger.Warning(
                        "Soldier.Gunner",
                        $"task={item.TaskId} weapon={item.WeaponId} is not in the weapon table.");
                    continue;
                }

                item.BindWeapon(weapon);
                if (mission.TryGetModel(weapon.GunModel, out MefModel? gunMef) &&
                    gunMef is not null && gunMef.TryGetMagicVertex(2, ref muzzle))
                    item.MuzzleVertex = muzzle;
                if (!meshByGun.TryGetValue(weapon.GunModel, out SoldierHeldWeapon? visual))
                {
                    visual = _meshes.BuildWeapon(mission, weapon.GunModel);
                    meshByGun[weapon.GunModel] = visual;
                }

                _stationaryWeaponVisuals[item] = visual;
                _logger.Information(
                    "Soldier.Gunner",
                    $"task={item.TaskId} weapon={weapon.ScriptId} model={weapon.GunModel} " +
                    $"position=({item.Position.X:0.##},{item.Position.Y:0.##},{item.Position.Z:0.##}) " +
                    $"visual={(visual is null ? "missing" : "ready")}");
            }
        }

        int armed = 0;
        foreach (SoldierGroup squad in _groups)
        foreach (SoldierMember member in squad.Soldiers)
        {
            IReadOnlyList<LoadoutWeapon> loadoutWeapons =
                PlayerLoadout.WeaponsOf(member.Agent.View.Soldier);
            // This is computed over the whole loadout before the empty check, so a soldier with no
            // weapons still has the grenade flag set to false.
            bool hasGrenade = loadoutWeapons.Any(item =>
                roster.TryGetByScriptId(item.WeaponId, out WeaponType potential) &&
                potential.Category == WeaponCategory.Thrown);
            if (_sim.Brains.TryGetValue(member.Agent.View, out Igi1HumanAi? brain))
                brain.SetGrenadeAvailable(hasGrenade);

            if (loadoutWeapons.Count == 0)
                continue;

            // Only the first entry becomes the held weapon. For a loadout of a rifle then a
            // grenade, the soldier holds the rifle.
            LoadoutWeapon spawn = loadoutWeapons[0];
            string weaponId = spawn.WeaponId;

            if (!roster.TryGetByScriptId(weaponId, out WeaponType weapon))
            {
                _logger.Warning("Soldier", $"'{weaponId}' is not in the weapon table.");
                continue;
            }

            member.Agent.WeaponType = weapon;
            member.Agent.CarriedWeaponType = weapon;
            // The soldier starts with a full clip of the weapon's rounds.
            member.Agent.AmmoInClip = weapon.RoundsPerClip;

            if (!meshByGun.TryGetValue(weapon.GunModel, out SoldierHeldWeapon? visual))
            {
                visual = _meshes.BuildWeapon(mission, weapon.GunModel);
                meshByGun[weapon.GunModel] = visual;
            }

            // The weapon type stays assigned even when there is no mesh, but that soldier is not
            // counted as armed.
            if (visual is null)
                continue;

            member.Weapon = visual;
            _heldWeaponsByModel[weapon.GunModel] = visual;
            member.CarriedWeapon = visual;
            armed++;
        }

        // The count comes from the caller and is only reported. For example, 7 of 9 soldiers armed
        // over 3 models.
        _logger.Information(
            "Soldier",
            $"{armed} of {count} soldier(s) hold a weapon model, over " +
            $"{meshByGun.Values.Count(w => w is not null)} distinct model(s).");
        return armed;
    }

    public void ArmVehicleGuns(LoadedMission mission, IEnumerable<string> weaponModels, Func<IEnumerable<VehicleGunVisual>> guns)
    {
        _vehicleWeaponVisuals.Clear();
        foreach (string model in weaponModels)
        {
            // Repeated models, in any casing, are built once. A null build result is still stored.
            if (!_vehicleWeaponVisuals.ContainsKey(model))
                _vehicleWeaponVisuals[model] = _meshes.BuildWeapon(mission, model);
        }

        // The gun enumerator is kept whenever at least one model was listed, even if every mesh
        // build returned null.
        VehicleGuns = _vehicleWeaponVisuals.Count > 0 ? guns : null;
    }

    public void Release()
    {
        _heldWeaponsByModel.Clear();
        _vehicleWeaponVisuals.Clear();
        VehicleGuns = null;
    }
}
