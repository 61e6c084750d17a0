using System.Text.Json;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Turns a single-player level into a versus arena.
///
/// The level's soldiers are cleared out, and the posts they were standing at are used
/// to lay out the arena: the bounds the fight is held in, the spawns of the two teams'
/// halves and a pair of bomb sites.
/// </summary>
public static class ArenaLevel
{
    /// <summary>
    /// Distances are in level units: a site is 20480 across from its centre, spawns are more than
    /// 16384 apart, and the arena reaches 614400 out from its heart.
    /// </summary>
    private const double SiteRadius = 40960d / 2;
    private const double MinimumSpawnSpacing = 32768d / 2;
    private const double Margin = 40960d * 3;
    private const double ClusterRadius = 40960d * 6;
    private const double ArenaRadius = 40960d * 15;
    private const double HeightReach = 40960d * 4;

    /// <summary>Whether the mode is a versus mode.</summary>
    public static bool IsVersus(string mode) => GameModes.IsVersus(mode);

    /// <summary>
    /// Deletes every soldier and guard generator anywhere in the tree and returns how
    /// many it took.
    /// </summary>
    public static int RemoveSoldiers(GameTask root)
        => RemoveSoldiers(root, []);

    /// <summary>
    /// Deletes every soldier and guard generator anywhere in the level and returns how
    /// many it took, after handing the caller the post each one was standing at.
    ///
    /// "Descendants" rather than "Children": a level's soldiers sit under the groups of
    /// the tree rather than only at its top level.
    /// </summary>
    public static int RemoveSoldiers(GameTask root, List<Post> stood)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(stood);

        // The list is taken in full before any deletion, so deleting does not disturb the walk
        // over the tree; the count returned is of what was found, including any already gone.
        var soldiers = root.Descendants().Where(IsSoldierOrMaker).ToList();
        foreach (var soldier in soldiers)
        {
            // A soldier without a Vector3d position leaves no post, yet is still deleted and
            // counted below. A soldier with no HumanAiTask child gets graph 0, which means no
            // graph.
            if (soldier.TryGetScriptValue("Position", out var Position) && Position is Vector3d)
                stood.Add(new((Vector3d)Position, soldier.Children.OfType<HumanAiTask>().FirstOrDefault()?.GraphId ?? 0));
        }

