using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Loads a level's LOD settings script into a <see cref="ModelLodTable"/>.
/// </summary>
public static class Igi2ModelLodScript
{
    public const string GameFile = "LOCAL:lod.qsc";

    /// <summary>
    /// Runs the script at <paramref name="path"/> (its <c>.qsc</c> read as the compiled <c>.qvm</c>)
    /// with new tasks created under <paramref name="container"/>, then applies each settings task
    /// found there on top of <paramref name="table"/>. A missing script sets nothing.
    /// </summary>
    public static void Load(
        this ModelLodTable table, GameTask container, string path, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Only the suffix is swapped, with case ignored, so "LOD.QSC" becomes "LOD.qvm"; any other
        // path is loaded as it is given.
        var script = path.EndsWith(".qsc", StringComparison.OrdinalIgnoreCase)
            ? path[..^".qsc".Length] + ".qvm"
            : path;
        // Without the script or a Task_New native, nothing runs and the table keeps its existing
        // values.
        if (!resources.TryLoad(script, out _) || !natives.TryResolve("Task_New", out var taskNew))
        {
            return;
        }

        // Task_New is pointed at the container only while this script runs, so its tasks land
        // under the container. The finally block restores the earlier target even if the script
        // throws, so later scripts are not misplaced.
        var previousContext = taskNew.Context;
        natives.SetSymbolContext("Task_New", container);
        try
        {
            Igi2SessionScript.Run(resources, natives, script);
        }
        finally
        {
            natives.SetSymbolContext("Task_New", previousContext);
        }

        // Only direct children are applied, in child order, each on top of what the table already
        // holds, so local settings can override global ones.
        foreach (var settings in container.Children.OfType<Igi2ModelLodSettingsTask>())
        {
            settings.Apply(table);
        }
    }
}

/// <summary>
/// The game's own <c>modelLODSettingsContainer</c>, holding the globally configured
/// <c>ModelLODSettings</c> entries.
/// </summary>
public class Igi2ModelLodSettingsContainerTask : Igi2Task
{
    public const string TypeName = "ModelLODSettingsContainer";
}

/// <summary>
/// A per-level LOD script container — the mission's own <c>LocalModelLODSettings</c>
/// entries for this level's models, read from the script at <see cref="Path"/>.
/// </summary>
public sealed class Igi2LocalModelLodSettingsContainerTask : Igi2Task
{
    public const string TypeName = "LocalModelLODSettingsContainer";

    /// <summary>The level's LOD script, spelled <c>.qsc</c> in the scripts; loaded as <c>.qvm</c>.</summary>
    [ScriptParam(Engine.Tasks.ScriptParamType.String256, "Path")]
    public string Path { get; set; } = string.Empty;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Path", Engine.Tasks.ScriptParamType.String256)
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Path = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Path": value = Path; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Path" when value is string text: Path = text; return true;
            case "Path": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}

/// <summary>
/// One model's own LOD distances — <c>LocalModelLODSettings</c>/<c>ModelLODSettings</c>. Each
/// stored as <c>value * 4096</c>, multiplied at x87 precision and stored as a single.
/// </summary>
public sealed class Igi2ModelLodSettingsTask : Igi2Task
{
    public const string TypeName = "ModelLODSettings";

