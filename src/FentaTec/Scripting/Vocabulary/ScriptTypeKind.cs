/*
 * Lists the twelve type kinds of the scripting vocabulary.
 */
namespace FentaTec.Scripting.Vocabulary;

public enum ScriptTypeKind
{
    /// <summary>
    /// Implicit values run 0 through 11 in this order.
    /// </summary>
    Exec, Bool, Int, Real, Text, Vector3, Orientation, TaskRef, NodeRef, PathRef, Enum, Any
}
