/*
 * Sets up an IGI2 level as a list of named stages. Each stage pairs a constant name with a method
 * that takes the shared Igi2LevelBuild. Create adds the stages to a LevelSystems<Igi2LevelBuild>
 * in a fixed order. Stages pass work to each other through that shared build object, so later
 * entries read collections, services and player fields that earlier ones filled.
 */
using System;

using GarnoVik.Game.Level;

namespace GarnoVik.Game.Igi2.Systems;

/// <summary>
/// The IGI2 level-build pipeline as an ordered roster.  Each entry is a named
/// stage (<see cref="Igi2LevelSystems"/> lists the stages); adding or moving one system is a
/// single <see cref="Igi2LevelSystems.Create"/> entry, never an edit to the build body.
/// </summary>
public static class Igi2LevelSystems
{
    // The stage names, as constants so the roster below and anything that inspects it read the
    // same names rather than re-typing string literals.
    public const string Services = "Services";
    public const string Flow = "Flow";
    public const string Ambience = "Ambience";
    public const string MapComputer = "MapComputer";
    public const string Areas = "Areas";
    public const string StatusMessages = "StatusMessages";
    public const string LevelClock = "LevelClock";
    public const string Detectors = "Detectors";
    public const string Water = "Water";
    public const string Fences = "Fences";
    public const string Notify = "Notify";
    public const string Cabinets = "Cabinets";
    public const string ModelLod = "ModelLod";
    public const string Flocks = "Flocks";
    public const string CutsceneCameraLinks = "CutsceneCameraLinks";
    public const string ScreenOverlay = "ScreenOverlay";
    public const string Wires = "Wires";
    public const string Ladders = "Ladders";
    public const string Switches = "Switches";
    public const string Lifts = "Lifts";
    public const string Doors = "Doors";
    public const string DoorPortals = "DoorPortals";
    public const string SectorVisibility = "SectorVisibility";
    public const string SplineGuides = "SplineGuides";
    public const string Props = "Props";
    public const string Trains = "Trains";
    public const string Animations = "Animations";
    public const string StationaryGuns = "StationaryGuns";
    public const string Turrets = "Turrets";
    public const string Cars = "Cars";
    public const string StationaryGunLookup = "StationaryGunLookup";
    public const string Destructibles = "Destructibles";
    public const string PlacedTasks = "PlacedTasks";
    public const string Smoke = "Smoke";
    public const string LevelNatives = "LevelNatives";
    public const string MineFields = "MineFields";
    public const string Conveyors = "Conveyors";
    /// <summary>
    /// Stage names need not match method names: Materials runs Igi2WorldSystems.PlayerMaterials,
    /// and Water runs Igi2WorldSystems.LevelWater.
    /// </summary>
    public const string Materials = "Materials";
    public const string Activation = "Activation";
    public const string Motions = "Motions";
    public const string Difficulty = "Difficulty";
    public const string Ai = "Ai";

    /// <summary>
    /// Returns a new roster on every call. The order of the Add calls carries dependencies between
    /// stages. StationaryGunLookup copies b.Guns into a dictionary when it runs, so it must follow
    /// StationaryGuns or it indexes an empty list. Ai iterates player.Cars, which Cars assigns, and
    /// hands the player.Ai it has just built to each car AI, so it stays after Cars and the other
    /// vehicle stages.
    /// </summary>
    public static LevelSystems<Igi2LevelBuild> Create() => new LevelSystems<Igi2LevelBuild>()
        .Add(System(Services, b => b.BindTaskServices()))
        .Add(System(Flow, Igi2FlowSystems.Flow))
        .Add(System(Ambience, Igi2FlowSystems.Ambience))
        .Add(System(MapComputer, Igi2FlowSystems.MapComputer))
        .Add(System(Areas, Igi2FlowSystems.Areas))
        .Add(System(StatusMessages, Igi2FlowSystems.StatusMessages))
        .Add(System(LevelClock, Igi2FlowSystems.LevelClock))
        .Add(System(Detectors, Igi2WorldSystems.Detectors))
        .Add(System(Water, Igi2WorldSystems.LevelWater))
        .Add(System(Fences, Igi2InteractionSystems.Fences))
        .Add(System(Notify, Igi2InteractionSystems.Notify))
        .Add(System(Cabinets, Igi2InteractionSystems.Cabinets))
        .Add(System(ModelLod, Igi2WorldSystems.ModelLod))
        .Add(System(Flocks, Igi2WorldSystems.Flocks))
        .Add(System(CutsceneCameraLinks, Igi2WorldSystems.CutsceneCameraLinks))
        .Add(System(ScreenOverlay, Igi2WorldSystems.ScreenOverlay))
        .Add(System(Wires, Igi2InteractionSystems.Wires))
        .Add(System(Ladders, Igi2InteractionSystems.Ladders))
        .Add(System(Switches, Igi2InteractionSystems.Switches))
        .Add(System(Lifts, Igi2InteractionSystems.Lifts))
        .Add(System(Doors, Igi2InteractionSystems.Doors))
        .Add(System(DoorPortals, Igi2InteractionSystems.DoorPortals))
        .Add(System(SectorVisibility, Igi2InteractionSystems.SectorVisibility))
        .Add(System(SplineGuides, Igi2WorldSystems.SplineGuides))
        .Add(System(Props, Igi2InteractionSystems.Props))
        .Add(System(Trains, Igi2VehicleSystems.Trains))
        .Add(System(Animations, Igi2WorldSystems.Animations))
        .Add(System(StationaryGuns, Igi2VehicleSystems.StationaryGuns))
        .Add(System(Turrets, Igi2VehicleSystems.Turrets))
        .Add(System(Cars, Igi2VehicleSystems.Cars))
        .Add(System(StationaryGunLookup, Igi2VehicleSystems.StationaryGunLookup))
        .Add(System(Destructibles, Igi2InteractionSystems.Destructibles))
        .Add(System(PlacedTasks, Igi2ScriptSystems.PlacedTasks))
        .Add(System(Smoke, Igi2WorldSystems.Smoke))
        .Add(System(LevelNatives, Igi2ScriptSystems.LevelNatives))
        .Add(System(MineFields, Igi2InteractionSystems.MineFields))
        .Add(System(Conveyors, Igi2WorldSystems.Conveyors))
        .Add(System(Materials, Igi2WorldSystems.PlayerMaterials))
        .Add(System(Activation, Igi2InteractionSystems.Activation))
        .Add(System(Motions, Igi2InteractionSystems.Motions))
        .Add(System(Difficulty, Igi2WorldSystems.Difficulty))
        .Add(System(Ai, Igi2ScriptSystems.Ai));

    /// <summary>
    /// Wraps a stage name and its build step in a LevelSystem. Inside this class, the System(...)
    /// calls in Create bind to this helper rather than to the System namespace.
    /// </summary>
    private static LevelSystem<Igi2LevelBuild> System(string name, Action<Igi2LevelBuild> build) =>
        new LevelSystem<Igi2LevelBuild>(name, build);
}
