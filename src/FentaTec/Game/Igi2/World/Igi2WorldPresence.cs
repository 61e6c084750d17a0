using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The live I.G.I. 2 presence record, and the gate it applies.
/// </summary>
/// <remarks>
/// <para>
/// Every task below a conditional container is gated by that task's own
/// state; placements and solids owned by a gated task are withdrawn while it
/// is inactive. A level with no conditional container gets no presence.
/// </para>
/// </remarks>
public sealed class Igi2WorldPresence : IPlacementPresence
{
    private readonly Dictionary<int, GameTask> _gated = [];
    private readonly List<(GameTask Gate, Igi2RigidObject Solid)> _solids = [];

    private Igi2WorldPresence()
    {
    }

    /// <param name="world">
    /// The level's collision, whose solids — keyed by the level id of their
    /// owner — are withdrawn with the placement that owns them.
    /// </param>
    public static Igi2WorldPresence? Build(GameTask root, Igi2CollisionWorld? world)
    {
        ArgumentNullException.ThrowIfNull(root);

        var presence = new Igi2WorldPresence();
        // The root itself is never recorded; only tasks below a conditional container are
        // collected.
        Collect(root, isGated: false, presence._gated);
        // Returning null tells the caller that nothing in this level is gated, so it can skip
        // presence checks entirely.
        if (presence._gated.Count == 0)
        {
            return null;
        }

        // Solids are matched to their gate once, here, so Sync never has to search. A solid whose
        // owner is not a gated task keeps its current state untouched.
        foreach (var solid in world?.Objects ?? [])
        {
            if (solid.Owner is Igi2CollisionOwner owner
                && presence._gated.TryGetValue(owner.LevelId, out var gate))
            {
                presence._solids.Add((gate, solid));
            }
        }

        return presence;
    }

    /// <summary>A gated placement is shown only while its task is active.</summary>
    public bool IsInWorld(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return IsInWorld(placement.LevelId);
    }

    /// <summary>Tests a placement's container by its level id.</summary>
    public bool IsInWorld(int levelId)
    {
        // Ungated ids, including negative ones that are never recorded, are always in the world.
        return !_gated.TryGetValue(levelId, out var gate) || ConditionalContainerGate.IsTaskActive(gate);
    }

    /// <summary>
    /// Carries the withdrawal onto the solids, so a withdrawn placement's
    /// collision goes with it.
    /// </summary>
    public void Sync()
    {
        // Must be called again after task states change, because solids are not updated on their
        // own.
        foreach (var (gate, solid) in _solids)
        {
            solid.IsInWorld = ConditionalContainerGate.IsTaskActive(gate);
        }
    }

    /// <summary>
    /// Walks the task tree in order, recording every task with a non-negative
    /// id that lies below a conditional container. A task found twice keeps
    /// its first record.
    /// </summary>
    private static void Collect(GameTask task, bool isGated, Dictionary<int, GameTask> into)
    {
        foreach (var child in task.Children)
        {
            // A container's own children are gated. The container task itself is recorded only
            // when another container lies above it.
            if (isGated && child.Id >= 0)
            {
                // TryAdd keeps the first task seen for a duplicate id, in depth-first order.
                into.TryAdd(child.Id, child);
            }

            Collect(child, isGated || child is ConditionalContainerTask, into);
        }
    }
}
