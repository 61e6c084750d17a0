using FentaTec.Scripting.Runtime;

namespace FentaTec.Scripting.Expressions;

/// <summary>The variables and functions an expression is evaluated against.</summary>
public interface IScriptExpressionContext
{
    /// <summary>Reads a named variable.</summary>
    bool TryGetValue(string name, out QvmValue value);

    /// <summary>The value kind of a named variable.</summary>
    QvmValueKind GetValueKind(string name);

    /// <summary>Writes a named variable.</summary>
    bool TrySetValue(string name, QvmValue value);

    /// <summary>Calls a named function with the evaluated arguments.</summary>
    bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result);
}
