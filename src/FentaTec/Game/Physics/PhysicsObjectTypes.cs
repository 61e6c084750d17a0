/*
 * Builds the catalogue of physics object types from scripts. Register assigns an id to each task
 * type, publishes the ids and the resource constants as script constants, and binds the define
 * native to Define. Load then clears the list and runs every .qvm script under the directory, so
 * Load relies on Register having bound that native first. Each script call to the native reaches
 * Define, which decodes the argument layout into a record and appends it. TryFind searches that
 * list, and IsMovedBy checks it against the name-to-id map that Register filled.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Physics;

/// <summary>
/// The catalogue of physics obj models: every script below
/// <c>LOCAL:physicsobj</c> defines a set of them, each registering its
/// model, size, mass, contact points and the gameplay parameters
/// that follow the geometry.
/// </summary>
public sealed class PhysicsObjectTypes
{
    public const string Directory = "LOCAL:physicsobj";

    /// <summary>The native the scripts call to register a model.</summary>
    public const string DefineNative = "DefinePhysicsObjType";

    /// <summary>
    /// Arguments 0 to 9 are the header: 0 task type word, 1 id, 2 mass, 3 to 5 size, 6 name, 7
    /// description, 8 model and 9 contact point count. The contact points begin at index 10.
    /// </summary>
    private const int HeaderArguments = 10;
    /// <summary>
    /// Each contact point takes three integers followed by three floats.
    /// </summary>
    private const int PointArguments = 6;
    private const string LogCategory = "PhysicsObj";

    private readonly IReadOnlyList<(string Name, string TypeName)> _taskTypes;
    private readonly IReadOnlyList<(string Name, int Value)> _constants;
    private readonly List<PhysicsObjectType> _types = [];
    private readonly Dictionary<string, int> _typeIds = new(StringComparer.Ordinal);
    private readonly Dictionary<int, string> _typeNames = [];
    private readonly IFentaTecLogger _logger;

    /// <summary>The bound task types and resource constants.</summary>
    public PhysicsObjectTypes(
        IReadOnlyList<(string Name, string TypeName)> taskTypes,
        IReadOnlyList<(string Name, int Value)> constants,
        IFentaTecLogger? logger = null
    )
    {
        _taskTypes = taskTypes ?? throw new ArgumentNullException(nameof(taskTypes));
        _constants = constants ?? throw new ArgumentNullException(nameof(constants));
        _logger = logger ?? NullLogger.Instance;
    }

    public IReadOnlyList<PhysicsObjectType> Types => _types;

    /// <summary>Declares the physics task types and imports the constants.</summary>
    public void Register(NativeRegistry natives, TaskTypeRegistry? types)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // Without a registry, ids are numbered from 1 in list order, so the first task type gets 1
        // and the second gets 2.
        int fallback = 1;
        foreach ((string name, string typeName) in _taskTypes)
        {
            int id;
            if (types is null)
            {
                id = fallback;
                fallback = id + 1;
            }
            else
            {
                // A task type already in the registry keeps its id. An unknown one is declared
                // with an empty list and takes the id it is given.
                id = (types.TryGet(typeName, out TaskType? type)
                        ? type
                        : types.Declare(typeName, [])
                    ).Id;
            }

            _typeIds[typeName] = id;
            // This map is keyed by the low 16 bits, the same key Define looks names up by. If two
            // ids share those bits, the later name replaces the earlier one.
            _typeNames[id & 0xffff] = typeName;
            // A native already registered under this name keeps its value and is not overwritten.
            if (!natives.Contains(name))
            {
                natives.RegisterConstant(name, id);
            }
        }

        foreach ((string name, int value) in _constants)
        {
            if (!natives.Contains(name))
            {
                natives.RegisterConstant(name, value);
            }
        }

        natives.RegisterFunction(DefineNative, Define);
    }

    /// <summary>Compiles every physics obj script against the natives.</summary>
    public void Load(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);

        // Only the type list is cleared, so reloading replaces the catalogue. The task type maps
        // from Register are kept.
        _types.Clear();
        int scripts = ScriptTableLoader.WalkAndRun(fileSystem, resources, natives,
            Directory, "*.qvm", _logger);
        _logger.Information(LogCategory,
            $"{_types.Count} physics object types read from {scripts} scripts.");
    }

    /// <summary>The model registered under <paramref name="model"/>.</summary>
    public bool TryFind(string model, out PhysicsObjectType? type)
    {
        // This is a linear, ordinal search. Define rejects duplicate models, so at most one entry
        // can match.
        foreach (PhysicsObjectType entry in _types)
        {
            if (string.Equals(entry.Model, model, StringComparison.Ordinal))
            {
                type = entry;
                return true;
            }
        }

        type = null;
        return false;
    }

    /// <summary>
    /// Whether <paramref name="type"/> belongs to the given task type,
    /// compared on the low 16 bits of the task type id.
    /// </summary>
    public bool IsMovedBy(PhysicsObjectType type, string taskType)
    {
        ArgumentNullException.ThrowIfNull(type);
        return _typeIds.TryGetValue(taskType, out int id)
               && (id & 0xffff) == type.TaskType;
    }

    private QvmValue Define(QvmCallContext call)
    {
        string model = call.GetString(8);
        foreach (PhysicsObjectType entry in _types)
        {
            if (string.Equals(entry.Model, model, StringComparison.Ordinal))
            {
                // A repeated model name stops loading with a fatal exception instead of adding a
                // second entry.
                throw new EngineFatalException("Physics obj model " + model + " is defined multiple times.");
            }
        }

        // A negative count is clamped to zero, giving no contact points.
        var contacts = new PhysicsContactPointType[Math.Max(call.GetInt32(9), 0)];
        int argument = HeaderArguments;
        for (int i = 0; i < contacts.Length; i++)
        {
            contacts[i] = new PhysicsContactPointType(
                call.GetInt32(argument),
                call.GetInt32(argument + 1),
                call.GetInt32(argument + 2),
                call.GetSingle(argument + 3),
                call.GetSingle(argument + 4),
                call.GetSingle(argument + 5));
            argument += PointArguments;
        }

        // The two rest values follow the last point. With 2 points, the points fill arguments 10
        // to 21, rest speed is 22, the squared angular rest is 23, and the parameters start at 24.
        float restSpeed = call.GetSingle(argument);
        float restAngularVelocitySquared = call.GetSingle(argument + 1);
        argument += 2;

        // Every raw argument is kept, header included. The slice taken from it below holds only
        // the trailing gameplay parameters.
        var arguments = new QvmValue[call.ArgumentCount];
        for (int i = 0; i < arguments.Length; i++)
        {
            arguments[i] = call.GetValue(i);
        }

        int typeWord = call.GetInt32(0);
        // Only the low 16 bits of the word are stored. An index with no registered name gets an
        // empty name.
        int typeIndex = typeWord & 0xffff;
        _types.Add(new PhysicsObjectType(
            typeIndex,
            _typeNames.TryGetValue(typeIndex, out string? typeName) ? typeName : string.Empty,
            call.GetInt32(1),
            call.GetSingle(2),
            new Vector3f(call.GetSingle(3), call.GetSingle(4), call.GetSingle(5)),
            call.GetString(6),
            call.GetString(7),
            model,
            contacts,
            restSpeed,
            restAngularVelocitySquared,
            arguments.Length > argument ? arguments[argument..] : [],
            arguments));

        // The script receives 1 after each successful definition.
        return QvmValue.FromInt32(1);
    }
}