    /// <summary>The model's own file name, as the mission script names it — trailing spaces
    /// trimmed when applied.</summary>
    [ScriptParam(Engine.Tasks.ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(Engine.Tasks.ScriptParamType.Real32, "Distance to LOD 2")]
    public float ToLod2 { get; set; }

    [ScriptParam(Engine.Tasks.ScriptParamType.Real32, "Distance to LOD 3")]
    public float ToLod3 { get; set; }

    [ScriptParam(Engine.Tasks.ScriptParamType.Real32, "Distance to LOD 4")]
    public float ToLod4 { get; set; }

    [ScriptParam(Engine.Tasks.ScriptParamType.Real32, "Distance to LOD 5")]
    public float ToLod5 { get; set; }

    [ScriptParam(Engine.Tasks.ScriptParamType.Real32, "Distance to cutoff")]
    public float ToCutoff { get; set; }

    /// <summary>
    /// Sets this model's distances in <paramref name="table"/>. A model that another settings
    /// task under the same parent also names is skipped; each distance is clamped up so it never
    /// decreases from one LOD to the next.
    /// </summary>
    public void Apply(ModelLodTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The trimmed name is written back so that later duplicate checks by other tasks compare
        // it the same way.
        var model = Model.TrimEnd(' ');
        Model = model;

        // The check is case-insensitive and is true for both entries of a pair, so every task
        // naming a repeated model is skipped and none of them is applied.
        if (model.Length > 0 && Parent?.Children.OfType<Igi2ModelLodSettingsTask>()
                .Any(other => !ReferenceEquals(other, this) && string.Equals(other.Model.TrimEnd(' '), model, StringComparison.OrdinalIgnoreCase)) == true)
        {
            return;
        }

        // The clamps run in order so each one takes the already raised value before it: 10, 5, 20,
        // 15, 8 becomes 10, 10, 20, 20, 20.
        ToLod3 = Math.Max(ToLod3, ToLod2);
        ToLod4 = Math.Max(ToLod4, ToLod3);
        ToLod5 = Math.Max(ToLod5, ToLod4);
        ToCutoff = Math.Max(ToCutoff, ToLod5);

        // An empty model is still clamped but never stored, and an empty name is not treated as a
        // duplicate.
        if (model.Length > 0)
        {
            table.Set(model, [Scale(ToLod2), Scale(ToLod3), Scale(ToLod4), Scale(ToLod5), Scale(ToCutoff)]);
        }
    }

    /// <summary>The game's own stored distance — see the type's own summary for the arithmetic.</summary>
    private static float Scale(float value) => ((X87Single)value * (X87Single)4096d).F;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Model", Engine.Tasks.ScriptParamType.VarString),
        new("Distance to LOD 2", Engine.Tasks.ScriptParamType.Real32),
        new("Distance to LOD 3", Engine.Tasks.ScriptParamType.Real32),
        new("Distance to LOD 4", Engine.Tasks.ScriptParamType.Real32),
        new("Distance to LOD 5", Engine.Tasks.ScriptParamType.Real32),
        new("Distance to cutoff", Engine.Tasks.ScriptParamType.Real32)
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Model = reader.ReadString();
        // Read order follows GeneratedScriptParameters: the model, then the four LOD distances,
        // then the cutoff.
        ToLod2 = reader.ReadReal32();
        ToLod3 = reader.ReadReal32();
        ToLod4 = reader.ReadReal32();
        ToLod5 = reader.ReadReal32();
        ToCutoff = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Model": value = Model; return true;
            case "Distance to LOD 2": value = ToLod2; return true;
            case "Distance to LOD 3": value = ToLod3; return true;
            case "Distance to LOD 4": value = ToLod4; return true;
            case "Distance to LOD 5": value = ToLod5; return true;
            case "Distance to cutoff": value = ToCutoff; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Model" when value is string text: Model = text; return true;
            // Only a boxed float is accepted; a double or int for a distance fails instead of
            // being converted.
            case "Distance to LOD 2" when value is float number: ToLod2 = number; return true;
            case "Distance to LOD 3" when value is float number: ToLod3 = number; return true;
            case "Distance to LOD 4" when value is float number: ToLod4 = number; return true;
            case "Distance to LOD 5" when value is float number: ToLod5 = number; return true;
            case "Distance to cutoff" when value is float number: ToCutoff = number; return true;
            case "Model":
            case "Distance to LOD 2":
            case "Distance to LOD 3":
            case "Distance to LOD 4":
            case "Distance to LOD 5":
            case "Distance to cutoff":
                return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
