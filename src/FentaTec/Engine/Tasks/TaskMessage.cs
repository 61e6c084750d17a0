namespace FentaTec.Engine.Tasks;

/// <summary>A message sent to a task.</summary>
public enum TaskMessage
{
	/// <summary>
	/// Values are fixed codes with a gap from 4 to 31; keep them as written.
	/// </summary>
	Create = 0,
	Update = 1,
	Destroy = 2,
	PreDestroy = 3,
	Render = 32,
	Parsed = 33,
	PostLoad = 34
}
