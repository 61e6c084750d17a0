namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// A QVM value expression, compiled through a <see cref="QvmWriter"/>.
/// </summary>
public abstract class QvmExpression
{
    /// <summary>
    /// Every expression has to leave exactly one value on the stack: BuildProgram follows each
    /// statement with a single POP, and a call argument is closed by a BRK.
    /// </summary>
    internal abstract void Emit(QvmWriter writer);

    /// <summary>Pushes a literal integer.</summary>
    /// <returns>The literal value.</returns>
    /// <param name="value">The value to push.</param>
    public static QvmExpression Int(int value) => new IntLiteral(value);

    /// <summary>Pushes a literal float.</summary>
    /// <returns>The literal value.</returns>
    /// <param name="value">The float to push.</param>
    public static QvmExpression Real(float value) => new RealLiteral(value);

    /// <summary>Pushes a literal string.</summary>
    /// <returns>The literal string.</returns>
    /// <param name="value">The string to push.</param>
    public static QvmExpression Text(string value) => new TextLiteral(value);

    /// <summary>
    /// Pushes a symbol by name.
    /// </summary>
    /// <returns>The symbol reference.</returns>
    /// <param name="name">The name of the symbol.</param>
    public static QvmExpression Symbol(string name) => new SymbolValue(name);

    /// <summary>
    /// A script call with the given arguments.
    /// </summary>
    /// <returns>The call expression.</returns>
    /// <param name="name">The name of the script to call.</param>
    /// <param name="arguments">The arguments of the call, in order.</param>
    public static QvmExpression Call(string name, params QvmExpression[] arguments) =>
        new CallExpression(name, arguments);

    /// <summary>
    /// A script call with arguments taken from a sequence.
    /// </summary>
    /// <returns>The call expression.</returns>
    /// <param name="name">The name of the script to call.</param>
    /// <param name="arguments">The arguments of the call, in order.</param>
    public static QvmExpression Call(string name, IEnumerable<QvmExpression> arguments)
    {
        // The sequence is enumerated once into an array, so later changes to it do not reach the
        // expression.
        ArgumentNullException.ThrowIfNull(arguments);
        return new CallExpression(name, arguments.ToArray());
    }

    /// <summary>
    /// Compiles statements into a complete QVM program.
    /// </summary>
    /// <returns>A complete QVM program: the statements, each followed by <c>POP</c>, plus a closing <c>BRK</c>.</returns>
    /// <param name="statements">The statements of the program, in order.</param>
    public static byte[] BuildProgram(params QvmExpression[] statements)
    {
        // A null entry in the array throws a NullReferenceException when its turn comes to be
        // emitted.
        ArgumentNullException.ThrowIfNull(statements);
        QvmWriter writer = new();
        foreach (QvmExpression statement in statements)
        {
            statement.Emit(writer);
            // The POP discards each statement's result so the stack is back to its starting depth
            // before the next statement.
            writer.Code.Emit(QvmOpcode.Pop);
        }

        // The closing BRK ends the program, so running never goes past the last statement.
        writer.Code.Emit(QvmOpcode.Brk);
        return writer.Build();
    }

    /// <summary>
    /// Compiles statements taken from a sequence into a complete QVM program.
    /// </summary>
    /// <returns>A complete QVM program: the statements, each followed by <c>POP</c>, plus a closing <c>BRK</c>.</returns>
    /// <param name="statements">The statements of the program, in order.</param>
    public static byte[] BuildProgram(IEnumerable<QvmExpression> statements)
    {
        ArgumentNullException.ThrowIfNull(statements);
        // Enumerates the sequence once, then uses the array overload for its checks and ordering.
        return BuildProgram(statements.ToArray());
    }

    /// <summary>
    /// Compiles this expression through a caller-owned <see cref="QvmWriter"/> rather than
    /// building a new one.
    /// </summary>
    /// <param name="writer">The writer whose code section receives the instructions.</param>
    public void EmitTo(QvmWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Emit(writer);
    }

    private sealed class IntLiteral(int value) : QvmExpression
    {
        internal override void Emit(QvmWriter writer) => writer.Code.Push(value);
    }

    private sealed class RealLiteral(float value) : QvmExpression
    {
        internal override void Emit(QvmWriter writer) => writer.Code.PushF(value);
    }

    private sealed class TextLiteral(string value) : QvmExpression
    {
        /// <summary>
        /// A string goes through the writer rather than straight to the code section, because the
        /// writer owns the string table.
        /// </summary>
        internal override void Emit(QvmWriter writer) => writer.PushString(value);
    }

    private sealed class SymbolValue(string name) : QvmExpression
    {
        /// <summary>
        /// A symbol also goes through the writer, which owns the name table that call-site indices
        /// refer to.
        /// </summary>
        internal override void Emit(QvmWriter writer) => writer.PushSymbol(name);
    }

    private sealed class CallExpression(string name, QvmExpression[] arguments) : QvmExpression
    {
        /// <summary>
        /// Emits the call: the symbol, a <c>CALL</c> over one label per argument, a branch past
        /// the arguments, then each argument followed by <c>BRK</c>.
        /// </summary>
        internal override void Emit(QvmWriter writer)
        {
            // All labels are made before anything is emitted because CALL has to name the argument
            // positions before the arguments are written.
            QvmLabel[] operatorLabels = new QvmLabel[arguments.Length];
            for (int i = 0; i < operatorLabels.Length; i++)
            {
                operatorLabels[i] = writer.Code.CreateLabel();
            }

            QvmLabel operatorLabel = writer.Code.CreateLabel();
            writer.PushSymbol(name);
            // The CALL takes one label per argument; each label is marked at the start of that
            // argument's code.
            writer.Code.Call(operatorLabels);
            // Execution jumps past the argument code after the CALL, so argument code runs only
            // when reached through its label.
            writer.Code.Branch(QvmOpcode.Bra, operatorLabel);

            for (int i = 0; i < arguments.Length; i++)
            {
                // The label marks where this argument's code starts, so its offset is fixed before
                // the argument emits anything.
                writer.Code.MarkLabel(operatorLabels[i]);
                arguments[i].Emit(writer);
                // BRK closes each argument's code so running it stops at the end of that argument.
                writer.Code.Emit(QvmOpcode.Brk);
            }

            // Marking this label last puts the target of the BRA just past the final argument.
            writer.Code.MarkLabel(operatorLabel);
        }
    }
}
