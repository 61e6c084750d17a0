namespace FentaTec.Engine.Flow;

/// <summary>The states that suspend frames.</summary>
public interface IFrameSuspension
{
	/// <summary>True while the game is paused.</summary>
	bool IsPaused { get; }

	/// <summary>True while a load is in progress.</summary>
	bool IsLoading { get; }

	/// <summary>True while a cutscene plays.</summary>
	bool IsCutscenePlaying { get; }
}
