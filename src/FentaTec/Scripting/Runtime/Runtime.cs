using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Scripting.Runtime;


/// <summary>
/// Every name a script may call — functions, constants and variables — by name.
/// </summary>
public sealed class NativeRegistry
{
    private readonly Dictionary<string, QvmSymbol> _symbols = new(StringComparer.Ordinal);

    /// <summary>The number of symbols registered.</summary>
    public int Count => _symbols.Count;

    /// <summary>Every registered name.</summary>
    public IReadOnlyCollection<string> Names => _symbols.Keys;

    /// <summary>Registers a native function.</summary>
    public QvmSymbol RegisterFunction(
        string name,
        QvmNativeFunction function,
        int argumentCount = 0,
        QvmValueKind returnType = QvmValueKind.None,
        object? context = null)
        => Add(QvmSymbol.CreateFunction(name, function, argumentCount, returnType, context));

    /// <summary>Registers an integer constant.</summary>
    public QvmSymbol RegisterConstant(string name, int value)
        => Add(QvmSymbol.CreateConstant(name, value));

    /// <summary>Registers a floating point constant.</summary>
    public QvmSymbol RegisterRealConstant(string name, double value)
        => Add(QvmSymbol.CreateRealConstant(name, value));

    /// <summary>Registers a variable.</summary>
    public QvmSymbol RegisterVariable(string name, IQvmVariable variable)
        => Add(QvmSymbol.CreateVariable(name, variable));

    /// <summary>
    /// Removes a symbol.
    /// </summary>
    public bool Unregister(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A null name throws. An unknown name returns false.
        return _symbols.Remove(name);
    }

    /// <summary>
    /// Attaches an opaque context to an already-registered symbol.
    /// </summary>
    public void SetSymbolContext(string name, object? context)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        if (!_symbols.TryGetValue(name, out QvmSymbol? symbol))
        {
            // An unknown name is fatal for the engine rather than a false result. Register the
            // symbol before attaching its context.
            throw new EngineFatalException($"Script_SetSymbolContext(): Symbol not found: {name}");
        }

        // The context is read at call time through QvmCallContext.Context, so setting it after
        // registration affects later calls.
        symbol.Context = context;
    }

    /// <summary>Resolves a name. Case-sensitive.</summary>
    public bool TryResolve(string name, [NotNullWhen(true)] out QvmSymbol? symbol)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _symbols.TryGetValue(name, out symbol);
    }

    /// <inheritdoc cref="TryResolve"/>
    public bool Contains(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _symbols.ContainsKey(name);
    }

    private QvmSymbol Add(QvmSymbol symbol)
    {
        // Registration overwrites silently. Re-registering a name, even with a different symbol
        // kind, replaces the earlier symbol.
        _symbols[symbol.Name] = symbol;
        return symbol;
    }
}


/// <summary>
/// Passed to <see cref="QvmNativeFunction"/> — the called symbol and typed access to
/// its arguments. A failed conversion yields a default value, not an exception.
/// </summary>
public sealed class QvmCallContext
{
    private readonly QvmInterpreter _interpreter;
    /// <summary>
    /// This is the offset of this call's argument table, from which Offset reads each argument's
    /// own offset through the interpreter.
    /// </summary>
    private readonly int _argumentTableOffset;

    internal QvmCallContext(
        QvmInterpreter interpreter,
        QvmSymbol symbol,
        int argumentTableOffset,
        int argumentCount)
    {
        _interpreter = interpreter;
        _argumentTableOffset = argumentTableOffset;
        ArgumentCount = argumentCount;
        Symbol = symbol;
    }

    /// <summary>The native being called.</summary>
    public QvmSymbol Symbol { get; }

    /// <summary>The context attached to the called symbol.</summary>
    public object? Context => Symbol.Context;

    /// <summary>The number of arguments passed.</summary>
    public int ArgumentCount { get; }

    /// <summary>The interpreter, for anything not listed below.</summary>
    public QvmInterpreter Interpreter => _interpreter;

    /// <summary>An argument converted to <see cref="int"/>, or 0.</summary>
    public int GetInt32(int index)
        => TryGetInt32(index, out int value) ? value : 0;

    /// <summary>An argument converted to <see cref="float"/>, or 0.</summary>
    public float GetSingle(int index)
        => TryGetSingle(index, out float value) ? value : 0f;

    /// <summary>An argument converted to a string, or an empty string.</summary>
    public string GetString(int index)
        => TryGetString(index, out string? value) ? value : string.Empty;

    /// <summary>An argument keeping the script's own type — for a native variadic over it.</summary>
    public QvmValue GetValue(int index)
        => TryGetValue(index, out QvmValue value) ? value : QvmValue.Zero;

    /// <summary>An argument with no conversion and no type check.</summary>
    public bool TryGetValue(int index, out QvmValue value)
    {
        int offset = Offset(index);
        // QvmValueKind.None requests the value as the script holds it, with no conversion.
        return _interpreter.TryEvaluateArgument(offset, QvmValueKind.None, out value);
    }

    /// <summary>An argument converted to <see cref="int"/>.</summary>
    public bool TryGetInt32(int index, out int value)
    {
        int offset = Offset(index);
        bool ok = _interpreter.TryEvaluateArgument(offset, QvmValueKind.Integer, out QvmValue converted);
        // On failure the value is 0, matching GetInt32. The bool is the only way to tell a real 0
        // from a failed conversion.
        value = ok ? converted.Integer : 0;
        return ok;
    }

    /// <summary>An argument converted to <see cref="float"/>.</summary>
    public bool TryGetSingle(int index, out float value)
    {
        int offset = Offset(index);
        bool ok = _interpreter.TryEvaluateArgument(offset, QvmValueKind.Float, out QvmValue converted);
        value = ok ? (float)converted.Number : 0f;
        return ok;
    }

    /// <summary>
    /// An argument converted to a string.
    /// </summary>
    public bool TryGetString(int index, out string? value)
    {
        int offset = Offset(index);
        bool ok = _interpreter.TryEvaluateArgument(offset, QvmValueKind.String, out QvmValue converted);
        // On failure the value is the empty string, never null, despite the nullable signature.
        value = ok ? converted.Text : string.Empty;
        return ok;
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Symbol.Name}({ArgumentCount} args)";

    private int Offset(int index)
    {
        // The index is checked against ArgumentCount before the table is read, so an out-of-range
        // index throws rather than reading past this call's arguments.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ArgumentCount);
        // Each argument is evaluated at the moment it is requested, so reading the same index
        // twice evaluates it twice.
        return _interpreter.ReadArgumentOffset(_argumentTableOffset, index);
    }
}
