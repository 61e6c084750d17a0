using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// One game script function's view of its arguments, identical whether the virtual machine or the
/// expression model calls it.
/// </summary>
/// <remarks>
/// A function's body touches its arguments nowhere but here, so the same body serves both.
/// </remarks>
public sealed class Igi2ScriptCall
{
    private readonly QvmCallContext? _compiled;
    private readonly ScriptArguments? _expression;

    /// <summary>Over the virtual machine's call.</summary>
    public Igi2ScriptCall(QvmCallContext call)
    {
        ArgumentNullException.ThrowIfNull(call);
        _compiled = call;
        // Both constructors fix Count and Context up front, so callers never need to know which
        // path is live.
        Count = call.ArgumentCount;
        Context = call.Context;
    }

    /// <summary>
    /// Over the expression model's arguments, the resolver's call context standing in for the
    /// runtime slot the compiled form declares.
    /// </summary>
    public Igi2ScriptCall(ScriptArguments arguments, object? context)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        _expression = arguments;
        Count = arguments.Count;
        Context = context;
    }

    /// <summary>The argument count the call site marshalled.</summary>
    public int Count { get; }

    /// <summary>The runtime slot each argument reference carries.</summary>
    public object? Context { get; }

    /// <summary>An untagged integer argument.</summary>
    public int GetInt32(int index) => _compiled?.GetInt32(index) ?? _expression!.GetInt32(index);

    /// <summary>A float argument on either path.</summary>
    /// <remarks>
    /// The virtual machine reads a float word under the float tag, while the expression model hands
    /// back its one numeric type.
    /// </remarks>
    public double GetReal(int index)
    {
        // On the compiled path the float is read as a single and widened; only when no machine
        // call exists does the expression path supply its double.
        float? single = _compiled?.GetSingle(index);
        // The null-forgiving operator holds because each constructor sets exactly one of the two
        // sources.
        return single ?? _expression!.GetReal(index);
    }

    /// <summary>A text argument, on either path as exact UTF-16 text.</summary>
    public string GetText(int index) => _compiled?.GetString(index) ?? _expression!.GetText(index);

    /// <summary>A float argument, on either path as an exact IEEE single.</summary>
    public float GetSingle(int index) => (float) GetReal(index);

    /// <summary>A text argument, on either path as exact UTF-16 text.</summary>
    public string GetString(int index) => GetText(index);

    /// <summary>
    /// Binds a table to a registry: dispatch by name now, and by an <c>OP_CALL</c> to the symbol's
    /// <c>ProgramOffset</c> on a machine (<c>QvmInterpreter.OpCall</c> looks the target up by that
    /// exact offset first, so the symbol must carry it).
    /// </summary>
    /// <param name="natives">The registry the page's view resolves against.</param>
    /// <param name="functions">The page's table, or null to dispatch straight to the body.</param>
    /// <param name="name">The declared name.</param>
    /// <param name="function">The body, run over either host's arguments.</param>
    /// <param name="argumentCount">How many the script passes.</param>
    public static void Register(NativeRegistry natives, Igi2ScriptFunctions? functions, string name, Igi2ScriptFunction function, int argumentCount)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(function);
        // With a table the name is also kept for expression dispatch; without one only the
        // bytecode side exists, so line scripts cannot call it.
        if (functions != null)
        {
            functions.Register(natives, name, function, argumentCount);
            return;
        }

        // Every script function is declared as returning Void to the machine, whatever its body
        // hands back.
        natives.RegisterFunction(name, call => function(new(call)), argumentCount, QvmValueKind.None);
    }
}

/// <summary>
/// A session's table of game script functions, many views each resolved against its own registry.
/// </summary>
/// <remarks>
/// The states and missions views each carry the engine's one page (twice over), so the names they
/// share are two symbols and two tables. Client-game function names are not QVM symbols and take no
/// hash: the table keys on the exact declared name.
/// </remarks>
public sealed class Igi2ScriptFunctions
{
    private readonly Dictionary<string, Igi2ScriptFunction> _functions = new(StringComparer.Ordinal);

    /// <summary>The task tree the session descends, wired once it exists.</summary>
    public Engine.Tasks.TaskTree? Level { get; set; }

    /// <summary>Declares one: its bytecode slot for an <c>OP_CALL</c>, its body for dispatch here.</summary>
    /// <param name="natives">The registry the page's view resolves against.</param>
    /// <param name="name">The declared name.</param>
    /// <param name="function">The body, run over either host's arguments.</param>
    /// <param name="argumentCount">How many the script passes.</param>
    public void Register(NativeRegistry natives, string name, Igi2ScriptFunction function, int argumentCount)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(function);
        // A repeat name replaces the earlier body here, while the registry is asked to register it
        // again.
        _functions[name] = function;
        natives.RegisterFunction(name, call => function(new(call)), argumentCount, QvmValueKind.None);
    }

    /// <summary>The body the named page backs, on an exact name match.</summary>
    public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Igi2ScriptFunction? function) => _functions.TryGetValue(name, out function);
}
