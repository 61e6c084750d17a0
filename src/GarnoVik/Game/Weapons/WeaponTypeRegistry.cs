using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Weapons;
using GarnoVik.Engine.Vfs;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Game.Config;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// The "weapon" QVM that runs once per weapon at launch, and the define
/// native it calls — the registry of weapon types the whole
/// subsystem orders its data by.
///
/// Entries are kept in the order the scripts call the native, which this
/// class then never re-sorts. It asserts nothing about the numbering
/// itself beyond each id being unique.
/// </summary>
public sealed class WeaponTypeRegistry
{
    private const string LogCategory = "Weapons";

    /// <summary>The native weapon.qvm calls once per weapon.</summary>
    public const string DefineNative = "DefineWeaponType";

    public const string WeaponDirectory = "LOCAL:weapons";

    public const string WeaponScriptName = "weapon.qvm";

    public const string TaskTypeConstantPrefix = "TASKTYPE_";

    /// <summary>The argument of DefineWeaponType the projectile's task type sits at.</summary>
    public const int ProjectileTaskTypeArgument = 47;

    private readonly IGarnoVikLogger _logger;
    private readonly List<WeaponType> _weapons = [];
    private readonly Dictionary<int, WeaponType> _byId = [];
    private readonly TaskTypeConstants _taskTypes = new();

    public WeaponTypeRegistry(IGarnoVikLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    /// <summary>In the order the scripts defined them, not sorted.</summary>
    public IReadOnlyList<WeaponType> Weapons => _weapons;

    /// <summary>
    /// Indexed by weapon id rather than relying on it being dense.
    /// </summary>
    public IReadOnlyDictionary<int, WeaponType> ById => _byId;

    /// <summary>
    /// Max over defined ids. It is this rather than Count because there is
    /// no promise the ids are dense.
    /// </summary>
    public int MaximumWeaponId { get; private set; }

    /// <summary>
    /// Registers the define native and the script constants weapon.qvm uses.
    /// </summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        natives.RegisterFunction(DefineNative, Define);

        // The weapon-class and sight/ammo display enums. RegisterConstant
        // only fills an empty slot, so it cannot clobber.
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

        // The two AI detection-event ranges, as fallbacks for a script that
        // doesn't declare them itself.
        RegisterConstant(natives, "HUMANAI_DETECTIONEVENT_GUNSHOT_RANGE", 120 * 1024); // 20 * 48 * 128
        RegisterConstant(natives, "HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE", 128 * 32);
    }

    /// <summary>
    /// Reads every weapon directory rather than a fixed set. Nothing here
    /// names a weapon or assumes a count.
    /// </summary>
    public int Load(VirtualFileSystem fileSystem, GarnoVik.Engine.Resources.ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Reset first, so a second Load starts over rather than adding to the previous run or
        // tripping the duplicate-id check against its own earlier entries.
        _weapons.Clear();
        _byId.Clear();
        MaximumWeaponId = 0;

        // Ordinal, because the directory enumeration order is the host's;
        // sorting makes the load order deterministic.
        List<string> directories = [.. fileSystem.EnumerateDirectories(WeaponDirectory)];
        directories.Sort(StringComparer.Ordinal);

        string script;
        // The same buffer is reused across directories and passed by ref, so TryLoad can refill it
        // for each script.
        ReadOnlyMemory<byte> bytes = default;
        foreach (string directory in directories)
        {
            script = $"{directory}/{WeaponScriptName}";
            // Any weapon directory without a readable weapon.qvm is fatal; nothing is skipped, so
            // the registry is all or nothing.
            if (!resources.TryLoad(script, ref bytes))
            {
                throw new EngineFatalException($"WeaponType_Open(): Couldn't load script: {script}");
            }

            QvmProgram program;
            try
            {
                program = QvmProgram.Read(bytes);
            }
            catch (QvmFormatException exception)
            {
                throw new EngineFatalException($"WeaponType_Open(): Couldn't load script: {script}", exception);
            }

            // Declared before the run, so DefineWeaponType can name the
            // task types the script passes.
            _taskTypes.Declare(program, natives);

            // One interpreter per script. Each run calls Define, which appends to _weapons, so the
            // final order follows the sorted directory order and then the call order within each
            // script.
            QvmInterpreter interpreter = new(program, natives);
            QvmError error = interpreter.Run();
            // Any script fault aborts the whole load. Weapons already defined from earlier
            // directories stay in the lists until the next Load clears them.
            if (error is not QvmError.None)
            {
                throw new EngineFatalException($"{script} faulted with {error}: {interpreter.ErrorMessage}");
            }
        }

        _logger.Information(LogCategory, $"Registered {_weapons.Count} weapon(s).");
        return _weapons.Count;
    }

