/*
 * Exposes a single Run call that returns a bool to its caller.
 */
namespace FentaTec.Game.World;

public interface IDynamicTask
{
    bool Run();
}
