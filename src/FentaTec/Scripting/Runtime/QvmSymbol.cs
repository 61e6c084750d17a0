namespace FentaTec.Scripting.Runtime;

/// <summary>
/// A visible language object registered by the host engine.
/// </summary>
/// <remarks>
/// A symbol is one of three kinds: a native function, a read-only constant,
/// or a variable whose storage is supplied by the host through
/// <see cref="IQvmVariable"/>. The value kind of a function denotes its
/// return type; for a variable it denotes the declared kind of the storage.
/// </remarks>
public sealed class QvmSymbol
{
    private readonly QvmNativeFunction? _function;
    private readonly IQvmVariable? _variable;
    /// <summary>
    /// Only read for a symbol made by CreateConstant, where ValueType is Integer;
    /// CreateRealConstant leaves it at zero.
    /// </summary>
    private readonly int _constant;
    /// <summary>
    /// Set only through the initializer in CreateRealConstant, so it cannot be readonly; Read uses
    /// it when ValueType is Float.
    /// </summary>
    private double _realConstant;

    private QvmSymbol(string name, QvmSymbolKind kind, QvmValueKind valueType, int argumentCount, QvmNativeFunction? function, IQvmVariable? variable, int constant, object? context)
    {
        Name = name;
        Kind = kind;
        ValueType = valueType;
        ArgumentCount = argumentCount;
        _function = function;
        _variable = variable;
        _constant = constant;
        Context = context;
    }

    public string Name { get; }

    public QvmSymbolKind Kind { get; }

    /// <summary>
    /// The return type of a function, the type of a constant, or the storage
    /// type of a variable.
    /// </summary>
    public QvmValueKind ValueType { get; }

    /// <summary>Argument count for a function; zero for constants and variables.</summary>
    public int ArgumentCount { get; }

    /// <summary>Host object attached to the symbol.</summary>
    public object? Context { get; set; }

    /// <summary>The storage, for a variable symbol; otherwise <see langword="null"/>.</summary>
    public IQvmVariable? Variable => _variable;

    /// <summary>True when the symbol can be read as a value with no call.</summary>
    public bool IsReadable => Kind is QvmSymbolKind.Variable or QvmSymbolKind.Constant;

    /// <summary>
    /// A function's ValueType is its return type, None by default; ArgumentCount must be zero or
    /// more.
    /// </summary>
    public static QvmSymbol CreateFunction(string name, QvmNativeFunction function, int argumentCount = 0, QvmValueKind returnType = QvmValueKind.None, object? context = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(function);
        ArgumentOutOfRangeException.ThrowIfNegative(argumentCount);

        return new QvmSymbol(name, QvmSymbolKind.Function, returnType, argumentCount, function, variable: null, 0, context);
    }

    public static QvmSymbol CreateConstant(string name, int value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        return new QvmSymbol(name, QvmSymbolKind.Constant, QvmValueKind.Integer, argumentCount: 0, function: null, variable: null, value, context: null);
    }

    /// <summary>Real-valued constant, read back as a <see cref="QvmValueKind.Float"/> value.</summary>
    public static QvmSymbol CreateRealConstant(string name, double value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        return new QvmSymbol(name, QvmSymbolKind.Constant, QvmValueKind.Float, argumentCount: 0, function: null, variable: null, constant: 0, context: null) { _realConstant = value };
    }

    public static QvmSymbol CreateVariable(string name, IQvmVariable variable)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(variable);

        // The value kind is taken from the storage once, at creation, so a later change in the
        // storage's ValueType is not reflected here.
        return new QvmSymbol(name, QvmSymbolKind.Variable, variable.ValueType, argumentCount: 0, function: null, variable, constant: 0, context: null);
    }

    /// <summary>Read the symbol as a value, a variable being read through its host storage.</summary>
    public QvmValue Read()
    {
        // The float/int choice for a constant rests on ValueType: Float selects the real field,
        // any other kind the integer field.
        return Kind switch
        {
            QvmSymbolKind.Variable => _variable!.Read(),
            QvmSymbolKind.Constant => ValueType == QvmValueKind.Float ? QvmValue.FromDouble(_realConstant) : QvmValue.FromInt32(_constant),
            _ => throw new InvalidOperationException($"The symbol '{Name}' is a function and has no value to read."),
        };
    }

    /// <summary>Invoke a function symbol.</summary>
    public QvmValue Invoke(QvmCallContext call)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Constants and variables hold no function, so invoking them throws instead of returning a
        // value.
        if (_function == null)
        {
            throw new InvalidOperationException($"The symbol '{Name}' is not a function.");
        }

        return _function(call);
    }

    public override string ToString() => $"{Kind} {Name}";
}
