namespace FentaTec.Engine.Flow;

/// <summary>A step of the game's top-level flow.</summary>
public enum FlowEvent
{
	/// <summary>
	/// None is the default value, so an unset field reads as no flow step.
	/// </summary>
	None,
	Quit,
	Intro,
	MainMenu,
	Game,
	RestartGame,
	EndGame,
	Outro,
	AttractScreens
}
