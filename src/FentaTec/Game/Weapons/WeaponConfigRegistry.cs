using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Weapons;

/// <summary>
/// Builds the weapon configuration from the game's own script rather than from
/// hand-coded numbers: <c>LOCAL:weapons/weaponconfig.qvm</c> is a .qvm program whose
/// calls construct a tree of weapon records. The registry registers the
/// <c>WeaponConfig</c> / <c>WeaponConfigContainer</c> task types, runs the script through
/// the QVM interpreter, collects the weapon records from the task tree, and reads their
/// values back by label.
/// </summary>
public sealed class WeaponConfigRegistry
{
    /// <summary>The script resource that emits the weapon records.</summary>
    public const string ScriptResource = "LOCAL:weapons/weaponconfig.qvm";

    /// <summary>The Game Task type a weapon record construct builds.</summary>
    public const string WeaponConfigType = "WeaponConfig";

    /// <summary>The Game Task type a weapon container construct builds.</summary>
    public const string WeaponConfigContainerType = "WeaponConfigContainer";

    /// <summary>
    /// The <see cref="Load"/> result when the script resource is absent.
    /// </summary>
    public const int NoScript = -1;

    /// <summary>
    /// The category tag every message from this registry is logged under.
    /// </summary>
    private const string LogCategory = "Weapons";

    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Keeps every record, duplicate ids included, in tree order.
    /// </summary>
    private readonly List<WeaponConfigTask> _weapons = [];
    /// <summary>
    /// Holds the first record seen for each id; later duplicates stay only in the list.
    /// </summary>
    private readonly Dictionary<int, WeaponConfigTask> _byId = [];

    /// <summary>Creates a registry.</summary>
    /// <param name="logger">Logger; without one, nothing is logged.</param>
    public WeaponConfigRegistry(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Registered weapon records, in script emission order.</summary>
    public IReadOnlyList<WeaponConfigTask> Weapons => _weapons;

    /// <summary>Registered weapon records keyed by weapon id.</summary>
    public IReadOnlyDictionary<int, WeaponConfigTask> ById => _byId;

    /// <summary>
    /// Registers the weapon record and container task types so the script's construct calls
    /// build the records. A same-named type that is already registered and is not
    /// declaration-only stays in place.
    /// </summary>
    public static void RegisterTypes(TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(types);
        // A declaration-only type is replaced so the construct calls build a WeaponConfigTask; any
        // fuller registration is kept as is.
        if (!types.TryGet(WeaponConfigType, out TaskType existingConfig) || existingConfig.IsDeclarationOnly)
        {
            types.Register<WeaponConfigTask>(WeaponConfigType);
        }

        if (!types.TryGet(WeaponConfigContainerType, out TaskType existing) || existing.IsDeclarationOnly)
        {
            types.Register<WeaponConfigContainerTask>(WeaponConfigContainerType);
        }
    }

    /// <summary>
    /// Runs the weapon configuration script and collects the weapon records it emits into
    /// <paramref name="tree"/>. Missing resource is a no-op (<c>-1</c>); a faulting script
    /// is fatal, since a half-built configuration would silently misdefine the weapons.
    /// </summary>
    /// <param name="resources">Resource registry that backs the <c>LOCAL:</c> path.</param>
    /// <param name="natives">Natives the script calls.</param>
    /// <param name="tree">Task tree the emitted records join.</param>
    /// <returns>Number of weapon records registered; <c>-1</c> when the resource is absent.</returns>
    public int Load(ResourceRegistry resources, NativeRegistry natives, TaskTree tree)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(tree);
        // Cleared before the resource check, so a missing script also leaves the registry empty
        // rather than holding a previous load.
        _weapons.Clear();
        _byId.Clear();

        ReadOnlyMemory<byte> bytes = default;
        // An absent resource returns -1, not 0, so callers can tell "no script" from "script
        // emitted no records".
        if (!resources.TryLoad(ScriptResource, out bytes))
        {
            return NoScript;
        }

        QvmProgram program;
        try
        {
            program = QvmProgram.Read(bytes);
        }
        catch (QvmFormatException ex)
        {
            // A malformed program is fatal, the same as a runtime fault.
            throw new EngineFatalException($"Couldn't load script: {ScriptResource}", ex);
        }

        var interpreter = new QvmInterpreter(program, natives);
        QvmError error = interpreter.Run();

        // Any error aborts before collecting, so a partly run script never registers records.
        if (error != QvmError.None)
        {
            throw new EngineFatalException(
                $"{ScriptResource} faulted with {error}: {interpreter.ErrorMessage}");
        }

        // Walks the whole tree from the root, so records already in the tree before this load are
        // collected too.
        Collect(tree.Root);
        _logger.Information(LogCategory, $"Registered {_weapons.Count} weapon(s).");
        return _weapons.Count;
    }

