/*
 * Parses single expressions and evaluates them against a small dictionary-backed context of named
 * values and one callable function. The Context serves health and hits, refuses to set names it
 * lacks, and reports success only for Twice. Evaluation faults such as unknown names or division
 * by zero make Evaluate return 0 and set HasError and ErrorMessage. Syntax errors throw from the
 * parser instead.
 */
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Tests.Scripting;

/// <summary>Expressions as menus and level tasks evaluate them against their context.</summary>
public class ScriptExpressionTests
{
    private sealed class Context : IScriptExpressionContext
    {
        /// <summary>
        /// Only these two names exist, so every other identifier is unknown to the evaluator.
        /// </summary>
        public Dictionary<string, QvmValue> Values { get; } = new() { ["health"] = QvmValue.FromInt32(40), ["hits"] = QvmValue.FromInt32(0) };

        public bool TryGetValue(string name, out QvmValue value) => Values.TryGetValue(name, out value);

        public QvmValueKind GetValueKind(string name) =>
            Values.TryGetValue(name, out QvmValue value) ? value.Kind : QvmValueKind.None;

        public bool TrySetValue(string name, QvmValue value)
        {
            // Refusing unknown names stops an assignment from creating a variable, which the
            // armour = 4 case relies on.
            if (!Values.ContainsKey(name)) return false;
            Values[name] = value;
            return true;
        }

        public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
        {
            // The result is computed before the name is compared, so argument 0 is read for any
            // name. Only Twice returns true.
            result = QvmValue.FromInt32(arguments.GetInt32(0) * 2);
            return name == "Twice";
        }
    }

    /// <summary>
    /// Worked cases: health 40 &gt; 30 gives Twice(40) = 80. 7 / -2 truncates -3.5 to -3. An
    /// assignment yields the stored value, so 40 - 15 stores and returns 25. A fresh Context per
    /// case means hits starts at 0, so hits + 5 gives 5.
    /// </summary>
    [Theory]
    [InlineData("health > 30 ? Twice(health) : 0", 80)]
    [InlineData("7 / -2", -3)]
    [InlineData("hits = health - 15", 25)]
    [InlineData("hits = hits + 5", 5)]
    public void ExpressionEvaluatesAgainstItsContext(string source, int expected)
    {
        ScriptExpressionEvaluator evaluator = new(new Context());

        Assert.Equal(expected, evaluator.Evaluate(ScriptExpressionParser.Parse(source)));
        Assert.False(evaluator.HasError);
    }

    [Theory]
    [InlineData("1 / 0", "Division by zero")]
    [InlineData("armour", "Unknown identifier 'armour'")]
    [InlineData("armour = 4", "Unknown identifier 'armour'")]
    public void FaultsAreRecordedNotThrown(string source, string message)
    {
        ScriptExpressionEvaluator evaluator = new(new Context());

        // A faulting expression returns 0 instead of throwing.
        Assert.Equal(0, evaluator.Evaluate(ScriptExpressionParser.Parse(source)));
        Assert.True(evaluator.HasError);
        Assert.Contains(message, evaluator.ErrorMessage);
    }

    [Theory]
    [InlineData("health 3")]
    [InlineData("3 = 4")]
    public void MalformedExpressionIsASyntaxError(string source)
    {
        // Two operands with no operator, and a literal on the left of an assignment, are both
        // rejected at parse time.
        Assert.Throws<ScriptExpressionException>(() => ScriptExpressionParser.Parse(source));
    }
}
