/*
 * Builds a world from a request passed by read-only reference and returns the build result.
 */
namespace FentaTec.Game.World;

public interface ITitleWorldBuilder
{
    WorldBuildResult Build(in WorldBuildRequest request);
}
