using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Scripting.Vocabulary;

/// <summary>
/// Checks a script's NATIVE calls against a <see cref="ScriptVocabulary"/> — wrong arity, or an argument
/// whose type the callee does not accept — and walks the whole script (a language-level concern) to reach
/// every call.
/// </summary>
/// <remarks>
/// <para>It reaches calls inside <em>any</em> position — a comparison operand, a unary operand, a call's own
/// arguments, an assignment's value — because a script reads as an ordinary expression language, and a marker
/// does too. A check that missed the operands of a comparison would wave a wrong-arity call through whenever it
/// appeared in a condition.</para>
/// </remarks>
public static class ScriptCallChecker
{
    /// <summary>Checks <paramref name="script"/> against <paramref name="vocabulary"/>.</summary>
    /// <param name="script">The script to check.</param>
    /// <param name="vocabulary">Every native the script may call, and the types they accept.</param>
    /// <returns>The problems found; empty when every call is sound.</returns>
    public static IReadOnlyList<ScriptCallProblem> Check(QscScript script, ScriptVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(vocabulary);

        var problems = new List<ScriptCallProblem>();
        foreach (QscStatement statement in script.Statements)
        {
            Visit(statement, vocabulary, problems);
        }

        return problems;
    }

    /// <summary>Checks one expression's calls against <paramref name="vocabulary"/>.</summary>
    /// <param name="expression">An expression.</param>
    /// <param name="vocabulary">Every native the expression may call, and the types they accept.</param>
    /// <returns>The problems found; empty when every call and assignment is sound.</returns>
    public static IReadOnlyList<ScriptCallProblem> Check(QscExpression expression, ScriptVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(vocabulary);

        var problems = new List<ScriptCallProblem>();
        Visit(expression, vocabulary, problems);
        return problems;
    }

    /// <summary>Works out an expression's type.</summary>
    /// <remarks>
    /// Unknown where the type genuinely cannot be known — an unresolved name, a native's result when the
    /// vocabulary does not know it — so the argument is let through rather than wrongly rejected.
    /// </remarks>
    /// <param name="expression">An expression.</param>
    /// <param name="vocabulary">The vocabulary naming natives and constants.</param>
    /// <returns>The expression's type, or <see cref="ScriptType.Any"/> when it cannot be worked out.</returns>
    public static ScriptType TypeOf(QscExpression expression, ScriptVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(vocabulary);

        switch (expression)
        {
            case QscStringLiteral:
                return ScriptType.Text;

            case QscIntLiteral:
                return ScriptType.Int;

            case QscRealLiteral:
                return ScriptType.Real;

            // Not and Negate keep their operand's type, so `-1.5` stays Real and a negated
            // constant keeps its family.
            case QscUnary unary when unary.Operator is QscUnaryOperator.LogicalNot or QscUnaryOperator.Minus:
                return TypeOf(unary.Operand, vocabulary);

            // This case must stay after the Not/Negate case above, since it catches every
            // remaining unary operator.
            case QscUnary:
            case QscBinary:
                // Any other operator yields an integer.
                return ScriptType.Int;

            // A symbol that is not a known constant falls to Any, for example a script variable.
            case QscSymbol symbol when vocabulary.TryGetConstant(symbol.Name, out string? family, out _):
                // A constant names a point in a family's ordering, so it acts as that family's type.
                return ScriptType.EnumOf(family);

            // A call to a name the vocabulary does not know falls through to Any. A native
            // declared with no result type also gives Any, so its use as an argument is never
            // rejected.
            case QscCall call when vocabulary.TryGetNative(call.Name, out NativeSignature? native):
                return native.Returns ?? ScriptType.Any;

            default:
                return ScriptType.Any;
        }
    }

    private static void Visit(QscStatement statement, ScriptVocabulary vocabulary, List<ScriptCallProblem> problems)
    {
        // Any other statement kind is passed over without a check.
        switch (statement)
        {
            case QscExpressionStatement { Expression: var expression }:
                Visit(expression, vocabulary, problems);
                return;

            case QscIf { Condition: var condition, Then: var thenBranch, Else: var elseBranch }:
                Visit(condition, vocabulary, problems);
                VisitAll(thenBranch, vocabulary, problems);
                // A missing else branch is treated as empty, not as an error.
                VisitAll(elseBranch ?? [], vocabulary, problems);
                return;

            case QscWhile { Condition: var condition, Body: var body }:
                Visit(condition, vocabulary, problems);
                VisitAll(body, vocabulary, problems);
                return;
        }
    }

