using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The <c>magicObjConfig</c> container, which holds the settings of the magic object types
/// that later objects are created from.
/// </summary>
public sealed class Igi2MagicObjConfigContainerTask : Igi2Task
{
    public const string TypeName = "MagicObjConfigContainer";
}

/// <summary>
/// One magic object type. <c>Name</c> is the name objects of this type are given;
/// <c>TaskType</c> is the index of the task type the type is created as, resolved through
/// <see cref="Engine.Tasks.TaskTypeRegistry"/>.
/// </summary>
public sealed class Igi2MagicObjConfigTask : Igi2Task
{
    public const string TypeName = "MagicObjConfig";

    [ScriptParam(Engine.Tasks.ScriptParamType.Int32, "TaskType")]
    public int TaskType { get; set; }

    /// <summary>
    /// The type this config describes: its name, its model, the name of its task type (a rigid
    /// object when the index is out of range) and its children as the create list.
    /// </summary>
    public Igi2MagicObjType ToType(TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(types);
        // An index outside the registry, negative included, falls back to a rigid object rather
        // than throwing, so a config naming an unknown task type still yields a usable type.
        var taskType = TaskType >= 0 && TaskType < types.Types.Count
            ? types.Types[TaskType].Name
            : Igi2MagicObjTypes.RigidType;
        // Children are copied into a new collection here, so later changes to this task's children
        // do not alter the returned type.
        return new Igi2MagicObjType(TypeNameValue, Model, taskType, [.. Children]);
    }

    [ScriptParam(Engine.Tasks.ScriptParamType.VarString, "Name")]
    public string TypeNameValue { get; set; } = string.Empty;

    [ScriptParam(Engine.Tasks.ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Name", Engine.Tasks.ScriptParamType.VarString),
        new("Model", Engine.Tasks.ScriptParamType.VarString),
        new("TaskType", Engine.Tasks.ScriptParamType.Int32)
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order must match the script's argument order: Name, Model, TaskType, the same
        // order as GeneratedScriptParameters, not the order the properties are declared in.
        TypeNameValue = reader.ReadString();
        Model = reader.ReadString();
        TaskType = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Name": value = TypeNameValue; return true;
            case "Model": value = Model; return true;
            case "TaskType": value = TaskType; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // A known name with a value of the wrong type falls through to the bare cases below
            // and reports false, instead of reaching the base class.
            case "Name" when value is string text: TypeNameValue = text; return true;
            case "Model" when value is string text: Model = text; return true;
            case "TaskType" when value is int number: TaskType = number; return true;
            case "Name":
            case "Model":
            case "TaskType":
                return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}

/// <summary>
/// The I.G.I.-2 magic object types — <c>magicobjconfig.qvm</c>, a <c>magicObjConfig</c>
/// container of type settings that objects are created from.
/// </summary>
public sealed class Igi2MagicObjTypes
{
    /// <summary>The game's own magic object config script, relative to the install root.</summary>
    public const string Script = "LOCAL:magicobjconfig.qvm";

    /// <summary>Rigid physical prop.</summary>
    public const string RigidType = "RigidMagicObj";

    /// <summary>A shadow volume — an invisible caster, created with no model.</summary>
    public const string ShadowVolumeType = "ShadowVolume";

    /// <summary>Model value meaning the type has no model.</summary>
    public const string NoModel = "none";

    private readonly Dictionary<string, Igi2MagicObjType> _types = new(StringComparer.Ordinal);

    public int Count => _types.Count;

    public void Define(Igi2MagicObjType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // A type with an empty name is silently dropped; a repeated name replaces the earlier
        // definition, so the last one defined wins.
        if (type.Name.Length > 0)
        {
            _types[type.Name] = type;
        }
    }

    public Igi2MagicObjType? Find(string name) => _types.GetValueOrDefault(name);

    /// <summary>
    /// The model an object of the named type is created with — <c>none</c> and a shadow volume
    /// both reading as none; a name that is no known type is taken as the model itself.
    /// </summary>
    public string? ModelOf(string name)
    {
        var type = Find(name);
        if (type is null)
        {
            // An unknown name is passed back as the model itself, so a caller can give a model
            // file name where a type name is expected.
            return name;
        }

        // A shadow volume reads as having no model whatever its Model value holds. The "none"
        // check is case-sensitive, so "None" is returned as a model name.
        return type.TaskType != ShadowVolumeType && !string.Equals(type.Model, NoModel, StringComparison.Ordinal)
            ? type.Model
            : null;
    }

    /// <summary>
    /// Reads <see cref="Script"/> and runs it, collecting the magic object config types out of
    /// the resulting tree (a no-op when the script is absent).
    /// </summary>
    public void Load(ResourceRegistry resources, NativeRegistry natives, TaskTree tree)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(tree);
        // The script is checked before running, so a title without it simply ends up with no types
        // and gets no error.
        if (!resources.TryLoad(Script, out _))
        {
            return;
        }

        Igi2SessionScript.Run(resources, natives, Script);
        // Every config anywhere in the tree is collected, including any left over from earlier
        // runs; Define overwrites those with the same name.
        foreach (var container in tree.Root.Descendants().OfType<Igi2MagicObjConfigTask>())
        {
            Define(container.ToType(tree.Types));
        }
    }
}
