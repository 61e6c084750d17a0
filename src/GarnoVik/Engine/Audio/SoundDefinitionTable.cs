using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Engine.Audio;

/// <summary>
/// The <c>DefineSound</c> table as the engine keeps it: a list of roots, a name index and
/// the group under construction, and nothing else.
/// </summary>
public sealed class SoundDefinitionTable : ISoundDefinitionLookup
{
    /// <summary>
    /// Roots keep the script's definition order; a group's elements live only in its own Children
    /// list.
    /// </summary>
    readonly List<SoundDefinition> _roots = [];
    /// <summary>
    /// Names are indexed ordinally, so names that differ only in case are separate entries.
    /// </summary>
    readonly Dictionary<string, SoundDefinition> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// A stack lets Add always append to the innermost group that is open.
    /// </summary>
    readonly Stack<List<SoundDefinition>> _open = new();

    /// <summary>The roots, in the order the script defined them.</summary>
    public IReadOnlyList<SoundDefinition> Roots => _roots;

    /// <summary>How many definitions the table holds, roots and group elements together.</summary>
    public int Count => _byName.Count;

    /// <summary>Forgets every definition.</summary>
    public void Clear()
    {
        _roots.Clear();
        _byName.Clear();
        // Dropping the open groups as well keeps a group left over from an earlier run from taking
        // the next definitions.
        _open.Clear();
    }

    /// <summary>Finds the definition a name refers to.</summary>
    public bool TryResolve(string name, out SoundDefinition? definition)
    {
        // An empty name never resolves, even though nothing keeps a definition from being added
        // with one.
        if (string.IsNullOrEmpty(name))
        {
            definition = null;
            return false;
        }

        return _byName.TryGetValue(name, out definition);
    }

    /// <summary>
    /// Adds a definition to whatever the script has open — the open group while one is under
    /// construction, the root list otherwise — and to the name index.
    /// </summary>
    public void Add(SoundDefinition definition)
    {
        // The definition is added to the list even when its name is already indexed, so Count can
        // be lower than the number of definitions held.
        ArgumentNullException.ThrowIfNull(definition);

        (_open.Count > 0 ? _open.Peek() : _roots).Add(definition);

        // The first definition a name gets is the one the name resolves to.
        _byName.TryAdd(definition.Name, definition);
    }

    /// <summary>
    /// Adds a group named by the first argument and keeps its element list open while the
    /// remaining arguments are read. Returns how many arguments were read.
    /// </summary>
    public int DefineGroup(QvmCallContext call)
    {
        var elements = new List<SoundDefinition>();

        // The group is added before its element list is opened, so it lands in the enclosing list
        // and not inside itself.
        Add(new SoundDefinition { Name = call.GetString(0), BankKey = string.Empty, Kind = SoundDefinitionKind.Group, Children = elements });

        int consumed = 1;
        _open.Push(elements);

        try
        {
            for (; consumed < call.ArgumentCount; consumed++)
            {
                // Each argument is read only to advance; the values themselves are not kept.
                call.GetInt32(consumed);
            }
        }
        finally
        {
            // Popping in finally keeps the stack balanced when an argument read throws, so later
            // definitions do not go into a half-read group.
            _open.Pop();
        }

        return consumed;
    }

    /// <summary>Runs a table resource through <paramref name="natives"/> and tells whether it resolved.</summary>
    /// <remarks>The shared API the registry's load path goes through.</remarks>
    public bool Run(ResourceRegistry resources, NativeRegistry natives, string resource)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(resource);

        if (!resources.TryLoad(resource, out var memory))
        {
            return false;
        }

        QvmProgram program;

        try
        {
            program = QvmProgram.Read(memory);
        }
        catch (QvmFormatException e)
        {
            // A file that fails to parse stops the engine with the resource named, instead of
            // counting as a missing file.
            throw new EngineFatalException($"Couldn't load script: {resource}", e);
        }

        // A group left open by an earlier failed run must not receive this script's definitions.
        _open.Clear();
        var interpreter = new QvmInterpreter(program, natives);
        var error = interpreter.Run();

        if (error != QvmError.Ok)
        {
            // A script fault is fatal, whereas a missing resource only returns false.
            throw new EngineFatalException($"{resource} faulted with {error}: {interpreter.ErrorMessage}");
        }

        return true;
    }
}