    private static void VisitAll(IEnumerable<QscStatement> statements, ScriptVocabulary vocabulary, List<ScriptCallProblem> problems)
    {
        foreach (QscStatement statement in statements)
        {
            Visit(statement, vocabulary, problems);
        }
    }

    private static void Visit(QscExpression expression, ScriptVocabulary vocabulary, List<ScriptCallProblem> problems)
    {
        switch (expression)
        {
            case QscCall call:
                // The arguments first, so a call passed as an argument is checked too — `lowerTheFlag(raiseTheFlag())`
                // is two checks, and skipping the inner one would miss a wrong-arity `raiseTheFlag()` outright.
                foreach (QscExpression argument in call.Arguments)
                {
                    Visit(argument, vocabulary, problems);
                }

                // An unresolved name is no concern of this check. Only a resolved native is checkable here.
                if (vocabulary.TryGetNative(call.Name, out NativeSignature? native))
                {
                    CheckCall(call, native, vocabulary, problems);
                }

                return;

            case QscUnary { Operand: var operand }:
                Visit(operand, vocabulary, problems);
                return;

            case QscBinary { Left: var left, Right: var right }:
                Visit(left, vocabulary, problems);
                Visit(right, vocabulary, problems);
                return;

            // The target is visited as well as the value, so a call inside the target expression
            // is still checked.
            case QscAssignment { Target: var target, Value: var value }:
                Visit(target, vocabulary, problems);
                Visit(value, vocabulary, problems);
                return;
        }

        // A leaf — `QscSymbol`, a literal — calls nothing, so there is nothing to check.
    }

    private static void CheckCall(QscCall call, NativeSignature native, ScriptVocabulary vocabulary, List<ScriptCallProblem> problems)
    {
        // Argument types are worked out only after the arguments themselves were visited, and
        // problems in nested calls come before those of the enclosing call.
        IReadOnlyList<ScriptType> arguments = [.. call.Arguments.Select(a => TypeOf(a, vocabulary))];
        CheckArguments(native, arguments, problems);
    }

    private static void CheckArguments(
        NativeSignature native, IReadOnlyList<ScriptType> arguments, List<ScriptCallProblem> problems)
    {
        // The arity is checked first, and a mismatch stops the per-argument checks. Indexing
        // Parameters by position is only meaningful once the count is known to fit, so a
        // wrong-arity call yields exactly one problem, never a cascade of type complaints.
        if (!native.Accepts(arguments.Count))
        {
            problems.Add(
                new ScriptCallProblem(
                    native.Name,
                    Argument: -1,
                    string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"{native.Name} takes {Expected(native)} argument(s), not {arguments.Count}.")));
            return;
        }

