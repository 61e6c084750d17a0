using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Engine.Configuration;

/// <summary>
/// A table of named <see cref="ConfigVariable"/>s that configuration loading, save
/// serialization, and external tooling read and write, by name and as text.
/// </summary>
/// <remarks>
/// <para>
/// Reconstructs the table <c>GameConfigLoad.c</c> builds per subsystem and the console's
/// reflective catalog of runtime task fields: a flat hash table of named variables that
/// declaration sites and the console communicate through, keyed by name, rather than the
/// console hardcoding each one. Official file <c>project/System/GameCode/ConfigLoad.c</c> line 369
/// (<c>GameConfigMainLoad</c>) shows the registration and the loaders writing through each
/// variable's own accessors, so this registry is a panel of independent variables rather than a
/// sharing of one piece of state.
/// </para>
/// <para>
/// Population is deliberately the engine's concern and this class's mechanism: the title
/// registers its <c>configtable_main.c</c> and <c>configtable_user.c</c> equivalents once its
/// subsystems are live, and registration order is preserved so a save registry written in that
/// order reads back in it. Names are matched without regard to case.
/// </para>
/// </remarks>
public sealed class ConfigVariableRegistry
{
    private const string LogCategory = "Config";

    private readonly IFentaTecLogger _logger;

    /// <summary>
    /// Name lookup ignores case, so "Fog" and "fog" clash when registered and resolve to the same
    /// variable when looked up.
    /// </summary>
    private readonly Dictionary<string, ConfigVariable> _variables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigVariableRegistry"/> class.
    /// </summary>
    /// <param name="logger">The diagnostic sink; defaults to <see cref="NullLogger"/>.</param>
    public ConfigVariableRegistry(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Gets the number of registered variables.
    /// </summary>
    public int Count => _variables.Count;

    /// <summary>
    /// Gets the registered variables, in registration order.
    /// </summary>
    public IReadOnlyCollection<ConfigVariable> Variables => _variables.Values;

    /// <summary>
    /// Registers a variable.
    /// </summary>
    /// <param name="variable">The variable to register.</param>
    /// <returns>The registered variable.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="variable"/> is <see langword="null" />.</exception>
    /// <exception cref="EngineFatalException">A variable of the same name is already registered.</exception>
    public ConfigVariable Register(ConfigVariable variable)
    {
        ArgumentNullException.ThrowIfNull(variable);

        // The variable handler hashes every name of the session into one shared table, so a clash
        // between two subsystems would silently shadow one by the other.
        bool inserted = _variables.TryAdd(variable.Name, variable);
        // A duplicate name is fatal rather than replacing the old entry; the first registration is
        // left in place.
        if (!inserted)
            throw new EngineFatalException($"Symbol \"{variable.Name}\" already registered in hash table");

        _logger.Trace(LogCategory, $"Registered variable '{variable.Name}'.");
        return variable;
    }

    /// <summary>
    /// Registers a boolean variable over an engine toggle.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Writes a new value; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The registered variable.</returns>
    public ConfigVariable RegisterBoolean(string name, Func<bool> get, Action<bool>? set = null)
    {
        return Register(ConfigVariable.Boolean(name, get, set));
    }

    /// <summary>
    /// Registers an integer variable over an engine value such as a resolution.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Writes a new value; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The registered variable.</returns>
    public ConfigVariable RegisterInteger(string name, Func<int> get, Action<int>? set = null)
    {
        return Register(ConfigVariable.Integer(name, get, set));
    }

    /// <summary>
    /// Registers a real variable over an engine value such as a graphics fraction.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Writes a new value; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The registered variable.</returns>
    public ConfigVariable RegisterReal(string name, Func<double> get, Action<double>? set = null)
    {
        return Register(ConfigVariable.Real(name, get, set));
    }

    /// <summary>
    /// Registers a string variable over an engine value such as a language file name.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current text.</param>
    /// <param name="set">Writes new text; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The registered variable.</returns>
    public ConfigVariable RegisterText(string name, Func<string> get, Action<string>? set = null)
    {
        return Register(ConfigVariable.Text(name, get, set));
    }

    /// <summary>
    /// Attempts to retrieve a variable by name.
    /// </summary>
    /// <param name="name">The name to look up.</param>
    /// <param name="variable">The found variable, or <see langword="null" />.</param>
    /// <returns><see langword="true" /> if the name resolves; otherwise <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null" />.</exception>
    public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ConfigVariable? variable)
    {
        ArgumentNullException.ThrowIfNull(name);

        return _variables.TryGetValue(name, out variable);
    }

    /// <summary>
    /// Gets a value indicating whether a variable is registered under a name.
    /// </summary>
    /// <param name="name">The name to look up.</param>
    /// <returns><see langword="true" /> if registered; otherwise <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null" />.</exception>
    public bool Contains(string name)
    {
        return TryGet(name, out _);
    }

    /// <summary>
    /// Removes a variable, if one is registered.
    /// </summary>
    /// <param name="name">The name of the variable to remove.</param>
    /// <returns><see langword="true" /> if a variable was removed; otherwise <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null" />.</exception>
    public bool Unregister(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        return _variables.Remove(name);
    }

    /// <summary>
    /// Reads a variable as text by name.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <returns>The variable's value as text.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null" />.</exception>
    /// <exception cref="KeyNotFoundException">No variable is registered under the name.</exception>
    public string GetString(string name)
    {
        // An unknown name throws instead of returning a default, so a misspelled setting is not
        // silently ignored.
        if (!TryGet(name, out ConfigVariable? variable))
            throw new KeyNotFoundException($"The variable '{name}' is not registered.");

        return variable.GetString();
    }

    /// <summary>
    /// Sets a variable from text by name.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="value">The new value as text.</param>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="value"/> is <see langword="null" />.</exception>
    /// <exception cref="KeyNotFoundException">No variable is registered under the name.</exception>
    /// <exception cref="InvalidOperationException">The variable is read-only.</exception>
    /// <exception cref="FormatException"><paramref name="value"/> is not valid for the variable's kind.</exception>
    public void SetString(string name, string value)
    {
        if (!TryGet(name, out ConfigVariable? variable))
            throw new KeyNotFoundException($"The variable '{name}' is not registered.");

        variable.SetString(value);
    }

    /// <summary>
    /// Removes every registered variable, for session tear-down.
    /// </summary>
    public void Clear()
    {
        _variables.Clear();
    }
}
