using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Missions;

/// <summary>One pin of a task's block - the data a node view draws from, with nothing of the view's.</summary>
public sealed record TaskPin(string Name, ScriptType Type, PinDirection Direction)
{
    /// <summary>The script parameter's type, where there is one.</summary>
    public ScriptParamType? ParamType { get; init; }

    /// <summary>The parameter's text role, where it has one.</summary>
    public TextRole? Role { get; init; }

    /// <summary>Whether the pin may be linked.</summary>
    public bool IsLinkable { get; init; }
}
