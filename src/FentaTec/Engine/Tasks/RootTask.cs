/*
 * A sealed task type with no members; all its behavior comes from GameTask.
 */
namespace FentaTec.Engine.Tasks;

public sealed class RootTask : GameTask
{
}
