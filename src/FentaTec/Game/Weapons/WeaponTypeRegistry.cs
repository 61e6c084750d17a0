/*
 * Collects weapon definitions by running each weapon script in a QVM interpreter. Register binds
 * the DefineWeaponType native and the weapon constants onto a native registry. Load then runs
 * every script against that registry, and each DefineWeaponType call reaches Define, which appends
 * to the list and the id map. Register must be called on the same registry before Load, or the
 * scripts' calls cannot reach Define. A missing, malformed or faulting script, or a duplicate
 * weapon id, ends loading with EngineFatalException.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Config;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Weapons;

/// <summary>Weapon types registered by <c>LOCAL:weapons/*/weapon.qvm</c>.</summary>
public sealed class WeaponTypeRegistry
{
    private const string LogCategory = "Weapons";
    public const string DefineNative = "DefineWeaponType";
    public const string WeaponDirectory = "LOCAL:weapons";
    public const string WeaponScriptName = "weapon.qvm";

    /// <summary>Prefix of the <c>TASKTYPE_*</c> constants emitted by the weapon scripts.</summary>
    public const string TaskTypeConstantPrefix = "TASKTYPE_";

    /// <summary>Argument index of the projectile's task type in <c>DefineWeaponType</c>.</summary>
    public const int ProjectileTaskTypeArgument = 47;

    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// The list and the dictionary hold the same instances: Define adds to both, and
    /// ApplyRetailConfig replaces the matching slot in both.
    /// </summary>
    private readonly List<WeaponType> _weapons = [];
    private readonly Dictionary<int, WeaponType> _byId = [];
    /// <summary>
    /// Load feeds it before each script runs, and TaskTypeName reads it when Define decodes a
    /// binding's task type.
    /// </summary>
    private readonly TaskTypeConstants _taskTypes = new();

    public WeaponTypeRegistry(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    public IReadOnlyList<WeaponType> Weapons => _weapons;
    public IReadOnlyDictionary<int, WeaponType> ById => _byId;

    /// <summary>Highest weapon id seen.</summary>
    public int MaximumWeaponId { get; private set; }

    /// <summary>Registers the weapon-definition bindings on a VM's native registry.</summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // Scripts call DefineWeaponType once per weapon, and the native returns 1 to them.
        natives.RegisterFunction(DefineNative, Define);

        // RegisterConstant leaves any name already on the registry untouched, so a value
        // registered earlier under one of these names is kept.
        RegisterConstant(natives, "WEAPONTYPE_GUN", 0);
        RegisterConstant(natives, "WEAPONTYPE_PISTOL", 1);
        RegisterConstant(natives, "WEAPONTYPE_SHOTGUN", 2);
        RegisterConstant(natives, "WEAPONTYPE_KNIFE", 3);
        RegisterConstant(natives, "WEAPONTYPE_GRENADE", 4);
        RegisterConstant(natives, "WEAPONTYPE_BINOCULAR", 5);
        RegisterConstant(natives, "WEAPONTYPE_MEDIPACK", 6);
        RegisterConstant(natives, "WEAPONTYPE_PROXIMITYMINE", 7);
        RegisterConstant(natives, "SIGHTDISPLAYTYPE_NONE", 0);
        RegisterConstant(natives, "SIGHTDISPLAYTYPE_CROSSHAIR", 1);
        RegisterConstant(natives, "AMMODISPLAYTYPE_NONE", 0);
        RegisterConstant(natives, "AMMODISPLAYTYPE_NORMAL", 1);
        RegisterConstant(natives, "AMMODISPLAYTYPE_CLIP", 2);
        RegisterConstant(natives, "AMMODISPLAYTYPE_BARREL", 3);
        RegisterConstant(natives, "AMMODISPLAYTYPE_SHELL", 4);
        RegisterConstant(natives, "AMMODISPLAYTYPE_GRENADE", 5);
        RegisterConstant(natives, "HUMANAI_DETECTIONEVENT_GUNSHOT_RANGE", 122880);
        RegisterConstant(natives, "HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE", 4096);
    }

