using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Builds the IGI1 MineField set from a world's GameTask tree.
/// </summary>
public static class Igi1MineFields
{
    public const string TypeName = "MineField";

    public static IReadOnlyList<Igi1MineFieldTask> Build(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var list = new List<Igi1MineFieldTask>();
        // Only tasks that are Igi1MineFieldTask instances are kept, in descendant order. TypeName
        // is not used to match them.
        list.AddRange(root.Descendants().OfType<Igi1MineFieldTask>());
        // Callers get a read-only wrapper, so they cannot add or remove mine fields.
        return list.AsReadOnly();
    }
}
