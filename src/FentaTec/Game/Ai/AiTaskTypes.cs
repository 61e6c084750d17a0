using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>
/// AI's marker tasks, and where each is registered.
/// </summary>
public static class AiTaskTypes
{
    /// <summary>
    /// The path guards and vehicles follow between their ordered waypoints.
    /// </summary>
    public const string PatrolPath = "PatrolPath";

    /// <summary>
    /// A command a guard carries out along a patrol path.
    /// </summary>
    public const string PatrolPathCommand = "PatrolPathCommand";

    /// <summary>
    /// A character the AI scripts drive — a guard, a civilian, an animal.
    /// </summary>
    public const string HumanAi = "HumanAI";

    /// <summary>
    /// A generator of guards.
    /// </summary>
    public const string GuardGenerator = "GuardGenerator";

    /// <summary>
    /// Registers the AI task types, under a parent type where one is given.
    /// </summary>
    public static void RegisterAll(
        TaskTypeRegistry types,
        TaskType? parent = null)
    {
        // Registration order follows the constants above; each name must match what AiVisionPhases
        // compares against, compared ordinally.
        ArgumentNullException.ThrowIfNull(types);

        types.Register<PatrolPathTask>(PatrolPath, parent);
        types.Register<PatrolPathCommandTask>(PatrolPathCommand, parent);
        types.Register<HumanAiTask>(HumanAi, parent);
        types.Register<GuardGeneratorTask>(GuardGenerator, parent);
    }
}
