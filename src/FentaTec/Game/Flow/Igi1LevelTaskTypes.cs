/*
 * Fills a task type registry with this game's level task types, each under a string type name.
 * RegisterFlow first adds the shared types, then four types through Add and the rest through
 * AddDeclared. It ends with one PickupTask registration for each name in PickupTask.TypeNames.
 * Register adds ConditionalContainer and then calls RegisterFlow, so only Register includes that
 * type.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.World;

namespace FentaTec.Game.Flow;

public static class Igi1LevelTaskTypes
{
    /// <summary>Registers the shared, flow and world task types.</summary>
    public static void RegisterFlow(TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(types);
        LevelTaskTypes.RegisterShared(types);
        // These four types are registered with Add; every type from ExplodeObject on uses
        // AddDeclared.
        LevelTaskTypes.Add<AreaActivateTask>(types, "AreaActivate");
        LevelTaskTypes.Add<LevelFlowTask>(types, "LevelFlow");
        LevelTaskTypes.Add<Igi1DefineComputerObjectiveTask>(types, "DefineComputerObjective");
        LevelTaskTypes.Add<Igi1StatusMessageTask>(types, "StatusMessage");
        LevelTaskTypes.AddDeclared<ExplodeObjectTask>(types, "ExplodeObject");
        LevelTaskTypes.AddDeclared<RadioTask>(types, "Radio");
        LevelTaskTypes.AddDeclared<GenericPickupTask>(types, "GenericPickup");
        LevelTaskTypes.AddDeclared<AlarmLightTask>(types, "AlarmLight");
        LevelTaskTypes.AddDeclared<SirenTask>(types, "Siren");
        LevelTaskTypes.AddDeclared<DoorTask>(types, "Door");
        LevelTaskTypes.AddDeclared<RotatingObjectTask>(types, "RotatingObject");
        LevelTaskTypes.AddDeclared<ElevatorTask>(types, "Elevator");
        // The security camera types are keyed under the abbreviated names SCamera and
        // SCameraControl, not their class names.
        LevelTaskTypes.AddDeclared<SecurityCameraTask>(types, "SCamera");
        LevelTaskTypes.AddDeclared<SecurityCameraControlTask>(types, "SCameraControl");
        LevelTaskTypes.AddDeclared<SwitchTask>(types, "Switch");
        LevelTaskTypes.AddDeclared<TerminalTask>(types, "Terminal");
        LevelTaskTypes.AddDeclared<CabinetTask>(types, "Cabinet");
        LevelTaskTypes.AddDeclared<GenericTbaTask>(types, "GenericTBA");
        LevelTaskTypes.AddDeclared<PlaceExplosiveTbaTask>(types, "PlaceExplosiveTBA");
        LevelTaskTypes.AddDeclared<FenceTask>(types, "Fence");
        LevelTaskTypes.AddDeclared<StationaryGunTask>(types, "StationaryGun");
        LevelTaskTypes.AddDeclared<WireTask>(types, "Wire");
        LevelTaskTypes.AddDeclared<GeneratorTask>(types, "Generator");
        LevelTaskTypes.AddDeclared<AnimTaskTask>(types, "AnimTask");
        LevelTaskTypes.AddDeclared<ConditionalSoundTask>(types, "ConditionalSound");
        LevelTaskTypes.AddDeclared<CarTask>(types, "Car");
        LevelTaskTypes.AddDeclared<HeliTask>(types, "Heli");
        LevelTaskTypes.AddDeclared<PlaneTask>(types, "Plane");
        LevelTaskTypes.AddDeclared<TrainTask>(types, "Train");
        LevelTaskTypes.AddDeclared<CarAiTask>(types, "CarAI");
        // This holder type is keyed with an AI prefix, unlike StationaryGun above.
        LevelTaskTypes.AddDeclared<StationaryGunHolderTask>(types, "AIStationaryGunHolder");
        // A single PickupTask class serves every pickup name, so all these names map to the same
        // type.
        foreach (string pickupType in PickupTask.TypeNames)
        {
            LevelTaskTypes.AddDeclared<PickupTask>(types, pickupType);
        }
    }

    public static void Register(TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(types);
        // Added before RegisterFlow, so it is the first game-specific type registered when
        // Register is used.
        LevelTaskTypes.Add<ConditionalContainerTask>(types, "ConditionalContainer");
        RegisterFlow(types);
    }
}
