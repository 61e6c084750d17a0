/*
 * Declares what the player's interaction code asks of its host: the weapons, view and pose
 * updates, a world trace cast for planting, and callbacks for activated tasks, unarmed
 * emplacements, electrified fences and AI noise.
 */
namespace GarnoVik.Game.Igi1.Player;

using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

internal interface IPlayerInteractionHost
{
    PlayerWeapons Weapons { get; }
    void SyncView();
    void MarkPoseChanged();
    void DropViewTickPair();
    WorldTraceCast PlantTrace();
    void OnTaskActivated(int taskId);
    void OnUnarmedStationaryGun(AiStationaryGun gun);
    void OnElectrifiedFenceTouched(WorldInteraction fence);
    void OnAiNoise(AiEvent noise);
}
