namespace FentaTec.Engine.Flow;

/// <summary>The outcome of one frame of the game flow.</summary>
public enum FrameOutcome
{
	/// <summary>
	/// Idle is the default value, so an unset outcome reads as idle.
	/// </summary>
	Idle,
	Tick,
	Render,
	Suspended,
	SuspendedWithoutRender,
	Aborted
}
