/*
 * Rules a conditional container task relies on: a nullable condition result, running a script for
 * it, and putting its children into or taking them out of the world.
 */
namespace FentaTec.Game.World;

public interface IConditionalContainerRules
{
    bool RunsChildrenTheTickItStops { get; }
    bool? Condition(ConditionalContainerTask container);
    void RunScript(ConditionalContainerTask container, string script);
    void PutChildrenInWorld(ConditionalContainerTask container);
    void TakeChildrenOutOfWorld(ConditionalContainerTask container);
}
