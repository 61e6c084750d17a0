namespace FentaTec.Engine.Flow;

/// <summary>Schedules rendering against the simulation's ticks.</summary>
public interface IRenderScheduler
{
	/// <summary>Flushes pending work.</summary>
	void Flush();

	/// <summary>Resets the schedule.</summary>
	void Reset();

	/// <summary>Marks whether the next frame is the first.</summary>
	void SetFirstFrame(bool isFirstFrame);

	/// <summary>Sets the tick rate.</summary>
	void SetTickRate(int tickRate);
}
