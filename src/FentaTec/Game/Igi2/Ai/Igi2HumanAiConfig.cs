/*
 * Loads human AI settings by running a settings script whose results appear as config rows in a
 * task tree. Those rows are indexed into two tables: base rows by AI type and scale rows by
 * difficulty. Load must run before Tweaks, which pairs one base row with one scale row.
 * CalculateAccuracy computes range-dependent accuracy using x87-style single arithmetic.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai;

public sealed class Igi2HumanAiConfig {
    public const string Script = "LOCAL:common/ai/settings.qvm";
    private readonly Igi2HumanAiConfigItemTask?[] _base =
        new Igi2HumanAiConfigItemTask?[Igi2AiConstants.AiTypes.Count];
    private readonly Igi2HumanAiConfigItemTask?[] _scale =
        new Igi2HumanAiConfigItemTask?[Difficulties.Count];
    public static IReadOnlyList<string> Difficulties { get; } = ["GD_1", "GD_2", "GD_3"];

    public static float CalculateAccuracy(
        float minRangeAccuracy,
        float medRangeAccuracy,
        float accuracyMedRange,
        float accuracyMaxRange,
        float medRangeAccuracyFactor,
        float maxRangeAccuracyFactor,
        float distance) {
        X87Single result;
        // The negated test sends a NaN distance to this near-range branch. Example: factor 0.9,
        // distance 2, minRangeAccuracy 1 gives 0.9^2 * 1 = 0.81.
        if (!(distance >= accuracyMedRange)) {
            result = new X87Single(X87Single.Chop(Math.Pow(medRangeAccuracyFactor, distance))) *
                (X87Single)minRangeAccuracy;
            return result.F;
        }

        // Clamping applies only in the far branch. Example: medium range 10, max range 50,
        // distance 60 becomes 50, so the exponent is 40.
        if (distance < 1) {
            distance = 1;
        } else if (accuracyMaxRange < distance) {
            distance = accuracyMaxRange;
        }

        double mroot = maxRangeAccuracyFactor;
        result = (X87Single)distance - (X87Single)accuracyMedRange;
        result = new X87Single(X87Single.Chop(Math.Pow(mroot, result.Value))) * (X87Single)medRangeAccuracy;
        return result.F;
    }

    public IReadOnlyList<Igi2HumanAiConfigItemTask?> BaseRows => _base;
    public IReadOnlyList<Igi2HumanAiConfigItemTask?> ScaleRows => _scale;

    public void Load(
        ResourceRegistry resources,
        NativeRegistry natives,
        Igi2ScriptFunctions functions,
        TaskTree tree) {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        ArgumentNullException.ThrowIfNull(tree);
        // Maps GD_1 to 0, GD_2 to 1 and GD_3 to 2, and registers them before the script runs so it
        // can refer to them.
        for (var i = 0; i < Difficulties.Count; i++) {
            natives.RegisterConstant("DIFF_SCALE_" + Difficulties[i], i);
        }

        Igi2SessionScript.Run(resources, natives, Script);
        foreach (var row in Rows(tree.Root)) {
            row.ResolveType(natives, functions);
            var table = row.IsBaseData ? _base : _scale;
            // The unsigned cast rejects both negative and too-large AiType values in one test, so
            // such rows are dropped. A later row for the same slot overwrites an earlier one.
            if ((uint)row.AiType < (uint)table.Length) {
                table[row.AiType] = row;
            }
        }

        // After filling, every slot holds a row, with reset defaults where the script supplied
        // none.
        Fill(_base, true);
        Fill(_scale, false);
    }

    public Igi2AiTweaks? Tweaks(int aiType, int difficulty) {
        // Returns null for out-of-range indices, and also before Load has filled the slots.
        if ((uint)aiType >= (uint)_base.Length || (uint)difficulty >= (uint)_scale.Length) {
            return null;
        }

        var b = _base[aiType];
        var s = _scale[difficulty];
        return (b is null || s is null) ? null : Igi2AiTweaks.From(b, s);
    }

    /// <summary>
    /// Walks the tree depth-first, yielding a row before its descendants, so rows nested under
    /// other rows are found too.
    /// </summary>
    private static IEnumerable<Igi2HumanAiConfigItemTask> Rows(GameTask task) {
        foreach (var child in task.Children) {
            if (child is Igi2HumanAiConfigItemTask row) {
                yield return row;
            }

            foreach (var nested in Rows(child)) {
                yield return nested;
            }
        }
    }

    private static void Fill(Igi2HumanAiConfigItemTask?[] table, bool isBaseData) {
        for (var i = 0; i < table.Length; i++) {
            if (table[i] is null) {
                var row = new Igi2HumanAiConfigItemTask();
                row.Reset(isBaseData);
                table[i] = row;
            }
        }
    }
}
