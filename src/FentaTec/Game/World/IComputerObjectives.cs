/*
 * Exposes read-only lists of a mission's objectives and of its mission computer log entries.
 */
namespace FentaTec.Game.World;

public interface IComputerObjectives
{
    IReadOnlyList<MissionObjective> Objectives { get; }
    IReadOnlyList<MissionComputerLogEntry> Log { get; }
}
