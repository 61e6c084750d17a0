using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// Spawn point selection. Reads the authored <c>HumanPlayerTask</c> placement
/// out of the level task tree.
/// </summary>
public static class PlayerSpawn
{
    /// <summary>
    /// Depth-first search for the level task tree's first
    /// <see cref="HumanPlayerTask"/>, skipping dormant conditional containers.
    /// </summary>
    public static bool TryFind(GameTask root, out PlayerSpawnPoint spawn)
    {
        // TryFind honours dormant conditional containers, unlike the gameplay lookups below, so
        // the two can select different player tasks.
        ArgumentNullException.ThrowIfNull(root);
        var player = FindFirst(root);
        if (player == null)
        {
            spawn = default;
            return false;
        }

        spawn = new PlayerSpawnPoint(
            player.SpawnPosition,
            player.SpawnGamma,
            player.PlayerModel,
            player.PlayerTeam);
        return true;
    }

    /// <summary>
    /// Selects gameplay's primary placement: the player task with id 0, or
    /// otherwise the first player task found.
    /// </summary>
    public static bool TryFindGameplay(GameTask root, out PlayerSpawnPoint spawn)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Id 0 wins anywhere in the tree, even when another player task comes earlier in
        // depth-first order; only when none has id 0 does the first one found apply.
        var player = FindById(root, 0) ?? FindAny(root);
        if (player is null)
        {
            spawn = default;
            return false;
        }

        spawn = Of(player);
        return true;
    }

    public static PlayerSpawnPoint Of(HumanPlayerTask player)
    {
        ArgumentNullException.ThrowIfNull(player);
        return new PlayerSpawnPoint(
            player.SpawnPosition,
            player.SpawnGamma,
            player.PlayerModel,
            player.PlayerTeam);
    }

    /// <summary>
    /// Selects gameplay's authored player root using the same
    /// identity-first rule as <see cref="TryFindGameplay"/>.
    /// </summary>
    public static HumanPlayerTask? FindGameplayTask(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Must stay the same rule as TryFindGameplay so the task and the spawn point it reports
        // agree.
        return FindById(root, 0) ?? FindAny(root);
    }

    private static HumanPlayerTask? FindFirst(GameTask task)
    {
        foreach (var child in task.Children)
        {
            // A dormant container is skipped together with its whole subtree.
            if (ConditionalContainerGate.IsDormant(child)) continue;
            if (child is HumanPlayerTask player) return player;
            var descendant = FindFirst(child);
            if (descendant != null) return descendant;
        }

        return null;
    }

    private static HumanPlayerTask? FindById(GameTask task, int id)
    {
        foreach (var child in task.Children)
        {
            // Neither this search nor FindAny checks dormancy, so a player task inside a dormant
            // container can still be chosen.
            if (child is HumanPlayerTask player && player.Id == id) return player;
            var descendant = FindById(child, id);
            if (descendant != null) return descendant;
        }

        return null;
    }

    private static HumanPlayerTask? FindAny(GameTask task)
    {
        foreach (var child in task.Children)
        {
            if (child is HumanPlayerTask player) return player;
            var descendant = FindAny(child);
            if (descendant != null) return descendant;
        }

        return null;
    }
}
