using FentaTec.Scripting.Qsc;

namespace FentaTec.Scripting.Qvm;

/// <summary>
/// An expression node the builder can compile without going through source
/// text.
/// </summary>
public sealed class QvmExpression
{
    private QvmExpression(QscExpression syntax)
    {
        Syntax = syntax;
    }

    /// <summary>The expression tree this node stands for.</summary>
    public QscExpression Syntax { get; }

    /// <summary>An integer literal.</summary>
    public static QvmExpression Int(int value) => new(new QscIntLiteral(value));

    /// <summary>A real literal.</summary>
    public static QvmExpression Real(float value) => new(new QscRealLiteral(value));

    /// <summary>A string literal.</summary>
    public static QvmExpression Text(string value) => new(new QscStringLiteral(value));

    /// <summary>A bare identifier.</summary>
    public static QvmExpression Symbol(string name) => new(new QscSymbol(name));

    /// <summary>A call with the arguments in written order.</summary>
    public static QvmExpression Call(string name, params QvmExpression[] arguments)
    {
        return Call(name, (IEnumerable<QvmExpression>)arguments);
    }

    /// <summary>A call with the arguments in written order.</summary>
    public static QvmExpression Call(string name, IEnumerable<QvmExpression> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        return new QvmExpression(new QscCall(name, arguments.Select(static argument => argument.Syntax).ToList()));
    }

    /// <summary>Build a version 5 bytecode image from statement expressions.</summary>
    public static byte[] BuildProgram(params QvmExpression[] statements)
    {
        return BuildProgram((IEnumerable<QvmExpression>)statements);
    }

    /// <summary>Build a version 5 bytecode image from statement expressions.</summary>
    public static byte[] BuildProgram(IEnumerable<QvmExpression> statements)
    {
        ArgumentNullException.ThrowIfNull(statements);

        // Each expression becomes its own statement, kept in the given order; an empty sequence
        // builds a script with no statements.
        QscStatement[] script = statements.Select(static s => new QscExpressionStatement(s.Syntax)).ToArray<QscStatement>();

        // The version is fixed at 5, so the image uses the version 5 opcode table.
        return QscCompiler.Compile(new QscScript(script, 5));
    }

    public void EmitTo(QvmWriter writer)
    {
        // Emits just the expression's code into a writer the caller owns, with no statement or
        // program wrapping.
        QscCompiler.EmitExpression(writer, Syntax);
    }
}
