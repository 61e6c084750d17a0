using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// The edge between a mission editor's numeric parameters and the script's expression tree.
/// </summary>
/// <remarks>The tree stores no finished values - a literal is a token wearing a type - so every conversion lives here.</remarks>
public static class ScriptValues
{
    /// <summary>The symbol a QSC script spells its truth values with - uppercase, it is a symbol rather than a keyword.</summary>
    public const string TrueSymbol = "TRUE", FalseSymbol = "FALSE";

    /// <summary>A script's numeric value, whichever of the grammar's two number tokens carried it, through any unary plus or negation.</summary>
    public static bool TryGetNumber(QscExpression expression, out double value)
    {
        switch (expression)
        {
            // Both literal kinds are widened to double, so whole numbers and reals compare the
            // same way in KeepOrInteger and KeepOrReal.
            case QscIntLiteral whole:
                value = whole.Value;
                return true;
            case QscRealLiteral fractional:
                value = fractional.Value;
                return true;
            case QscUnary { Operator: QscUnaryOperator.Plus } plus:
                return TryGetNumber(plus.Operand, out value);
            // A negation whose operand is not numeric falls to default and reports no number
            // rather than a negated zero.
            case QscUnary { Operator: QscUnaryOperator.Minus } negation when TryGetNumber(negation.Operand, out double magnitude):
                value = -magnitude;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    /// <summary>
    /// The script's whole-number value - a soldier's path, an object's id - or <see langword="false"/> when the script holds no
    /// number, in which case <c>0</c>.
    /// </summary>
    public static bool TryGetInteger(QscExpression expression, out int value)
    {
        bool numeric = TryGetNumber(expression, out double whole);
        // The cast truncates toward zero, so a script value of -2.7 reads as -2.
        value = numeric ? (int)whole : 0;
        return numeric;
    }

    /// <summary>The script's string value, or <see langword="false"/> when its argument is not one.</summary>
    public static bool TryGetString(QscExpression expression, out string value)
    {
        // A non-string expression yields an empty string together with false, so the out value is
        // never null.
        value = (expression as QscStringLiteral)?.Value ?? string.Empty;
        return expression is QscStringLiteral;
    }

    /// <summary>An integer argument - a non-negative "QscIntLiteral" in the grammar's vocabulary, negated when it is not.</summary>
    public static QscExpression Integer(int value) => value >= 0 || value == int.MinValue
        ? new QscIntLiteral(value)
        : new QscUnary(QscUnaryOperator.Minus, new QscIntLiteral(-value));

    /// <summary>A real argument - a non-negative "QscRealLiteral" in the grammar's vocabulary, negated when it is not.</summary>
    public static QscExpression Real(double value) => (float)value < 0f
        ? new QscUnary(QscUnaryOperator.Minus, new QscRealLiteral(-(float)value))
        : new QscRealLiteral((float)value);

    /// <summary>A script's truth value - the symbol the engine tests truth by, or a number that is not zero.</summary>
    public static bool TryGetBool(QscExpression expression, out bool value)
    {
        if (expression is QscSymbol { Name: TrueSymbol })
        {
            value = true;
            return true;
        }

        if (expression is QscSymbol { Name: FalseSymbol })
        {
            value = false;
            return true;
        }

        bool numeric = TryGetNumber(expression, out double whole);
        // Any non-zero number counts as true, so 2 and -1 both read as true.
        value = numeric && whole is not 0;
        return numeric;
    }

    /// <summary>A boolean argument, as the symbol the engine tests truth by.</summary>
    public static QscExpression Bool(bool value) => new QscSymbol(value ? TrueSymbol : FalseSymbol);

    /// <summary>The expression an edited integer becomes - <paramref name="current"/> where both hold the same number, so the script keeps its written form.</summary>
    public static QscExpression KeepOrInteger(QscExpression current, double value) =>
        TryGetNumber(current, out double whole) && whole == (int)Math.Round(value) ? current : Integer((int)Math.Round(value));

    /// <summary>The expression an edited real becomes - <paramref name="current"/> where both are the same <c>float</c>, so the script keeps its written form.</summary>
    public static QscExpression KeepOrReal(QscExpression current, double value) =>
        TryGetNumber(current, out double whole) && (float)whole == (float)value ? current : Real(value);
}
