using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>
/// Spreads the level's sight checks over a fixed number of phases, dealing the phases out in level order: each
/// security camera advances the deal first, then characters, vehicles and mounted guns take one phase each.
/// </summary>
public static class AiVisionPhases
{
    /// <summary>
    /// The number of phases the checks are spread over.
    /// </summary>
    public const int PhaseCount = 4;

    /// <summary>
    /// Assigns a phase to every task that looks, and gives the phase the next one would take.
    /// </summary>
    public static (IReadOnlyDictionary<GameTask, int> Phases, int NextPhase) Assign(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);

        Dictionary<GameTask, int> phases = [];
        int counter = 0;

        // Only cameras advance the counter in this pass and get no entry. The whole tree is
        // walked, so nested cameras count too.
        foreach (GameTask task in levelRoot.Descendants())
        {
            if (IsType(task, "SCamera"))
            {
                counter = (counter + 1) % PhaseCount;
            }
        }

        Visit(levelRoot);
        return (phases, counter);

        void Visit(GameTask parent)
        {
            foreach (GameTask child in parent.Children)
            {
                // Generated guards are dealt their phases elsewhere.
                if (IsType(child, AiTaskTypes.GuardGenerator))
                {
                    // The generator's whole subtree is skipped, so nothing beneath it receives a
                    // phase here.
                    continue;
                }

                if (child is HumanAiTask || IsType(child, "Car") || IsType(child, "Heli"))
                {
                    phases[child] = counter;
                    counter = (counter + 1) % PhaseCount;
                }

                // Recursing before the gun's own assignment makes the gun's occupants take earlier
                // phases than the gun.
                Visit(child);

                // A mounted gun takes its phase after whatever it holds.
                if (IsType(child, "AIStationaryGunHolder"))
                {
                    phases[child] = counter;
                    counter = (counter + 1) % PhaseCount;
                }
            }
        }
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive. A task with no type never matches.
    /// </summary>
    private static bool IsType(GameTask task, string name) =>
        string.Equals(task.Type?.Name, name, StringComparison.Ordinal);
}