    /// <summary>
    /// Runs every LOCAL:weapons script, registering its weapon(s). Returns the
    /// number of weapons registered.
    /// </summary>
    public int Load(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Load starts from empty state, so a reload rebuilds Index values from zero.
        // MaximumWeaponId restarts at 0 and stays 0 if every id is negative.
        _weapons.Clear();
        _byId.Clear();
        MaximumWeaponId = 0;

        // Directories are sorted ordinally, so scripts run, and weapons get their Index, in the
        // same order whatever order the file system returns. For example, directories b, A and a
        // run as A, a, b.
        List<string> scripts =
        [
            .. fileSystem.EnumerateDirectories(WeaponDirectory)
                .Order(StringComparer.Ordinal)
                .Select(directory => directory + "/" + WeaponScriptName),
        ];

        foreach (string scriptPath in scripts)
        {
            // Each weapon script is mandatory.
            if (!resources.TryLoad(scriptPath, out ReadOnlyMemory<byte> image))
            {
                throw new EngineFatalException($"WeaponType_Open(): Couldn't load script: {scriptPath}");
            }

            QvmProgram program;
            try
            {
                program = QvmProgram.Read(image);
            }
            catch (QvmFormatException ex)
            {
                throw new EngineFatalException($"WeaponType_Open(): Couldn't load script: {scriptPath}", ex);
            }

            // This is called before the interpreter is created and run, so whatever it records
            // from this program is already in place when Define calls TaskTypeName during the run.
            _taskTypes.Declare(program, natives);
            QvmInterpreter vm = new(program, natives);
            // Define runs from inside this call, once for each DefineWeaponType the script makes.
            QvmError status = vm.Run();
            if (status != QvmError.None)
            {
                // When a script faults, any weapons it defined before the fault have already been
                // added.
                throw new EngineFatalException($"{scriptPath} faulted with {status}: {vm.ErrorMessage}");
            }
        }

        _logger.Information(LogCategory, $"Registered {_weapons.Count} weapon(s).");
        return _weapons.Count;
    }

    /// <summary>
    /// When the id is absent, weapon is null despite the non-nullable signature.
    /// </summary>
    public bool TryGet(int weaponId, out WeaponType weapon) => _byId.TryGetValue(weaponId, out weapon!);

    /// <summary>Returns the first weapon registered with the exact 8.3 script identifier.</summary>
    public bool TryGetByScriptId(string scriptId, out WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(scriptId);
        // Scans the list linearly in registration order with a case-sensitive ordinal compare.
        // Find yields null when nothing matches, and the return value reports that.
        weapon = _weapons.Find(candidate =>
            string.Equals(candidate.ScriptId, scriptId, StringComparison.Ordinal))!;
        return weapon is not null;
    }

    /// <summary>Returns the first weapon registered with the exact gun model/resource stem.</summary>
    public bool TryGetByGunModel(string gunModel, out WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(gunModel);
        weapon = _weapons.Find(candidate =>
            string.Equals(candidate.GunModel, gunModel, StringComparison.Ordinal))!;
        return weapon is not null;
    }

    /// <summary>
    /// Merges the retail per-weapon config into each registered weapon.
    /// Every weapon needs one entry and the owner's <c>WeaponId</c> decides which.
    /// </summary>
    public void ApplyRetailConfig(WeaponConfigRegistry config)
    {
        ArgumentNullException.ThrowIfNull(config);
        for (int i = 0; i < _weapons.Count; i++)
        {
            WeaponType weapon = _weapons[i];
            // The lookup uses the id the script gave. A missing entry throws after earlier weapons
            // in the list have already been replaced, leaving the registry partly merged.
            if (!config.TryGet(weapon.WeaponId, out WeaponConfigTask retail))
            {
                throw new EngineFatalException(
                    $"Weapon config is missing {weapon.ScriptId} ({weapon.WeaponId}).");
            }

            WeaponType updated = weapon.WithRetailConfig(retail);
            _weapons[i] = updated;
            // The entry stays keyed by the script's id, not by the copy's WeaponId, which the copy
            // takes from the config entry.
            _byId[weapon.WeaponId] = updated;
        }
    }

    /// <summary>Display name for a <c>TASKTYPE_*</c> value as a script declared it.</summary>
    public string TaskTypeName(int taskType) => _taskTypes.NameOf(taskType);

    private static void RegisterConstant(NativeRegistry natives, string name, int value)
    {
        if (!natives.Contains(name))
        {
            natives.RegisterConstant(name, value);
        }
    }

