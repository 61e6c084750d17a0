using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Unified parser, evaluator, and variable resolver used by IGI1 level scripts.
/// </summary>
public sealed partial class LevelExpressionRuntime
{
    private readonly Context _context;
    /// <summary>
    /// The cache key includes the owner, because the same text compiled for two tasks can resolve
    /// differently. Entries are never removed.
    /// </summary>
    private readonly Dictionary<(string Source, GameTask? Owner), LevelExpression> _cache = new();

    public LevelExpressionRuntime(ScriptVarRegistry variables, Func<string, ScriptArguments, QvmValue?>? invoke = null)
    {
        ArgumentNullException.ThrowIfNull(variables);
        _context = new Context(variables, invoke);
    }

    public bool EvaluateCondition(string? source, bool emptyValue, GameTask? owner = null)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return emptyValue;
        }

        LevelExpression expression = Parse(source, owner);
        // An expression that parses to nothing counts as false, not as the caller's emptyValue.
        // Only blank source gets that value.
        return !expression.IsEmpty && expression.Evaluate(_context) != 0;
    }

    public int EvaluateInt32(string? source, int emptyValue = 0, GameTask? owner = null)
    {
        return string.IsNullOrWhiteSpace(source) ? emptyValue : Parse(source, owner).EvaluateInt32(_context);
    }

    public float EvaluateSingle(string? source, float emptyValue = 0f, GameTask? owner = null)
    {
        return string.IsNullOrWhiteSpace(source) ? emptyValue : (float)Parse(source, owner).Evaluate(_context);
    }

    /// <summary>
    /// Parses and evaluates a non-empty expression, returning false for absent or empty source.
    /// </summary>
    public bool TryEvaluateReal(string? source, GameTask? owner, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(source))
            return false;

        LevelExpression expression = Parse(source, owner);
        // An expression that parses to empty still gets cached, even though this method returns
        // false for it.
        if (expression is null || expression.IsEmpty)
            return false;

        value = expression.Evaluate(_context);
        return true;
    }

    public double Evaluate(LevelExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        return expression.Evaluate(_context);
    }

    /// <summary>
    /// Evaluates a bare line of script, such as a task initialiser, with no owner and no caching.
    /// </summary>
    public double EvaluateLine(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A fresh expression is built each call and not cached, because a line is run once.
        return new LevelExpression(source, null, LevelExpressionRuntime.Constant, LevelExpressionDialect.Igi1, null).Evaluate(_context);
    }

    public int Execute(string? source, GameTask? owner = null)
    {
        // The result of Execute is the expression's integer value, and blank source yields 0.
        return EvaluateInt32(source, 0, owner);
    }

    private LevelExpression Parse(string source, GameTask? owner)
    {
        if (!_cache.TryGetValue((source, owner), out LevelExpression? expression))
        {
            expression = Create(source, owner);
            _cache[(source, owner)] = expression;
        }

        return expression;
    }

    /// <summary>
    /// Compiles a level script expression in the title's own dialect, its "this." naming the
    /// variables <paramref name="owner"/> exports (a task's variables are its name, a dot and the
    /// field).
    /// </summary>
    public static LevelExpression Create(string source, GameTask? owner)
        => new(source, owner?.Name, Constant, LevelExpressionDialect.Igi1, null);

    /// <summary>
    /// Resolves script-language constants that are not ordinary IGI variables.
    /// </summary>
    public static int? Constant(string name) => name switch
    {
        "TRUE" => 1,
        "FALSE" => 0,
        "GAME_FREQUENCY" => 30,
        _ => Igi1AreaCriteria.Constant(name),
    };

    private sealed class Context(ScriptVarRegistry variables, Func<string, ScriptArguments, QvmValue?>? invoke) : IScriptExpressionContext
    {
        public bool TryGetValue(string name, out QvmValue value)
        {
            return variables.TryRead(name, out value);
        }

        public QvmValueKind GetValueKind(string name)
        {
            return variables.GetValueKind(name);
        }

        public bool TrySetValue(string name, QvmValue value)
        {
            return variables.TryWrite(name, value);
        }

        public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
        {
            QvmValue? returned = invoke?.Invoke(name, arguments);
            // With no invoker, or a null return, the call reports failure and the result is Zero.
            result = returned ?? QvmValue.Zero;
            return returned is not null;
        }
    }
}