        for (int i = 0; i < arguments.Count; i++)
        {
            // Arguments past the declared parameters reuse the last parameter's type. With an
            // arity of 2 and four arguments given, arguments 2 and 3 are checked against parameter
            // 1. This relies on Accepts having passed the count first, so only a variadic native
            // reaches an index at or beyond Arity.
            NativeParameter parameter = native.Parameters[Math.Min(i, native.Arity - 1)];
            ScriptType given = arguments[i];

            if (!Fits(given, parameter.Type))
            {
                problems.Add(
                    new ScriptCallProblem(
                        native.Name,
                        i,
                        string.Create(
                            System.Globalization.CultureInfo.InvariantCulture,
                            $"{native.Name} argument {i + 1} ('{parameter.Name}') wants {parameter.Type}, given {given}.")));
            }
        }
    }

    /// <summary>
    /// This builds the wording for the expected count. A fixed native gives "2", an optional range
    /// gives "1 to 3", and a variadic native gives "1 or more".
    /// </summary>
    private static string Expected(NativeSignature native) =>
        !native.IsVariadic
            ? (native.MinimumArity == native.Arity
                ? native.Arity.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{native.MinimumArity} to {native.Arity}"))
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture, $"{native.MinimumArity} or more");

    /// <summary>Whether a <paramref name="given"/> argument is acceptable where <paramref name="wanted"/> is expected.</summary>
    /// <remarks>
    /// The LENIENT relation — see <see cref="ScriptType.ConnectsTo"/>, which this delegates to. One area of
    /// leniency is here rather than there: an int or a real fits any number parameter.
    /// </remarks>
    private static bool Fits(ScriptType given, ScriptType wanted) =>
        (given.Kind is ScriptTypeKind.Int or ScriptTypeKind.Real && wanted.IsNumber)
        || given.ConnectsTo(wanted);

    /// <summary>Checks <paramref name="expression"/> against <paramref name="vocabulary"/> — for an expression marker.</summary>
    /// <param name="expression">An IGI expression.</param>
    /// <param name="vocabulary">Every native it may call, and the types they accept.</param>
    /// <returns>The problems found; empty when every call is sound.</returns>
    public static IReadOnlyList<ScriptCallProblem> Check(ScriptExpression expression, ScriptVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(vocabulary);

        var problems = new List<ScriptCallProblem>();
        Visit(expression, vocabulary, problems);
        return problems;
    }

    /// <summary>Works out an <see cref="ScriptExpression"/>'s type.</summary>
    /// <remarks>
    /// Unknown where the type genuinely cannot be known, so an argument is let through rather than wrongly
    /// rejected.
    /// </remarks>
    /// <param name="expression">An IGI expression.</param>
    /// <param name="vocabulary">The vocabulary naming natives and constants.</param>
    /// <returns>The expression's type, or <see cref="ScriptType.Any"/> when it cannot be worked out.</returns>
    public static ScriptType TypeOf(ScriptExpression expression, ScriptVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(vocabulary);

        return expression switch
        {
            { Kind: ScriptExpressionKind.Group, Left: { } inner } => TypeOf(inner, vocabulary),

            { Kind: ScriptExpressionKind.String } => ScriptType.Text,
            { Kind: ScriptExpressionKind.Number } => ScriptType.Real,
            { Kind: ScriptExpressionKind.Constant } => ScriptType.Int,
            { Kind: ScriptExpressionKind.Operator or ScriptExpressionKind.Conditional } => ScriptType.Real,

            // A native's result is its declared `Returns`. Anything the vocabulary does not know is unknown,
            // and an argument that cannot be resolved is let through rather than rejected.
            _ when expression.IsCall && vocabulary.TryGetNative(expression.Text, out NativeSignature? native) =>
                native.Returns ?? ScriptType.Any,

            // A constant reads as its family's type.
            { Kind: ScriptExpressionKind.Identifier } when vocabulary.TryGetConstant(expression.Text, out string? family, out _) =>
                ScriptType.EnumOf(family),

            _ => ScriptType.Any
        };
    }

    private static void Visit(ScriptExpression expression, ScriptVocabulary vocabulary, List<ScriptCallProblem> problems)
    {
        // The expression's operands first, so a call NESTED in another is checked too — `lowerTheFlag(raiseTheFlag())`
        // is two checks, and skipping the inner one hides a wrong-arity `raiseTheFlag()` entirely.
        foreach (ScriptExpression? part in new[] { expression.Left, expression.Right, expression.Extra })
        {
            if (part is not null)
            {
                Visit(part, vocabulary, problems);
            }
        }

        foreach (ScriptExpression argument in expression.Arguments)
        {
            Visit(argument, vocabulary, problems);
        }

        // A name the vocabulary does not resolve is skipped here, as it is on the script side.
        if (expression.IsCall && vocabulary.TryGetNative(expression.Text, out NativeSignature? native))
        {
            CheckArguments(native, [.. expression.Arguments.Select(a => TypeOf(a, vocabulary))], problems);
        }
    }
}

