namespace FentaTec.Engine.Time;

/// <summary>
/// The outcome of one real-time slice: nothing yet, enough time for steps, or a
/// draw of the current state.
/// </summary>
public enum FrameAction
{
	/// <summary>
	/// Idle is the default value, so an unset action reads as idle.
	/// </summary>
	Idle,
	Tick,
	Render
}
