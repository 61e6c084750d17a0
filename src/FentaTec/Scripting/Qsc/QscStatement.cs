/*
 * The base for statement nodes, and its private protected constructor allows subclasses only in
 * this assembly.
 */
namespace FentaTec.Scripting.Qsc;

public abstract class QscStatement : QscNode
{
    private protected QscStatement()
    {
    }
}
