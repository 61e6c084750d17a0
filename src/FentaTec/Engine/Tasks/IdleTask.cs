/*
 * A sealed task type that adds nothing, keeping GameTask's empty message hooks.
 */
namespace FentaTec.Engine.Tasks;

public sealed class IdleTask : GameTask
{
}
