namespace FentaTec.Engine.Tasks;

using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Diagnostics;

/// <summary>
/// The set of task types that can be instantiated, each backed by its C# class.
/// </summary>
/// <remarks>
/// Replaces <c>_typeTable</c> in <c>binary/QTask.c</c>. The original dereferenced a NULL <c>Class</c>
/// pointer whenever a level named an unregistered type; here that is an
/// <see cref="EngineFatalException"/> thrown up front and naming the type that was asked for.
/// </remarks>
public sealed class TaskTypeRegistry {
    private const string LogCategory = "Tasks";

    /// <summary>Receives diagnostics about registrations and declarations; discards them by default.</summary>
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Keys compare ordinally, so task type names are case-sensitive and "Foo" and "foo" are two
    /// types.
    /// </summary>
    private readonly Dictionary<string, TaskType> _types = new(StringComparer.Ordinal);
    /// <summary>
    /// Indexed by TaskType.Id; an entry's slot is reused rather than appended when a class later
    /// implements a declared name, so ids stay stable.
    /// </summary>
    private readonly List<TaskType> _byId = [];

    /// <param name="logger">Receives recoverable diagnostics; a <see cref="NullLogger"/> when <see langword="null"/>.</param>
    public TaskTypeRegistry(IFentaTecLogger? logger = null) {
        _logger = logger ?? NullLogger.Instance;
    }

    public int Count => _types.Count;

    /// <summary>Every registered type, indexable by <see cref="TaskType.Id"/>.</summary>
    public IReadOnlyList<TaskType> Types => _byId;

    /// <summary>Registers <typeparamref name="T"/> under <paramref name="name"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    /// <exception cref="InvalidOperationException">A type by that name is already registered.</exception>
    public TaskType Register<T>(string name, TaskType? parent = null) where T : GameTask, new()
        => Register(name, () => new T(), parent);

    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    /// <exception cref="InvalidOperationException">A type by that name is already registered.</exception>
    public TaskType Register(string name, Func<GameTask> factory, TaskType? parent = null) {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(factory);
        // A new name takes the next free slot; a declaration-only name overrides this with the id
        // it already holds.
        int id = _byId.Count;
        // A level data's task file can declare a task type no class implements yet (see Declare).
        // A class arriving under that name gives the declaration its implementation.
        if (_types.TryGetValue(name, out TaskType? existing)) {
            if (!existing.IsDeclarationOnly) {
                throw new InvalidOperationException($"The task type '{name}' is already registered.");
            }

            // Removed before the Add below, which would otherwise throw on the duplicate key.
            _types.Remove(name);
            id = existing.Id;
        }

        var type = new TaskType(id, name, parent, factory, isDeclarationOnly: false);
        // Read the script parameters off a scratch instance rather than asking for them on the
        // class.
        type.Parameters = ReadCompiledParameters(type);
        // A class taking over a level data file's declaration is checked against what the file
        // declared, and the type stays declared.
        if (existing is { IsDeclared: true, TakesDeclaredParameters: false }) {
            VerifyAgainstDeclaration(type, existing.Parameters);
            type.IsDeclared = true;
        }
        _types.Add(name, type);
        // Either appends a fresh id or overwrites the declaration-only entry in its existing slot;
        // the list never grows by more than one.
        if (id == _byId.Count) {
            _byId.Add(type);
        } else {
            _byId[id] = type;
        }
        return type;
    }

    /// <summary>
    /// Registers <typeparamref name="T"/> as a level data file's declared task type: built from
    /// the <see cref="DeclaredTask"/> chain its header names, which reads the parameters the
    /// file's type table declared.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    /// <exception cref="InvalidOperationException">A type by that name is already registered.</exception>
    public TaskType RegisterDeclared<T>(string name, TaskType? parent = null) where T : DeclaredTask, new() {
        ArgumentException.ThrowIfNullOrEmpty(name);
        IReadOnlyList<TaskParameter> parameters;
        // Read before Register: Register replaces a declaration-only entry outright, taking its
        // Parameters along with it. A name that was never declared has nothing to carry forward.
        IReadOnlyList<TaskParameter> carried;
        // When no entry exists, declared stays null, which the null-conditional below reads as not
        // declared.
        if (_types.TryGetValue(name, out TaskType? declared) && declared.IsDeclared) {
            carried = declared.Parameters;
        } else {
            IReadOnlyList<TaskParameter> none = [];
            carried = none;
        }
        parameters = carried;
        bool wasDeclared = declared?.IsDeclared ?? false;

        // Register would otherwise leave the scratch-read parameters in place; the three
        // assignments after it restore the declared list and flag.
        // Marked so that Register adopts the declaration rather than checking the scratch read
        // against it.
        if (declared is { IsDeclarationOnly: true }) {
            declared.TakesDeclaredParameters = true;
        }
        TaskType type = Register(name, () => new T(), parent);
        // Set so that a later Declare adopts the file's parameters instead of verifying against
        // them.
        type.TakesDeclaredParameters = true;
        type.Parameters = parameters;
        type.IsDeclared = wasDeclared;
        return type;
    }

