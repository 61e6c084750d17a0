namespace FentaTec.Engine.Flow;

/// <summary>The screens and game phases the flow drives.</summary>
public interface IFlowHost
{
	/// <summary>Shows the intro screens.</summary>
	void ShowIntroScreens();

	/// <summary>Shows the main menu.</summary>
	void ShowMainMenu();

	/// <summary>Shows the outro screens.</summary>
	void ShowOutroScreens();

	/// <summary>Shows the attract screens.</summary>
	void ShowAttractScreens();

	/// <summary>Starts a game with the given task.</summary>
	void BeginGame(FlowTask flow);

	/// <summary>Loads the level.</summary>
	void LoadLevel();

	/// <summary>Ends the running game.</summary>
	void EndGame();
}