    /// <summary>
    /// Reads fixed arguments 0 to 46 by position, then two variable-length task bindings starting
    /// at argument 47. The duplicate-id check comes before any state changes, so a rejected call
    /// leaves the list, the map and MaximumWeaponId as they were.
    /// </summary>
    private QvmValue Define(QvmCallContext call)
    {
        int weaponId = call.GetInt32(0);
        if (_byId.ContainsKey(weaponId))
        {
            throw new EngineFatalException($"Weapon ID {weaponId} not unique");
        }

        MaximumWeaponId = Math.Max(MaximumWeaponId, weaponId);

        string scriptId = call.GetString(1);
        // ReadTaskBinding advances cursor past everything it consumes, so the weapon binding
        // starts right after the projectile binding. For example, if the projectile's task type
        // and parameters take arguments 47 to 50, the weapon binding's task type is read at 51.
        int cursor = ProjectileTaskTypeArgument;
        WeaponTaskBinding projectile = ReadTaskBinding(call, ref cursor);
        WeaponTaskBinding weaponBinding = ReadTaskBinding(call, ref cursor);

        // Index is the list count before the add, which gives 0 for the first weapon of a load.
        WeaponType weapon = new()
        {
            Index = _weapons.Count,
            WeaponId = weaponId,
            ScriptId = scriptId,
            DisplayName = call.GetString(2),
            Manufacturer = call.GetString(3),
            Description = call.GetString(4),
            Category = (WeaponCategory)call.GetInt32(5),
            SightDisplay = (SightDisplayType)call.GetInt32(6),
            AmmoDisplay = (AmmoDisplayType)call.GetInt32(7),
            MassInGrams = call.GetInt32(8),
            CalibreId = call.GetInt32(9),
            DamageFactor = call.GetSingle(10),
            PenetrationPower = call.GetSingle(11),
            ReloadTimeSeconds = call.GetSingle(12),
            MuzzleVelocity = call.GetSingle(13),
            BulletsPerRound = call.GetInt32(14),
            RoundsPerMinute = call.GetInt32(15),
            RoundsPerClip = call.GetInt32(16),
            MaximumRoundsPerBurst = call.GetInt32(17),
            MinimumSpread = call.GetSingle(18),
            MaximumSpread = call.GetSingle(19),
            FixedRecoilX = call.GetSingle(20),
            FixedRecoilZ = call.GetSingle(21),
            RandomRecoilX = call.GetSingle(22),
            RandomRecoilZ = call.GetSingle(23),
            TypeOfWeapon = call.GetString(24),
            EffectiveRange = call.GetSingle(25),
            WeaponUsers = call.GetString(26),
            WeaponLength = call.GetInt32(27),
            BarrelLength = call.GetInt32(28),
            GunModel = call.GetString(29),
            CasingModel = call.GetString(30),
            StandAnimation = call.GetInt32(31),
            MoveAnimation = call.GetInt32(32),
            FireAnimation1 = call.GetInt32(33),
            FireAnimation2 = call.GetInt32(34),
            FireAnimation3 = call.GetInt32(35),
            ReloadAnimation = call.GetInt32(36),
            UpperBodyStandAnimation = call.GetInt32(37),
            UpperBodyWalkAnimation = call.GetInt32(38),
            UpperBodyCrouchAnimation = call.GetInt32(39),
            UpperBodyCrouchRunAnimation = call.GetInt32(40),
            UpperBodyRunAnimation = call.GetInt32(41),
            UpperBodyFireAnimation = call.GetInt32(42),
            UpperBodyReloadAnimation = call.GetInt32(43),
            FireSound = call.GetString(44),
            FireLoopEndSound = call.GetString(45),
            AiDetectionRange = call.GetSingle(46),
            Projectile = projectile,
            Weapon = weaponBinding,
        };

        // The ContainsKey check above rules out the duplicate-key exception from Add here.
        _weapons.Add(weapon);
        _byId.Add(weaponId, weapon);

        // Registers the script id as a constant holding the weapon id on the running interpreter's
        // native registry. An empty id, or a name already registered (including an earlier
        // weapon's script id), is skipped, so the first definition keeps the name.
        if (scriptId.Length > 0 && !call.Interpreter.Natives.Contains(scriptId))
        {
            call.Interpreter.Natives.RegisterConstant(scriptId, weaponId);
        }

        return QvmValue.FromInt32(1);
    }

    private WeaponTaskBinding ReadTaskBinding(QvmCallContext call, ref int cursor)
    {
        // The task-type integer comes first and is consumed here. WeaponTaskParameters.Read
        // receives its declared name and reads the rest from cursor onward, advancing it.
        int taskType = call.GetInt32(cursor++);
        return WeaponTaskParameters.Read(TaskTypeName(taskType), taskType, call, ref cursor);
    }
}
