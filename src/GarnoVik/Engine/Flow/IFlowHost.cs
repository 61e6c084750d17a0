/*
 * Callbacks the flow drives to show the intro, menu, outro and attract screens, and to begin, load
 * and end a game.
 */
namespace GarnoVik.Engine.Flow;

public interface IFlowHost
{
    void ShowIntroScreens();

    void ShowMainMenu();

    void ShowOutroScreens();

    void ShowAttractScreens();

    void BeginGame(FlowTask flow);

    void LoadLevel();

    void EndGame();
}
