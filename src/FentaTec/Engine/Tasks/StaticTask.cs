/*
 * A sealed task type declaring no members, so GameTask's default handlers apply unchanged.
 */
namespace FentaTec.Engine.Tasks;

public sealed class StaticTask : GameTask
{
}
