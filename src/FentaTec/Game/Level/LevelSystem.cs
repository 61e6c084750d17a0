/*
 * Keeps an ordered list of named level systems, each of which builds part of a level from a build
 * object. It also keeps a queue of edits that reshape such lists. Names are unique under ordinal
 * comparison, and inserts and replacements are placed relative to an existing name. BuildAll calls
 * the systems in list order, so list order is construction order.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Game.Level;

public interface ILevelSystem<TBuild>
    where TBuild : LevelBuild
{
    public string Name { get; }

    public void Build(TBuild build);
}

public sealed class LevelSystem<TBuild> : ILevelSystem<TBuild>
    where TBuild : LevelBuild
{
    private readonly Action<TBuild> _build;

    public LevelSystem(string name, Action<TBuild> build)
    {
        _build = build ?? throw new ArgumentNullException(nameof(build));
        // Blank names are rejected because the list finds and compares systems only by name.
        Name = string.IsNullOrWhiteSpace(name)
            ? throw new ArgumentException("A level system needs a name.", nameof(name))
            : name;
    }

    public string Name { get; }

    public void Build(TBuild build)
    {
        _build(build);
    }

    public override string ToString() => Name;
}

public sealed class LevelSystems<TBuild> : IReadOnlyList<ILevelSystem<TBuild>>
    where TBuild : LevelBuild
{
    readonly List<ILevelSystem<TBuild>> _systems = [];

    public int Count => _systems.Count;

    public ILevelSystem<TBuild> this[int index] => _systems[index];

    /// <summary>
    /// Returns this so calls can chain. A null system or a duplicate name throws and leaves the
    /// list unchanged.
    /// </summary>
    public LevelSystems<TBuild> Add(ILevelSystem<TBuild> system)
    {
        Check(system);
        _systems.Add(system);
        return this;
    }

    public LevelSystems<TBuild> InsertBefore(string name, ILevelSystem<TBuild> system)
    {
        Check(system);
        // The duplicate check runs before the lookup, and a missing name throws
        // KeyNotFoundException. With [a, b], InsertBefore("b", c) gives [a, c, b].
        _systems.Insert(IndexOf(name), system);
        return this;
    }

    public LevelSystems<TBuild> InsertAfter(string name, ILevelSystem<TBuild> system)
    {
        Check(system);
        // With [a, b], InsertAfter("a", c) gives [a, c, b].
        _systems.Insert(IndexOf(name) + 1, system);
        return this;
    }

    public LevelSystems<TBuild> Replace(string name, ILevelSystem<TBuild> system)
    {
        ArgumentNullException.ThrowIfNull(system);
        int at = IndexOf(name);
        // The old entry is removed before Check, so the replacement may keep the replaced system's
        // name.
        _systems.RemoveAt(at);
        Check(system);
        _systems.Insert(at, system);
        return this;
    }

    public bool Remove(string name)
    {
        // Unlike the insert methods, a missing name returns false instead of throwing.
        int at = _systems.FindIndex(s => string.Equals(s.Name, name, StringComparison.Ordinal));
        if (at < 0)
        {
            return false;
        }

        _systems.RemoveAt(at);
        return true;
    }

    public void BuildAll(TBuild build)
    {
        ArgumentNullException.ThrowIfNull(build);
        // One build is passed to every system in order. An exception from a system stops the
        // remaining ones, and changing the list during the loop makes the enumerator throw.
        foreach (ILevelSystem<TBuild> system in _systems)
        {
            system.Build(build);
        }
    }

    public IEnumerator<ILevelSystem<TBuild>> GetEnumerator() => _systems.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    private int IndexOf(string name)
    {
        // Ordinal, case-sensitive match.
        int at = _systems.FindIndex(s => string.Equals(s.Name, name, StringComparison.Ordinal));
        return at < 0
            ? throw new KeyNotFoundException("No level system is named '" + name + "'.")
            : at;
    }

    private void Check(ILevelSystem<TBuild> system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Rejects null and any name already listed, compared ordinally.
        if (_systems.Exists(s => string.Equals(s.Name, system.Name, StringComparison.Ordinal)))
        {
            throw new ArgumentException("A level system named '" + system.Name + "' is already listed.", nameof(system));
        }
    }
}

/// <summary>
/// Stores each edit with its build type so that one object can carry edits for lists of several
/// build types.
/// </summary>
public sealed class LevelSystemEdits
{
    private readonly List<(Type Build, Delegate Edit)> _edits = [];

    public int Count => _edits.Count;

    public LevelSystemEdits Add<TBuild>(Action<LevelSystems<TBuild>> edit)
        where TBuild : LevelBuild
    {
        ArgumentNullException.ThrowIfNull(edit);
        _edits.Add((typeof(TBuild), edit));
        return this;
    }

    public LevelSystems<TBuild> Apply<TBuild>(LevelSystems<TBuild> systems)
        where TBuild : LevelBuild
    {
        ArgumentNullException.ThrowIfNull(systems);
        foreach ((Type build, Delegate edit) in _edits)
        {
            // Requires an exact type match, so an edit registered for a base or derived build type
            // is not applied. Matching edits run in the order they were added, and the same list
            // is returned.
            if (build == typeof(TBuild))
            {
                ((Action<LevelSystems<TBuild>>)edit)(systems);
            }
        }

        return systems;
    }
}