    /// <summary>
    /// Publishes each loaded record's script id as a native constant holding its weapon id.
    /// Records with an empty script id are skipped, and names already registered are never
    /// overridden.
    /// </summary>
    /// <returns>Number of constants published.</returns>
    public int PublishScriptIds(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        int published = 0;
        foreach (WeaponConfigTask weapon in _weapons)
        {
            // An empty script id gives no name to publish.
            if (weapon.ScriptId.Length == 0)
            {
                continue;
            }

            // A name already registered is left alone and not counted, so the return value can be
            // lower than the record count.
            if (!natives.Contains(weapon.ScriptId))
            {
                natives.RegisterConstant(weapon.ScriptId, weapon.WeaponId);
                published++;
            }
        }

        return published;
    }

    /// <summary>Looks up a record by id.</summary>
    public bool TryGet(int weaponId, out WeaponConfigTask weapon) => _byId.TryGetValue(weaponId, out weapon!);

    /// <summary>
    /// Folds the loaded configuration into a roster's records.
    /// </summary>
    public void AttachTo(WeaponTypeRegistry roster)
    {
        ArgumentNullException.ThrowIfNull(roster);
        roster.ApplyRetailConfig(this);
    }

    /// <summary>
    /// Reads a record's real-valued tag: the last parameter of the first declared descendant
    /// with that label whose value is a float. Returns whether the tag is present.
    /// </summary>
    public static bool TryGetRealTag(WeaponConfigTask weapon, string tag, out float value)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        ArgumentNullException.ThrowIfNull(tag);
        foreach (GameTask task in weapon.Descendants())
        {
            // Only declared tasks carry parameter values; a label match with no parameters is
            // skipped and the search goes on.
            if (task is DeclaredTask declared
                && string.Equals(task.Label, tag, StringComparison.Ordinal)
                && task.Type.Parameters.Count > 0)
            {
                object? last = declared.GetValue(task.Type.Parameters.Count - 1);
                // A matching label whose last value is not a float is skipped, so a later
                // same-labelled descendant can still supply the tag.
                if (last is float f)
                {
                    value = f;
                    return true;
                }
            }
        }

        // A missing tag reads as 0 with false; callers must check the result and not rely on the
        // value.
        value = 0;
        return false;
    }

    /// <summary>
    /// Reads a record's string-valued tag: the last parameter of the first declared descendant
    /// with that label whose value is a string. Returns whether the tag is present.
    /// </summary>
    public static bool TryGetStringTag(WeaponConfigTask weapon, string tag, out string value)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        ArgumentNullException.ThrowIfNull(tag);
        foreach (GameTask task in weapon.Descendants())
        {
            if (task is DeclaredTask declared
                && string.Equals(task.Label, tag, StringComparison.Ordinal)
                && task.Type.Parameters.Count > 0
                && declared.GetValue(task.Type.Parameters.Count - 1) is string s)
            {
                value = s;
                return true;
            }
        }

        // A missing tag gives an empty string and false.
        value = string.Empty;
        return false;
    }

    private void Collect(GameTask task)
    {
        foreach (GameTask child in task.Children)
        {
            // Recursion carries on under a record, so records nested inside other records or
            // containers are all collected, in depth-first order.
            if (child is WeaponConfigTask weapon)
            {
                _weapons.Add(weapon);
                _byId.TryAdd(weapon.WeaponId, weapon);
            }

            Collect(child);
        }
    }
}