    /// <summary>
    /// Registers <typeparamref name="T"/> as the class behind <paramref name="name"/>, replacing
    /// whichever class had it. The Itasks' own init functions use this to wire a second
    /// implementation over a generic one.
    /// </summary>
    /// <remarks>
    /// Kept apart from <see cref="Register"/> so that a name colliding with one registered is, as
    /// there, only ever a bug.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    /// <exception cref="KeyNotFoundException">Nothing is registered under <paramref name="name"/>.</exception>
    public TaskType Replace<T>(string name) where T : GameTask, new()
        => Replace(name, () => new T());

    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    /// <exception cref="KeyNotFoundException">Nothing is registered under <paramref name="name"/>.</exception>
    public TaskType Replace(string name, Func<GameTask> factory) {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(factory);
        if (!_types.TryGetValue(name, out TaskType? type) || type.IsDeclarationOnly) {
            throw new KeyNotFoundException($"No class implements the task type '{name}'.");
        }

        // Captured before the reread below overwrites Parameters, so the check compares the old
        // list against the new class.
        IReadOnlyList<TaskParameter> declared = type.Parameters;
        type.Reimplement(factory, null);
        // The scratch read belongs with the class the factory now makes.
        type.Parameters = ReadCompiledParameters(type);
        // Only when a data file already declared the task type is the adopted class checked
        // against what the type carried before.
        if (type.IsDeclared) {
            // This may throw EngineFatalException after the factory has already been swapped,
            // leaving the new class in place.
            VerifyAgainstDeclaration(type, declared);
        }
        _logger.Debug(LogCategory, $"Task type '{name}' is now made by another class.");
        return type;
    }

    /// <summary>
    /// Like <see cref="Replace(string, Func{GameTask})"/>, but binds <paramref name="adapter"/> to
    /// the type first -- the C's <c>QTask_TypeAddAdapter</c> (<c>SetupCustomClasses</c>'s CUSTOMIZE
    /// objects).
    /// </summary>
    /// <remarks>
    /// Unlike that overload, this one neither rereads <see cref="TaskType.Parameters"/> nor checks
    /// them against a declaration.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    /// <exception cref="KeyNotFoundException">Nothing is registered under <paramref name="name"/>.</exception>
    public TaskType Replace(string name, Func<GameTask> factory, ITaskParameterAdapter adapter) {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(adapter);
        if (!_types.TryGetValue(name, out TaskType? type) || type.IsDeclarationOnly) {
            throw new KeyNotFoundException($"No class implements the task type '{name}'.");
        }

        // Parameters keep whatever the type already carried, because Declare adopts them as they
        // stand once an adapter is set.
        type.Reimplement(factory, adapter);
        _logger.Debug(LogCategory, $"Task type '{name}' is now made by another class, its parameters adapted.");
        return type;
    }

    /// <summary>
    /// Registers data a level data resource file's type table declared for a task type that may
    /// have no class behind it yet.
    /// </summary>
    /// <remarks>
    /// A type that already has a class is checked against the declaration, unless it takes the
    /// declared parameters as they stand.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
    public TaskType Declare(string name, IReadOnlyList<TaskParameter> parameters) {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(parameters);
        if (_types.TryGetValue(name, out TaskType? existing)) {
            // A declaration-only entry, a class that reads declared parameters, or one bound to a
            // parameter adapter takes the file's parameters as they stand; any other class is
            // checked against them.
            if (existing.IsDeclarationOnly || existing.TakesDeclaredParameters || existing.ParameterAdapter != null) {
                // Copied so that later changes to the caller's list do not reach the registry.
                existing.Parameters = [.. parameters];
                existing.IsDeclared = true;
                return existing;
            }

            VerifyAgainstDeclaration(existing, parameters);
            // Only reached when verification did not throw; a fatal mismatch leaves IsDeclared
            // unchanged.
            existing.IsDeclared = true;
            return existing;
        }

        // A declaration-only entry is made by DeclaredTask until Register gives the name a class,
        // keeping this id.
        var type = new TaskType(_byId.Count, name, parent: null,
            () => new DeclaredTask(),
            isDeclarationOnly: true)
        {
            Parameters = [.. parameters],
            IsDeclared = true,
        };
        _types.Add(name, type);
        _byId.Add(type);
        _logger.Debug(LogCategory, $"Declared task type '{name}' with {parameters.Count} parameters (no class yet).");
        return type;
    }