/// <summary>What a script's expression means, enough to check a call against it.</summary>
public readonly record struct ScriptType(ScriptTypeKind Kind, string? Family = null)
{
    /// <summary>Execution flow.</summary>
    public static ScriptType Exec => new(ScriptTypeKind.Exec);

    /// <summary>A truth value.</summary>
    public static ScriptType Bool => new(ScriptTypeKind.Bool);

    /// <summary>An integer.</summary>
    public static ScriptType Int => new(ScriptTypeKind.Int);

    /// <summary>A real number.</summary>
    public static ScriptType Real => new(ScriptTypeKind.Real);

    /// <summary>Text — a NAMED script, a token name.</summary>
    public static ScriptType Text => new(ScriptTypeKind.Text);

    /// <summary>A point in the world.</summary>
    public static ScriptType Vector3 => new(ScriptTypeKind.Vector3);

    /// <summary>A direction.</summary>
    public static ScriptType Orientation => new(ScriptTypeKind.Orientation);

    /// <summary>A running or past task — of some concrete type (which <see cref="Family"/> records), or any.</summary>
    public static ScriptType TaskRef => new(ScriptTypeKind.TaskRef);

    /// <summary>A node in a roadmap.</summary>
    public static ScriptType NodeRef => new(ScriptTypeKind.NodeRef);

    /// <summary>A captured path.</summary>
    public static ScriptType PathRef => new(ScriptTypeKind.PathRef);

    /// <summary>Unknown — accepted wherever the callee will take it.</summary>
    public static ScriptType Any => new(ScriptTypeKind.Any);

    /// <summary>Whether this is text, which never passes as a number.</summary>
    public bool IsText => Kind == ScriptTypeKind.Text;

    /// <summary>Whether this is held as a number — anything but execution, text or an unknown type.</summary>
    public bool IsNumber => Kind is not (ScriptTypeKind.Exec or ScriptTypeKind.Text or ScriptTypeKind.Any);

    /// <summary>This enum family's type — <c>state</c>, <c>direction</c>, …</summary>
    public static ScriptType EnumOf(string family)
    {
        // Null or empty names are rejected, so a family or task type carried by a ScriptType
        // always names something.
        ArgumentException.ThrowIfNullOrEmpty(family);
        return new ScriptType(ScriptTypeKind.Enum, family);
    }

    /// <summary>A task's type — the name of the <c>IgiTask</c> subclass of it.</summary>
    public static ScriptType TaskOf(string taskType)
    {
        ArgumentException.ThrowIfNullOrEmpty(taskType);
        return new ScriptType(ScriptTypeKind.TaskRef, taskType);
    }

    /// <summary>Whether a value of this type connects to one of <paramref name="target"/>'s type.</summary>
    /// <remarks>
    /// LENIENT, deliberately. Task-ness holds regardless of the type the task machines where either side
    /// leaves it open; and where EITHER side is <see cref="ScriptTypeKind.Any"/> there is nothing to judge.
    /// </remarks>
    public bool ConnectsTo(ScriptType target)
    {
        // Execution connects only to execution.
        if (Kind is ScriptTypeKind.Exec || target.Kind is ScriptTypeKind.Exec)
        {
            return Kind == target.Kind;
        }

        // Any is tested after Exec on purpose. An unknown value still cannot stand where execution
        // flow is wanted, and execution cannot stand where a value of unknown type is wanted.
        if (Kind is ScriptTypeKind.Any || target.Kind is ScriptTypeKind.Any)
        {
            return true;
        }

        // Text is judged before the enum and task rules, so text never passes as a number, an enum
        // or a task, and nothing but text passes as text.
        if (IsText || target.IsText)
        {
            return IsText && target.IsText;
        }

        if (Kind is ScriptTypeKind.Vector3 or ScriptTypeKind.Orientation
            || target.Kind is ScriptTypeKind.Vector3 or ScriptTypeKind.Orientation)
        {
            // Vector and orientation do not fold into each other.
            return Kind == target.Kind;
        }

        if (Kind == ScriptTypeKind.Enum && target.Kind == ScriptTypeKind.Enum)
        {
            // Two enums connect only when they come from the same family, compared
            // case-sensitively, so a `state` constant is refused where a `direction` is wanted.
            return string.Equals(Family, target.Family, StringComparison.Ordinal);
        }

        // Every other pairing connects, for example Int with Bool or Enum with Int. The one
        // exception is two task references that both name a concrete type and name different ones.
        // A task reference with no Family matches any task.
        return Kind != ScriptTypeKind.TaskRef || target.Kind != ScriptTypeKind.TaskRef
            || Family is null || target.Family is null
            || string.Equals(Family, target.Family, StringComparison.Ordinal);
    }

    /// <inheritdoc/>
    public override string ToString() =>
        Family is not null ? $"{Kind}({Family})" : Kind.ToString();
}

/// <summary>A scriptable enum family — a fixed ordered set of named constants.</summary>
public sealed record ConstantFamily(
    string Name,
    IReadOnlyList<KeyValuePair<string, int>> Values);
