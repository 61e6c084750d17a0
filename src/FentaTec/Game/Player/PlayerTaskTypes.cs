/*
 * Maps each of the six player and soldier task classes to a fixed type-name string and registers
 * them all under the same optional parent type.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Player;

public static class PlayerTaskTypes
{
    public const string HumanPlayer = "HumanPlayer";
    public const string HumanSoldier = "HumanSoldier";
    public const string HumanSoldierFemale = "HumanSoldierFemale";
    /// <summary>
    /// This name ends in uppercase "RPG", unlike the class name.
    /// </summary>
    public const string HumanSoldierRpg = "HumanSoldierRPG";
    public const string HumanSoldierPistol = "HumanSoldierPistol";
    public const string HumanPlayerInput = "HumanPlayerInput";

    /// <summary>
    /// A null parent is passed unchanged to every registration.
    /// </summary>
    public static void RegisterAll(TaskTypeRegistry types, TaskType? parent = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        types.Register<HumanPlayerTask>(HumanPlayer, parent);
        types.Register<HumanSoldierTask>(HumanSoldier, parent);
        types.Register<HumanSoldierFemaleTask>(HumanSoldierFemale, parent);
        types.Register<HumanSoldierRpgTask>(HumanSoldierRpg, parent);
        types.Register<HumanSoldierPistolTask>(HumanSoldierPistol, parent);
        types.Register<HumanPlayerInputTask>(HumanPlayerInput, parent);
    }
}
