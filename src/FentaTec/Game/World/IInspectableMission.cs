/*
 * Lets callers inspect a mission's placed world objects, such as doors, elevators, interactions,
 * pickups, alarm speakers and security cameras, as read-only lists.
 */
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

public interface IInspectableMission
{
    IReadOnlyList<PlacedDoor> Doors { get; }
    IReadOnlyList<PlacedElevator> Elevators { get; }
    IReadOnlyList<WorldInteraction> Interactions { get; }
    IReadOnlyList<GunPickup> GunPickups { get; }
    IReadOnlyList<GenericPickup> GenericPickups { get; }
    IReadOnlyList<AlarmSpeaker> AlarmSpeakers { get; }
    IReadOnlyList<SecurityCamera> SecurityCameras { get; }
}
