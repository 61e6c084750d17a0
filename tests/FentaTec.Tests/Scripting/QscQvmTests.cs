/*
 * Compiles QSC source through parser, compiler and program reader into an interpreter, then checks
 * what a run does to host variables and native calls. Each test builds a NativeRegistry whose
 * variables wrap local C# ints through getter and setter lambdas, so assertions can read those
 * locals as soon as Run returns. Runtime faults come back as a QvmError from Run. Malformed source
 * throws QscParseException from the parser before any program exists.
 */
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Tests.Scripting;

/// <summary>QSC source compiled by the Qsc compiler and run by the Qvm interpreter, as the game runs its scripts.</summary>
public class QscQvmTests
{
    /// <summary>
    /// Runs the stages in order: parse for the IGI version, compile the tree, read the compiled
    /// output back as a QvmProgram, then bind it to the registry's natives.
    /// </summary>
    private static QvmInterpreter Load(string source, NativeRegistry natives) =>
        new(QvmProgram.Read(QscCompiler.Compile(QscParser.ParseScript(source, QvmProgram.IgiVersion))), natives);

    [Fact]
    public void ScriptRunsAndHandsItsValuesToANative()
    {
        int x = 0;
        List<object> reported = [];
        NativeRegistry natives = new();
        // The script's x reads and writes this local through the two closures, so the assertions
        // see the value the script left.
        natives.RegisterVariable("x", new QvmIntegerVariable(() => x, v => x = v));
        // The trailing 3 is the argument count the native is registered with. The body reads each
        // argument by position and type.
        natives.RegisterFunction("Report", call =>
        {
            reported.Add(call.GetInt32(0));
            reported.Add(call.GetSingle(1));
            reported.Add(call.GetString(2));
            return QvmValue.Zero;
        }, 3);

        QvmInterpreter vm = Load(
            """
            x = 2 + 3 * 4;
            if (x > 10) { Report(x, 1.5, "done"); } else { Report(0, 0.0, "no"); }
            """, natives);

        Assert.Equal(QvmError.None, vm.Run());
        // Multiplication binds tighter than addition: 3 * 4 is 12, plus 2 gives 14, and 14 > 10
        // takes the first branch.
        Assert.Equal(14, x);
        Assert.Equal([14, 1.5f, "done"], reported);
    }

    [Fact]
    public void WhileLoopBranchesBackUntilItsConditionFails()
    {
        int i = 0, total = 0;
        NativeRegistry natives = new();
        natives.RegisterVariable("i", new QvmIntegerVariable(() => i, v => i = v));
        natives.RegisterVariable("total", new QvmIntegerVariable(() => total, v => total = v));

        QvmInterpreter vm = Load("while (i < 4) { i = i + 1; total = total + i; }", natives);

        Assert.Equal(QvmError.None, vm.Run());
        // i steps through 1, 2, 3 and 4, total adds them up to 10, and the loop ends once i < 4
        // fails.
        Assert.Equal((4, 10), (i, total));
    }

    [Fact]
    public void DividingTheLowestIntegerByMinusOneWrapsInsteadOfThrowing()
    {
        int x = int.MinValue;
        NativeRegistry natives = new();
        natives.RegisterVariable("x", new QvmIntegerVariable(() => x, v => x = v));

        QvmInterpreter vm = Load("x = x / -1;", natives);

        Assert.Equal(QvmError.None, vm.Run());
        // Plain C# division of int.MinValue by -1 would throw. Here the run must end with no error
        // and x wrapped back to int.MinValue.
        Assert.Equal(int.MinValue, x);
    }

    [Fact]
    public void UnregisteredNameFaultsTheRun()
    {
        // Load succeeds with an empty registry, so the unknown name only shows up when the run
        // reaches the call.
        QvmInterpreter vm = Load("Missing(1);", new NativeRegistry());

        Assert.Equal(QvmError.UnknownIdentifier, vm.Run());
        Assert.Equal("Missing", vm.ErrorIdentifier);
    }

    [Theory]
    [InlineData("Report(1", "expected ')'")]
    [InlineData("x = 1", "expected ';'")]
    [InlineData("if (x) { Report(1);", "never closed")]
    public void BadSourceIsACompileError(string source, string problem)
    {
        QscParseException error = Assert.Throws<QscParseException>(() => QscParser.ParseScript(source, QvmProgram.IgiVersion));
        // Problem is matched by substring, so each case names only its key phrase.
        Assert.Contains(problem, error.Problem);
    }
}
