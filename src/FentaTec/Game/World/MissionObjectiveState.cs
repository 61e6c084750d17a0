/*
 * Objective outcome states: incomplete, complete or failed.
 */
namespace FentaTec.Game.World;

public enum MissionObjectiveState
{
    Incomplete,
    Complete,
    Failed
}
