/*
 * Exposes the pause, loading and cutscene states as read-only flags.
 */
namespace GarnoVik.Engine.Flow;

public interface IFrameSuspension
{
    bool IsPaused { get; }

    bool IsLoading { get; }

    bool IsCutscenePlaying { get; }
}
