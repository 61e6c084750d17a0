using System.Globalization;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The faces a level loader gave its soldiers.
/// </summary>
public sealed class Igi2HumanFaces
{
    /// <summary>The kinds with their models and the face name pattern.</summary>
    private static readonly (string[] Models, string Generic)[] Kinds =
    [
        (["ch_rsg_1", "rsg_1"], "rsg{0}_1"),
        (["resg_1", "ch_resg_1"], "resg{0}_1"),
        (["libgu_1"], "libgu{0}_1"),
        (["les_1"], "les{0}_1"),
        (["chn_1"], "chn{0}_1"),
        (["csf_1"], "csf{0}_1")
    ];

    private int _counter;

    /// <summary>
    /// Every human task in the tree, with its level model, numbered over one
    /// counter and the level's order.
    /// </summary>
    public static IReadOnlyDictionary<GameTask, string> Assign(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var assigner = new Igi2HumanFaces();
        // Tasks are keyed by reference, so two tasks that compare equal still get their own
        // entries.
        var faces = new Dictionary<GameTask, string>(ReferenceEqualityComparer.Instance);

        // One assigner serves the whole tree, so faces depend on the order of descendants.
        foreach (var task in root.Descendants())
        {
            var model = task switch
            {
                Igi2HumanPlayerTask player => player.LevelModel,
                Igi2HumanSoldierTask soldier => soldier.Model,
                Igi2EditBoneObjTask edit => edit.Model,
                _ => null
            };

            if (model is not null)
            {
                // Every task that has a model advances the counter, even ones whose model has no
                // face kind.
                faces[task] = assigner.Make(model);
            }
        }

        return faces;
    }

    /// <summary>
    /// The model a human gets: the named kind with the running counter, or the
    /// model itself when it has no face.
    /// </summary>
    /// <remarks>
    /// The counter walks 1, 2, 3 and round again, and it is shared between the
    /// kinds and advanced for every model.
    /// </remarks>
    public string Make(string model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // The counter is read before it advances, so calls give 1, 2, 3, 1; for example the fourth
        // "les_1" becomes "les1_1".
        var next = _counter % 3 + 1;
        _counter++;

        foreach (var (models, generic) in Kinds)
        {
            if (Array.IndexOf(models, model) >= 0)
            {
                return string.Format(CultureInfo.InvariantCulture, generic, next);
            }
        }

        // A model matching no kind comes back unchanged, but it has still used up a counter step.
        return model;
    }
}
