/*
 * Names one script-typed task parameter; argument count and display text come from
 * ScriptParamTypeInfo.
 */
namespace FentaTec.Engine.Tasks;

public readonly record struct TaskParameter(string Name, ScriptParamType Type)
{
    public int ArgumentCount => ScriptParamTypeInfo.GetArgumentCount(Type);

    public override string ToString() => Name + ": " + ScriptParamTypeInfo.GetName(Type);
}