        // All posts are read before anything is deleted: once a soldier's task is deleted, its
        // position and graph may no longer be readable.
        foreach (var soldier in soldiers)
        {
            // A soldier may already be gone because an earlier deletion took its parent with it,
            // so deleting it again is skipped.
            if (!soldier.IsDeleted)
                root.Tree.Delete(soldier);
        }
        return soldiers.Count;
    }

    /// <summary>
    /// Deletes the level's scripted activity and returns how many things it removed.
    /// </summary>
    public static int RemoveScriptedActivity(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var scripted = root.Descendants().Where(t => ScriptedTypes.Contains(t.Type.Name)).ToList();
        foreach (var task in scripted)
            if (!task.IsDeleted)
                root.Tree.Delete(task);
        return scripted.Count;
    }

    /// <summary>Where one of a level's soldiers stood, and the graph he walked on.</summary>
    public readonly record struct Post(Vector3d Position, int Graph);

    // Task types that make up a level's scripted activity.
    private static readonly HashSet<string> ScriptedTypes = new(StringComparer.Ordinal)
    {
        "Heli", "Plane", "Train", "Car", "CarAI", "SplineObj", "AIStationaryGunHolder",
        "LevelTimer", "ConditionalSound", "StatusMessage", "Radio",
    };

    /// <summary>
    /// Builds an arrangement out of where the level's soldiers stood: spawns split into
    /// two halves along the arena's longer axis, and two bomb sites at the team 1 spawns
    /// that are furthest apart.
    ///
    /// Returns null when there are not enough soldiers to make an arena out of.
    /// </summary>
    public static MpLayout? Generated(string title, string map, IReadOnlyList<Post> stood)
    {
        ArgumentNullException.ThrowIfNull(stood);
        if (stood.Count == 0)
            return null;

        // The post with the most others near it is the heart of the arena.
        var heart = stood.MaxBy(at => stood.Count(other => Near(at.Position, other.Position, ClusterRadius)))!;

        // The arena is made of the posts around that heart.
        var near = stood.Where(at => Near(heart.Position, at.Position, ArenaRadius)).ToList();

        // Keep to the graph that most of those soldiers walked on.
        var graph = near.Where(p => p.Graph > 0).GroupBy(p => p.Graph).MaxBy(g => g.Count())?.Key ?? 0;

        // One spawn per post, kept apart from every spawn taken before it.
        var spawns = new List<Vector3d>();
        // Graph 0 means none of the nearby posts had a graph, and then every nearby post may give
        // a spawn. Spawns are kept first come, so the order of the posts decides which ones
        // survive.
        foreach (var at in near.Where(p => graph == 0 || p.Graph == graph))
            if (spawns.All(s => Vector3d.Distance(s, at.Position) > MinimumSpawnSpacing))
                spawns.Add(at.Position);

        // Fewer than four spawns cannot fill two halves with room for two bomb sites, so no arena
        // is made.
        if (spawns.Count < 4)
            return null;

        // Along the axis the spawns are most spread out along: that is the length of the
        // arena, and the one its halves are cut along.
        var xMin = spawns.Min(s => s.X);
        var xMax = spawns.Max(s => s.X);
        var yMin = spawns.Min(s => s.Y);
        var yMax = spawns.Max(s => s.Y);
        var zMin = spawns.Min(s => s.Z);
        var zMax = spawns.Max(s => s.Z);

        // On a tie the X axis wins. Height is never used to split the halves.
        var alongX = xMax - xMin >= yMax - yMin;
        var middle = alongX ? (xMin + xMax) / 2 : (yMin + yMax) / 2;
        // Spawns exactly at the middle go to team 1, so team 1 is never empty when there are two
        // distinct positions along the axis.
        var placed = spawns.Select(s => new MpSpawn([s.X, s.Y, s.Z], Team: alongX ? s.X < middle ? 0 : 1 : s.Y < middle ? 0 : 1)).ToArray();

        // A margin around the spawns, with more room above them than below.
        return new()
        {
            Title = title,
            Map = map,
            Name = $"Mission {map}",
            Bounds = [new([xMin - Margin, yMin - Margin, zMin - Margin], [xMax + Margin, yMax + Margin, zMax + ClusterRadius])],
            Spawns = placed,
            Points = BombSites(placed),
        };
    }

    private static MpPoint[] BombSites(MpSpawn[] spawns)
    {
        // The two team 1 spawns furthest apart become the two sites.
        var theirs = spawns.Where(s => s.Team == (int)MpTeam.T).ToArray();
        if (theirs.Length < 2)
            return [];

        // Every unordered pair is compared once, so n spawns give n(n-1)/2 pairs; ten team 1
        // spawns give 45.
        var pair = theirs.SelectMany((x, i) => theirs.Skip(i + 1).Select(y => (x, y))).MaxBy(pair => Vector3d.Distance(ToVector(pair.x), ToVector(pair.y)));
        var (first, second) = pair;
        return new[] {
            new MpPoint("A", MpPointKind.BombSite, first.Position, SiteRadius, (int)MpTeam.T),
            new MpPoint("B", MpPointKind.BombSite, second.Position, SiteRadius, (int)MpTeam.T),
        };
    }

    /// <summary>
    /// Reach counts across the ground only. Height is held apart to within four 40960 units, so a
    /// post on a floor above does not count as near.
    /// </summary>
    private static bool Near(Vector3d a, Vector3d b, double reach)
    {
        var across = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        return across <= reach && Math.Abs(a.Z- b.Z) <= HeightReach;
    }

	private static bool IsSoldierOrMaker(GameTask task)
		=> task is GuardGeneratorTask || HumanSoldierClass.All.Any(soldier => string.Equals(soldier.TypeName, task.Type.Name, StringComparison.Ordinal));

    internal static Vector3d ToVector(MpSpawn s) => new(s.Position[0], s.Position[1], s.Position[2]);
}