    /// <summary>
    /// The null-forgiving out follows the usual Try pattern: weapon is meaningful only when this
    /// returns true.
    /// </summary>
    public bool TryGet(int weaponId, out WeaponType weapon) => _byId.TryGetValue(weaponId, out weapon!);

    public bool TryGetByScriptId(string scriptId, out WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(scriptId);

        // A linear scan in declaration order, so if two weapons share a script id, the first one
        // defined wins.
        weapon = _weapons.Find(candidate => string.Equals(candidate.ScriptId, scriptId, StringComparison.Ordinal))!;
        return weapon is not null;
    }

    public bool TryGetByGunModel(string gunModel, out WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(gunModel);

        // Same first-defined-wins scan as the script id lookup. An empty gun model matches every
        // weapon that has none.
        weapon = _weapons.Find(candidate => string.Equals(candidate.GunModel, gunModel, StringComparison.Ordinal))!;
        return weapon is not null;
    }

    /// <summary>
    /// Every defined weapon must have a config entry under its WeaponId, or this throws. Entries
    /// replaced before the throw stay replaced.
    /// </summary>
    public void ApplyRetailConfig(WeaponConfigRegistry config)
    {
        ArgumentNullException.ThrowIfNull(config);

        for (int index = 0; index < _weapons.Count; index++)
        {
            WeaponType weapon = _weapons[index];
            if (!config.TryGet(weapon.WeaponId, out WeaponConfigTask retailConfig))
            {
                throw new EngineFatalException($"Weapon config is missing {weapon.ScriptId} ({weapon.WeaponId}).");
            }

            // The replacement takes its id from the config, but it is stored under the old
            // weapon.WeaponId key, which keeps _byId keyed the way Define keyed it.
            WeaponType configured = weapon.WithRetailConfig(retailConfig);
            // Replaced in place, so Index and the declaration order are kept.
            _weapons[index] = configured;
            _byId[weapon.WeaponId] = configured;
        }
    }

    /// <summary>
    /// The script's name for a task type, for diagnostics. Empty for a type
    /// no loaded script declares.
    /// </summary>
    public string TaskTypeName(int taskType) => _taskTypes.NameOf(taskType);

    /// <summary>
    /// Registers a script constant unless something already owns the name,
    /// so the first registration wins rather than the last.
    /// </summary>
    private static void RegisterConstant(NativeRegistry natives, string name, int value)
    {
        if (!natives.Contains(name))
        {
            natives.RegisterConstant(name, value);
        }
    }

    /// <summary>
    /// DefineWeaponType(weaponID, name, ...) appends one weapon, read in the
    /// declaration order weapon.qvm passes the arguments.
    /// </summary>
    /// <remarks>
    /// A duplicate id is fatal rather than last-wins.
    /// </remarks>
    private QvmValue Define(QvmCallContext call)
    {
        // The id comes first and is checked before anything else is read, so a duplicate fails
        // before any other arguments are read.
        int weaponId = call.GetInt32(0);
        if (_byId.ContainsKey(weaponId))
        {
            throw new EngineFatalException($"Weapon ID {weaponId} not unique");
        }

        // Starts from 0, so if every id is negative this stays 0.
        MaximumWeaponId = Math.Max(MaximumWeaponId, weaponId);

        // Both task bindings are read from argument 47 on, the projectile's
        // first, each led by its task type.
        string scriptId = call.GetString(1);
        // Bindings have variable length. The cursor advances past the projectile binding, and the
        // weapon binding starts wherever that one ended.
        int cursor = ProjectileTaskTypeArgument;
        WeaponTaskBinding projectile = ReadTaskBinding(call, ref cursor);
        WeaponTaskBinding weapon = ReadTaskBinding(call, ref cursor);

        WeaponType entry = new()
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
            Weapon = weapon,
        };
        // Both collections are updated together. The ContainsKey check above means Add cannot
        // throw here.
        _weapons.Add(entry);
        _byId.Add(weaponId, entry);

        // The script id becomes a constant for the weapon id, unless the
        // name is already taken.
        if (scriptId.Length > 0 && !call.Interpreter.Natives.Contains(scriptId))
        {
            call.Interpreter.Natives.RegisterConstant(scriptId, weaponId);
        }

        // The script gets 1 back on success; failures throw instead of returning a value.
        return QvmValue.FromInt32(1);
    }

    // The layouts of the two tasks are in WeaponTaskParameters.Read.
    private WeaponTaskBinding ReadTaskBinding(QvmCallContext call, ref int cursor)
    {
        // The task type is read first, which tells Read how the rest of the binding is laid out.
        int taskType = call.GetInt32(cursor++);
        return WeaponTaskParameters.Read(TaskTypeName(taskType), taskType, call, ref cursor);
    }
}
