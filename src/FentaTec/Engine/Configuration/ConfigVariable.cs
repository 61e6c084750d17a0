using System;
using System.Globalization;

namespace FentaTec.Engine.Configuration;

/// <summary>
/// One named configuration variable: a name, a <see cref="ConfigVariableKind"/>, a getter and,
/// when settable, a setter.
/// </summary>
/// <remarks>
/// <c>GameConfigLoad.c</c> reads this state as an open-coded <c>HashTable</c> of named variables
/// per subsystem; <c>project/System/FileSystem/ConfigLoad.h</c> and
/// <c>project/System/GameCode/ConfigLoad.h</c> declare them through direct <c>extern</c> uses of
/// the settings with no shared getter/setter type. The variable itself and its accessors are
/// reconstructed. As the CVARS section of <c>project/System/Tasks/Console/ConsoleData.c</c> shows,
/// the accessors in this case are closed delegates the original's set callback downcasts back to the
/// concrete task type (the ongoing implementation).
/// </remarks>
public sealed class ConfigVariable
{
    private readonly Func<string> _get;

    private readonly Action<string>? _set;

    private ConfigVariable(string name, ConfigVariableKind kind, Func<string> get, Action<string>? set)
    {
        Name = name;
        Kind = kind;
        _get = get;
        _set = set;
    }

    /// <summary>
    /// Gets the name the variable is read, written, and addressed by.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the declared kind the text is held to.
    /// </summary>
    public ConfigVariableKind Kind { get; }

    /// <summary>
    /// Gets a value indicating whether the variable was registered without a setter.
    /// </summary>
    public bool IsReadOnly => _set is null;

    /// <summary>
    /// Creates a <see cref="ConfigVariableKind.Boolean"/> variable over an engine toggle.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Writes a new value; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The variable.</returns>
    public static ConfigVariable Boolean(string name, Func<bool> get, Action<bool>? set = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        // Booleans always render as "1" or "0" whatever the source; on read back, "true"/"false"
        // and any integer are accepted, and every non-zero integer is true.
        return Create(name, ConfigVariableKind.Boolean, () => get() ? "1" : "0", set is null ? null : text => set(ParseBoolean(name, text)));
    }

    /// <summary>
    /// Creates a <see cref="ConfigVariableKind.Integer"/> variable over an engine resolution.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Writes a new value; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The variable.</returns>
    public static ConfigVariable Integer(string name, Func<int> get, Action<int>? set = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        // Invariant culture keeps the text stable across locales, so a value written on one
        // machine parses on another.
        return Create(name, ConfigVariableKind.Integer, () => get().ToString(CultureInfo.InvariantCulture), set is null ? null : text => set(ParseInteger(name, text)));
    }

    /// <summary>
    /// Creates a <see cref="ConfigVariableKind.Real"/> variable over an engine fraction.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Writes a new value; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The variable.</returns>
    public static ConfigVariable Real(string name, Func<double> get, Action<double>? set = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        // "R" gives round-trippable text, so GetReal returns the same double the getter produced.
        return Create(name, ConfigVariableKind.Real, () => get().ToString("R", CultureInfo.InvariantCulture), set is null ? null : text => set(ParseReal(name, text)));
    }

    /// <summary>
    /// Creates a <see cref="ConfigVariableKind.String"/> variable over engine text.
    /// </summary>
    /// <param name="name">The variable's name.</param>
    /// <param name="get">Reads the current text.</param>
    /// <param name="set">Writes new text; <see langword="null" /> for a read-only variable.</param>
    /// <returns>The variable.</returns>
    public static ConfigVariable Text(string name, Func<string> get, Action<string>? set = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        // Text setters get the raw string with no validation, so a String variable never throws
        // FormatException on set.
        return Create(name, ConfigVariableKind.String, get, set);
    }

    /// <summary>
    /// Reads the variable as text; integers and reals by their canonical rendering, booleans as
    /// <c>0</c>/<c>1</c>.
    /// </summary>
    /// <returns>The current value as text.</returns>
    public string GetString()
    {
        return _get();
    }

    /// <summary>
    /// Interprets text as the variable's kind and applies it, so a changed resolution rebuilds
    /// the window and a changed fog rebuilds the lighting setup.
    /// </summary>
    /// <param name="value">The new value as text.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null" />.</exception>
    /// <exception cref="InvalidOperationException">The variable is read-only.</exception>
    /// <exception cref="FormatException"><paramref name="value"/> is not valid for the variable's kind.</exception>
    public void SetString(string value)
    {
        // The null check runs before the read-only check, so a null value throws
        // ArgumentNullException even on a read-only variable.
        ArgumentNullException.ThrowIfNull(value);

        if (_set is null)
            throw new InvalidOperationException($"The variable '{Name}' is read-only.");

        _set(value);
    }

    /// <summary>
    /// Reads the variable as a boolean; an integer reads as <c>0</c> is <see langword="false" /> and
    /// any other value as <see langword="true" />.
    /// </summary>
    /// <returns>The current value.</returns>
    public bool GetBoolean()
    {
        // Typed reads parse the getter's text each call, so a Text variable read as a boolean can
        // throw FormatException.
        return ParseBoolean(Name, _get());
    }

    /// <summary>
    /// Reads the variable as an integer.
    /// </summary>
    /// <returns>The current value.</returns>
    public int GetInteger()
    {
        return ParseInteger(Name, _get());
    }

    /// <summary>
    /// Reads the variable as a real.
    /// </summary>
    /// <returns>The current value.</returns>
    public double GetReal()
    {
        return ParseReal(Name, _get());
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"{Name} [{Kind}] = {_get()}";
    }

    private static ConfigVariable Create(string name, ConfigVariableKind kind, Func<string> get, Action<string>? set)
    {
        // Name validation happens only here, so every factory rejects a blank name, and it does so
        // after the getter has already been checked for null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new ConfigVariable(name, kind, get, set);
    }

    private static bool ParseBoolean(string name, string text)
    {
        if (bool.TryParse(text, out bool flag))
            return flag;

        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            return number != 0;

        throw new FormatException($"The value '{text}' is not valid for the boolean variable '{name}'.");
    }

    private static int ParseInteger(string name, string text)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            throw new FormatException($"The value '{text}' is not valid for the integer variable '{name}'.");

        return value;
    }

    private static double ParseReal(string name, string text)
    {
        // AllowThousands lets "1,234.5" parse as 1234.5; commas are read as group separators,
        // never as decimal points.
        if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            throw new FormatException($"The value '{text}' is not valid for the real variable '{name}'.");

        return value;
    }
}