    public bool TryGet(string name, [NotNullWhen(true)] out TaskType? type) {
        // Null is rejected here, but an empty name simply is not found.
        ArgumentNullException.ThrowIfNull(name);
        return _types.TryGetValue(name, out type);
    }

    /// <returns>The task type registered under <paramref name="name"/>.</returns>
    /// <exception cref="EngineFatalException"><paramref name="name"/> is not registered.</exception>
    public TaskType Get(string name) {
        if (!TryGet(name, out TaskType? type)) {
            // The C formats NULL with %s and aborts; the actionable bit is which type was missing.
            throw new EngineFatalException($"QTask type \"{name}\" not defined");
        }

        return type;
    }

    /// <summary>
    /// The class's declared script parameters, carried as the read-only collection
    /// <see cref="TaskType.Parameters"/> promises.
    /// </summary>
    private static IReadOnlyList<TaskParameter> ReadCompiledParameters(TaskType type)
        => [.. type.CreateInstance().GetDeclaredScriptParameters()];

    /// <remarks>
    /// <para>
    /// This is QTask_TypeRegister's "Task type '...' in data file does not match '...' from task
    /// class!" check, moved here to assignment time.
    /// </para>
    /// <para>
    /// Differing counts, names, and base types that consume the same number of script arguments
    /// are only warned about. Base types that consume different numbers of script arguments, or
    /// that are variable length, fail with an <see cref="EngineFatalException"/>.
    /// </para>
    /// </remarks>
    private void VerifyAgainstDeclaration(TaskType type, IReadOnlyList<TaskParameter> declared) {
        IReadOnlyList<TaskParameter> compiled = type.Parameters;

        // Compare by position up to the smaller count: a missing parameter tail is only
        // diagnosed, never repaired.
        int common = Math.Min(compiled.Count, declared.Count);
        if (compiled.Count != declared.Count) {
            // Whichever list is longer holds the unmatched tail; for example, a declaration of 5
            // against a class with 3 names declared parameters 3 and 4.
            IReadOnlyList<TaskParameter> fromClass = declared.Count > compiled.Count ? declared : compiled;
            string dropped = string.Join(", ", fromClass.Skip(common).Select(parameter => $"'{parameter.Name}'"));
            _logger.Warning(LogCategory, declared.Count > compiled.Count
                ? $"Task type '{type.Name}' declares {declared.Count} parameters in level data and its " +
                  $"class carries {compiled.Count}; {dropped} are read and dropped."
                : $"Task type '{type.Name}' declares {declared.Count} parameters in level data and its " +
                  $"class carries {compiled.Count}; {dropped} read as zero.");
        }

        for (int index = 0; index < common; index++) {
            ScriptParamType classBase = ScriptParamTypeInfo.GetBaseType(compiled[index].Type);
            ScriptParamType dataBase = ScriptParamTypeInfo.GetBaseType(declared[index].Type);
            // Same base type means the stream decodes identically, so a differing name is cosmetic
            // and only warned about.
            if (classBase == dataBase) {
                if (!string.Equals(compiled[index].Name, declared[index].Name, StringComparison.Ordinal)) {
                    _logger.Warning(LogCategory,
                        $"Task type '{type.Name}' parameter {index} is named '{declared[index].Name}' in level data " +
                        $"but '{compiled[index].Name}' in its class.");
                }
                continue;
            }

            // Base types that differ but consume the same number of script arguments are warned
            // about, not repaired: the class's read is what decodes the stream.
            if (ScriptParamTypeInfo.GetArgumentCount(classBase) != ScriptParamTypeInfo.GetArgumentCount(dataBase) ||
                ScriptParamTypeInfo.IsVariableLength(classBase) || ScriptParamTypeInfo.IsVariableLength(dataBase)) {
                throw new EngineFatalException(
                    $"Task type '{type.Name}' parameter {index} ('{declared[index].Name}') is declared as " +
                    $"{ScriptParamTypeInfo.GetName(declared[index].Type)} in level data but as " +
                    $"{ScriptParamTypeInfo.GetName(compiled[index].Type)} in its class, and the two consume " +
                    "different numbers of script arguments.");
            }

            _logger.Warning(LogCategory,
                $"Task type '{type.Name}' parameter {index} is declared as {ScriptParamTypeInfo.GetName(declared[index].Type)} " +
                $"('{declared[index].Name}') in level data but as {ScriptParamTypeInfo.GetName(compiled[index].Type)} " +
                $"('{compiled[index].Name}') in its class.");
        }
    }
}
