/*
 * Collects mine fields from a task tree by scanning the tasks yielded by root.Descendants() and
 * keeping declared tasks whose type name equals "MineField" exactly, case included. Each match
 * becomes an Igi1MineField built from its named values, which Text and Real read with fallbacks
 * for missing or unhandled values.
 */
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.Igi1.World;

/// <summary>Builds the declared IGI1 task-level mine fields of a task tree.</summary>
public static class Igi1MineFields
{
    /// <summary>The IGI1 declaration name of mine field tasks.</summary>
    public const string TypeName = "MineField";

    public static IReadOnlyList<Igi1MineField> Build(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var mineFields = new List<Igi1MineField>();

        foreach (var descendant in root.Descendants())
        {
            if (descendant is not DeclaredTask task ||
                !string.Equals(task.Type.Name, TypeName, StringComparison.Ordinal))
            {
                continue;
            }

            // Radii are multiplied by 4096 per meter, so the 3.0 default becomes 12288. Delay
            // seconds are multiplied by 30 and truncated, so 0.5 becomes 15. Snapping stays true
            // unless the value is a bool false.
            mineFields.Add(new Igi1MineField(
                task,
                Text(task, "Explode"),
                Real(task, "Explosion radius (meter)", 3.0f) * 4096f,
                Real(task, "Explosion falloff radius (meter)", 1.5f) * 4096f,
                Real(task, "Explosion damage scale", 3.0f),
                (int)(Real(task, "Explosion delay (seconds)", 0.0f) * 30f),
                (int)Real(task, "Explosion fragments", 3.0f),
                (int)Real(task, "Explosion fireballs", 3.0f),
                Text(task, "Explosion sound"),
                (int)Real(task, "Explode close to task ID", 0.0f),
                Real(task, "Explosion delay between explosions (seconds) -1: explode once", 5.0f),
                !task.TryGetValue("Snap explosion to ground", out var snap) || snap is not bool snapToGround || snapToGround));
        }

        return mineFields;
    }

    private static string Text(DeclaredTask task, string name) =>
        task.TryGetValue(name, out var value) && value is string text ? text : string.Empty;

    /// <summary>
    /// Only float, double, int and short values are converted. Anything else, strings included,
    /// gives the fallback and is not parsed.
    /// </summary>
    private static float Real(DeclaredTask task, string name, float fallback) =>
        task.TryGetValue(name, out var value)
            ? value switch
            {
                float real => real,
                double real => (float)real,
                int integer => integer,
                short small => small,
                _ => fallback,
            }
            : fallback;
}
