/*
 * Builds a per-model table of level-of-detail distances by running the lod.qvm script against a
 * throwaway task tree and reading back the ModelLODSettings tasks it declares. Keys are trimmed
 * model names compared without regard to case. Each value holds five distances: four LOD steps and
 * a cutoff. A missing script or a failed run gives an empty table.
 */
namespace FentaTec.Presentation.Igi1.World;

using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

internal static class Igi1ModelLodTable
{
    public const string Script = "LOCAL:lod.qvm";
    public static IReadOnlyDictionary<string, float[]> Read(ResourceRegistry resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var result = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        if (!resources.TryLoad(Script, out var bytes)) return result;
        var natives = new NativeRegistry();
        var tasks = new TaskTree(new TaskTypeRegistry(null), null, null);
        var commands = new TaskScriptCommands(tasks, new ScriptVarRegistry(natives), null);
        commands.Register(natives, null);
        commands.BeginLoad(false);
        // If the script reports any error, the whole table is discarded, even if some tasks were
        // declared before the failure.
        if (new QvmInterpreter(QvmProgram.Read(bytes), natives).Run() != QvmError.None) return result;
        foreach (var task in tasks.Root.Descendants())
        {
            if (task is not DeclaredTask declared || task.Type?.Name != "ModelLODSettings" ||
                !declared.TryGetValue("Model", out var model) || model is not string name)
            {
                continue;
            }
            var values = new float[5];
            string[] order = ["Distance to LOD 1", "Distance to LOD 2", "Distance to LOD 3",
                "Distance to LOD 4", "Distance to cutoff"];
            for (var i = 0; i < values.Length; i++)
            {
                // Missing or non-float entries count as 0 before the ordering clamp below is
                // applied.
                var value = declared.TryGetValue(order[i], out var raw) && raw is float f ? f : 0f;
                // The previous entry is already multiplied by 4096, so dividing restores the raw
                // value. This keeps distances non-decreasing: raw 10 then 5 gives 40960 for both.
                if (i > 0 && value < values[i - 1] / 4096f) value = values[i - 1] / 4096f;
                values[i] = value * 4096f;
            }
            // If two tasks name the same model, the later one replaces the earlier.
            result[name.Trim()] = values;
        }
        return result;
    }
}
