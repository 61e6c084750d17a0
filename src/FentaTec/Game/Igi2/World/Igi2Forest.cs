using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// <para>
/// I.G.I.-2's forests. Every <see cref="ForestTask"/> in a level loads
/// <c>MISSION:forest_&lt;TaskID&gt;.dat</c> and contributes its trees.
/// </para>
/// <para>
/// Each tree's position is stored relative to the task's position. Isotropic tasks use the
/// Z scale range for both the X and Y scale ranges.
/// </para>
/// </summary>
public sealed class Igi2Forest
{
    /// <summary>Unit: the level/forest subsystem.</summary>
    public const string LogCategory = "igi2.forest";

    /// <summary>The per-task forest resource's engine name.</summary>
    public static string ResourceNameFor(int taskId)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(taskId);
        // Invariant formatting keeps the id's digits culture-independent so the name matches the
        // registry entry.
        return FormattableString.Invariant($"MISSION:forest_{taskId}.dat");
    }

    private Igi2Forest(IReadOnlyList<Igi2ForestStand> stands)
    {
        Stands = stands;
    }

    /// <summary>One stand (one forest task) per <see cref="Igi2ForestStand"/>.</summary>
    public IReadOnlyList<Igi2ForestStand> Stands { get; }

    /// <summary>Every stand's trees, summed.</summary>
    public int TreeCount => Stands.Sum((Igi2ForestStand s) => s.Trees.Count);

    /// <summary>Whether the level has no forest at all.</summary>
    public bool IsEmpty => Stands.Count == 0;

    /// <summary>
    /// Gathers every <see cref="ForestTask"/> under <paramref name="levelRoot"/>, loads its resource,
    /// and reads its trees.
    /// </summary>
    public static Igi2Forest Build(GameTask levelRoot, ResourceRegistry resources, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(resources);
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        List<Igi2ForestStand> stands = [];

        foreach (GameTask task in levelRoot.Descendants())
        {
            // Tasks with id -1 are skipped because ResourceNameFor rejects negative ids and there
            // would be no file name to load.
            if (task is not ForestTask forest || task.Id == -1)
            {
                continue;
            }

            string name = ResourceNameFor(task.Id);
            // A missing resource only logs a warning and skips the task, so one absent file never
            // stops the rest of the level loading.
            if (!resources.TryLoad(name, out ReadOnlyMemory<byte> bytes))
            {
                // A stand without a .dat is allowed; it plants nothing.
                log.Warning(LogCategory, $"Forest {task.Id} has no '{name}'; it plants nothing.");
                continue;
            }

            Igi2ForestData data = Igi2ForestData.Read(bytes);

            // Clamp the count to the resource's
            int count = Math.Clamp(forest.TreeCount, 0, data.Count);
            List<Igi2Tree> trees = new(count);
            foreach (Igi2ForestTree tree in data.Trees().Take(count))
            {
                // Each tree is stored relative to its task, so the task's position is added per
                // axis to give a world position.
                trees.Add(new(
                    new(forest.Position.X + tree.Position.X, forest.Position.Y + tree.Position.Y, forest.Position.Z + tree.Position.Z),
                    tree.Angles,
                    tree.Scale,
                    tree.Light));
            }

            // With isotropic scaling the Z range stands in for X and Y, so a tree scales
            // uniformly; otherwise each axis keeps its own range.
            float xRange = forest.IsotropicScaling ? forest.RandomScaleRangeZ : forest.RandomScaleRangeX;
            float yRange = forest.IsotropicScaling ? forest.RandomScaleRangeZ : forest.RandomScaleRangeY;

            stands.Add(new(
                task.Id,
                forest.Model,
                forest.Position,
                forest.AreaSize,
                forest.ViewCutoff,
                xRange,
                yRange,
                trees));
        }

        // The total is computed from the list directly since the forest object does not exist yet.
        log.Information(LogCategory, $"Forest: {stands.Count} stand(s), {stands.Sum((Igi2ForestStand s) => s.Trees.Count)} trees.");
        return new(stands);
    }

    /// <summary>A debugging aid.</summary>
    public override string ToString() => $"I.G.I. 2 forest, {Stands.Count} stand(s), {TreeCount} trees";
}
