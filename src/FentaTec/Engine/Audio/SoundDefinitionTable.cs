using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Audio;

/// <summary>
/// The global sound definition table the `DefineSound` / `DefineGroup` / `DefineGraph` vm calls build:
/// the top-level definitions in registration order, the case-sensitive name lookup, and the open group
/// scopes definitions are appended to.
/// </summary>
public sealed class SoundDefinitionTable : ISoundDefinitionLookup
{
    private readonly List<SoundDefinition> _roots = [];
    /// <summary>
    /// Ordinal comparison makes lookup case-sensitive and culture-independent.
    /// </summary>
    private readonly Dictionary<string, SoundDefinition> _byName = new(StringComparer.Ordinal);

    // The open group member lists: a definition lands in the innermost one, or in the root list when none is open.
    private readonly Stack<List<SoundDefinition>> _open = [];

    /// <summary>Gets the top-level definitions in registration order</summary>
    public IReadOnlyList<SoundDefinition> Roots => _roots;

    /// <summary>Gets the number of named definitions in the table</summary>
    public int Count => _byName.Count;

    /// <summary>Discards every definition and open group</summary>
    public void Clear()
    {
        // All three collections are reset together so no group scope outlives the definitions it
        // was collecting.
        _roots.Clear();
        _byName.Clear();
        _open.Clear();
    }

    /// <inheritdoc />
    public bool TryResolve(string name, out SoundDefinition? definition)
    {
        // Null or empty names never match, even if a definition was registered under an empty
        // name.
        if (string.IsNullOrEmpty(name))
        {
            definition = null;
            return false;
        }

        // An ordinal, case-sensitive match.
        return _byName.TryGetValue(name, out definition);
    }

    /// <summary>Appends a definition to the innermost open group, or the root list; the first definition of a name wins the lookup</summary>
    public void Add(SoundDefinition definition)
    {
        // A null definition throws here. The TryAdd below keeps the earlier entry on a duplicate
        // name, so later ones stay reachable only through the root or group lists.
        ArgumentNullException.ThrowIfNull(definition);

        (_open.Count > 0 ? _open.Peek() : _roots).Add(definition);
        // Members of a group are registered by name too, so a nested definition resolves like a
        // top-level one.
        _ = _byName.TryAdd(definition.Name, definition);
    }

    /// <summary>Builds the `DefineGroup(name, member...)` definition from its vm argument list, reading each
    /// member argument while the group is open</summary>
    /// <returns>The number of arguments read</returns>
    public int DefineGroup(QvmCallContext call)
    {
        var name = call.GetString(0);
        var children = new List<SoundDefinition>();
        var entry = new SoundDefinition
        {
            Name = name,
            BankKey = string.Empty,
            Kind = SoundDefinitionKind.Group,
            Children = children,
        };

        // The group is added to its enclosing scope before its own scope opens, so it is never
        // listed among its own children.
        Add(entry);

        var argument = 1;
        // While this scope is on the stack, definitions made as members are read land in this
        // group's children.
        _open.Push(children);

        try
        {
            while (argument < call.ArgumentCount)
            {
                // Each member argument is read as an integer and its value discarded; only the
                // reading matters.
                _ = call.GetInt32(argument++);
            }
        }
        finally
        {
            // The scope is popped even if reading a member throws, so a failure cannot leave later
            // definitions routed into this group.
            _ = _open.Pop();
        }

        // On return this equals call.ArgumentCount, one past the last member.
        return argument;
    }

    /// <summary>Runs `resource`'s `sounds.qvm` program against the registered natives, appending its
    /// definitions to the table</summary>
    /// <returns>Whether the file was found</returns>
    public bool Run(ResourceRegistry resources, NativeRegistry natives, string resource)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(resource);

        // A missing resource is the only non-throwing failure; the caller turns it into a warning.
        if (!resources.TryLoad(resource, out var bytes))
        {
            return false;
        }

        QvmProgram program;

        try
        {
            program = QvmProgram.Read(bytes);
        }
        catch (QvmFormatException exception)
        {
            // A malformed program is fatal for the engine rather than being skipped like a missing
            // file.
            throw new EngineFatalException("Couldn't load script: " + resource, exception);
        }

        // Drops any group scope a previous run left open, so this file's top-level definitions go
        // to the root list.
        _open.Clear();

        var interpreter = new QvmInterpreter(program, natives);
        var error = interpreter.Run();

        // A runtime fault also throws. Definitions added before the fault stay in the table.
        if (error != QvmError.None)
        {
            throw new EngineFatalException(
                $"{resource} faulted with {error}: {interpreter.ErrorMessage}");
        }

        return true;
    }
}
