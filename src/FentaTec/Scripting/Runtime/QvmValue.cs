/*
 * Holds one VM stack value as a tagged struct in which Kind selects which fields carry meaning.
 * Integers and addresses live in the int field, reals in the double, strings and identifiers in
 * the text field, and symbol values in the symbol reference. Each factory fills only the fields
 * for its kind and leaves the rest at zero or null. The conversions and the field-by-field
 * equality rely on those zero and null defaults.
 */
using System.Globalization;

namespace FentaTec.Scripting.Runtime;

/// <summary>
/// A stack value. Integers, floating point values and addresses are held
/// unboxed; strings and identifiers carry their text.
/// </summary>
/// <remarks>
/// Equality and hashing are structural; a string and an identifier with the
/// same text are distinct.
/// </remarks>
public readonly struct QvmValue : IEquatable<QvmValue>
{
    private readonly int _integer;
    private readonly double _number;
    private readonly string? _text;
    private readonly QvmSymbol? _symbol;

    private QvmValue(QvmValueKind kind, int integer, double number, string? text, QvmSymbol? symbol)
    {
        Kind = kind;
        _integer = integer;
        _number = number;
        _text = text;
        _symbol = symbol;
    }

    /// <summary>
    /// Builds a new Integer zero on each read; it equals any FromInt32(0).
    /// </summary>
    public static QvmValue Zero => FromInt32(0);

    public QvmValueKind Kind { get; }

    public int Integer => _integer;

    public double Number => _number;

    public string Text => _text ?? string.Empty;

    public QvmSymbol? Symbol => _symbol;

    public bool IsNumber => Kind is QvmValueKind.Integer or QvmValueKind.Float;

    /// <summary>
    /// The value is stored in the double as well, so Number of FromInt32(7) is 7.0, yet Equals
    /// still tells it apart from FromDouble(7.0) because the kinds differ.
    /// </summary>
    public static QvmValue FromInt32(int value) => new(QvmValueKind.Integer, value, value, text: null, symbol: null);

    public static QvmValue FromSingle(float value) => new(QvmValueKind.Float, 0, value, text: null, symbol: null);

    public static QvmValue FromDouble(double value) => new(QvmValueKind.Float, 0, value, text: null, symbol: null);

    public static QvmValue FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return new QvmValue(QvmValueKind.String, 0, 0.0, value, symbol: null);
    }

    public static QvmValue FromIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        return new QvmValue(QvmValueKind.Identifier, 0, 0.0, name, symbol: null);
    }

    public static QvmValue FromAddress(int value) => new(QvmValueKind.Address, value, 0.0, text: null, symbol: null);

    public static QvmValue FromSymbol(QvmSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        return new QvmValue(QvmValueKind.Symbol, 0, 0.0, text: null, symbol);
    }

    public static bool operator ==(QvmValue left, QvmValue right) => left.Equals(right);

    public static bool operator !=(QvmValue left, QvmValue right) => !left.Equals(right);

    /// <summary>The value as an integer; reals are truncated, other kinds give zero.</summary>
    public int ToInt32() => Kind switch
    {
        QvmValueKind.Integer or QvmValueKind.Address => _integer,
        QvmValueKind.Float => FentaTec.Core.Numerics.IgiMath.TruncToInt32(_number),
        _ => 0,
    };

    /// <summary>The value as a single; non-numeric kinds give zero.</summary>
    public float ToSingle() => Kind switch
    {
        QvmValueKind.Integer or QvmValueKind.Address => _integer,
        QvmValueKind.Float => (float)_number,
        _ => 0f,
    };

    /// <summary>The value as a double; non-numeric kinds give zero.</summary>
    public double ToDouble() => Kind switch
    {
        QvmValueKind.Integer or QvmValueKind.Address => _integer,
        QvmValueKind.Float => _number,
        _ => 0.0,
    };

    /// <summary>The text of a string, identifier or buffer value; the empty string otherwise.</summary>
    public string ToText() => Kind is QvmValueKind.String or QvmValueKind.Identifier or QvmValueKind.Buffer ? Text : string.Empty;

    /// <summary>
    /// Every field takes part, so values of different kinds never compare equal even when they
    /// share text or a number; double.Equals treats NaN as equal to NaN, which keeps equality
    /// reflexive.
    /// </summary>
    public bool Equals(QvmValue other) =>
        Kind == other.Kind &&
        _integer == other._integer &&
        _number.Equals(other._number) &&
        string.Equals(_text, other._text, StringComparison.Ordinal) &&
        ReferenceEquals(_symbol, other._symbol);

    public override bool Equals(object? obj) => obj is QvmValue value && Equals(value);

    /// <summary>
    /// Hashes the same fields that Equals compares, so equal values get equal hash codes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, _integer, _number, _text, _symbol);

    /// <summary>
    /// String and buffer text is wrapped in quotes without escaping, and reals use round-trip
    /// formatting.
    /// </summary>
    public override string ToString()
    {
        return Kind switch
        {
            QvmValueKind.Integer => _integer.ToString(CultureInfo.InvariantCulture),
            QvmValueKind.Address => string.Create(CultureInfo.InvariantCulture, $"&{_integer}"),
            QvmValueKind.Float => _number.ToString("R", CultureInfo.InvariantCulture),
            QvmValueKind.String or QvmValueKind.Buffer => "\"" + Text + "\"",
            QvmValueKind.Identifier => Text,
            QvmValueKind.Symbol => _symbol?.Name ?? "<symbol>",
            _ => "<none>",
        };
    }
}
