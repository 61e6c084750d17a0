/*
 * Builds a vocabulary holding one AI native and one constant family, then checks three things:
 * constant lookup, call checking against the native's signature, and the rule that a constant name
 * belongs to only one family. The checker runs over parsed QSC and returns problems that each name
 * an argument index.
 */
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Tests.Scripting;

/// <summary>The vocabulary of natives and constants a script is checked against.</summary>
public class ScriptVocabularyTests
{
    /// <summary>
    /// AIAction_Patrol is declared with two parameters: an int, and a member of the AIACTIONFLAG
    /// family.
    /// </summary>
    private static ScriptVocabulary Vocabulary() => new ScriptVocabulary()
        .Add([new NativeSignature("AIAction_Patrol",
            [new("path", ScriptType.Int), new("flags", ScriptType.EnumOf("AIACTIONFLAG"))],
            null, NativeEffect.Action, ScriptContexts.Ai)])
        .Add(new ConstantFamily("AIACTIONFLAG", [new("AIACTIONFLAG_NONE", 0), new("AIACTIONFLAG_RUN", 1)]));

    [Fact]
    public void ConstantLooksUpItsFamilyAndValue()
    {
        ScriptVocabulary vocabulary = Vocabulary();

        Assert.True(vocabulary.TryGetConstant("AIACTIONFLAG_RUN", out string? family, out int value));
        Assert.Equal(("AIACTIONFLAG", 1), (family, value));
        Assert.False(vocabulary.TryGetConstant("AIACTIONFLAG_FLY", out _, out _));
    }

    /// <summary>
    /// A correct call gives no problem. A call one argument short is reported with index -1 rather
    /// than a position. A string where a flag belongs is reported at index 1, even inside a negated
    /// if.
    /// </summary>
    [Theory]
    [InlineData("AIAction_Patrol(3, AIACTIONFLAG_RUN);", null)]
    [InlineData("AIAction_Patrol(3);", -1)]
    [InlineData("if (!AIAction_Patrol(3, \"fast\")) { }", 1)]
    public void CallCheckerFindsArityAndTypeProblems(string source, int? argument)
    {
        IReadOnlyList<ScriptCallProblem> problems =
            ScriptCallChecker.Check(QscParser.ParseScript(source, 5), Vocabulary());

        // SingleOrDefault also requires at most one problem. With none, null matches the expected
        // null.
        Assert.Equal(argument, problems.SingleOrDefault()?.Argument);
    }

    [Fact]
    public void ConstantInTwoFamiliesIsRejected()
    {
        Assert.Throws<InvalidOperationException>(() =>
            Vocabulary().Add(new ConstantFamily("OTHER", [new("AIACTIONFLAG_RUN", 1)])));
    }
}
