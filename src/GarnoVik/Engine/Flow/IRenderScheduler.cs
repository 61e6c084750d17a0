/*
 * Controls render scheduling by flushing, resetting, marking the first frame and setting the tick
 * rate.
 */
namespace GarnoVik.Engine.Flow;

public interface IRenderScheduler
{
    void Flush();

    void Reset();

    void SetFirstFrame(bool isFirstFrame);

    void SetTickRate(int tickRate);
}
