namespace FentaTec.Editor.Core.Missions;

using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Vocabulary;

/// <summary>
/// The catalogue the logic graph is built from: a <see cref="TaskNodeDefinition"/> per
/// task class, from its declaration with its field outputs merged in from the vocabulary
/// (<c>ScriptVocabulary.TaskFields</c>) when it lists any.
/// </summary>
public sealed class TaskCatalogue
{
    /// <summary>The container kind, always present in the catalogue.</summary>
    public const string ContainerType = "Container";

    /// <summary>The declared task class that is catalogued as a container.</summary>
    public const string ConditionalContainerType = "ConditionalContainer";

    /// <summary>
    /// Ordinal keys, so task class names that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, TaskNodeDefinition> _definitions =
        new(StringComparer.Ordinal);

    /// <summary>The catalogue keyed by task class name; the container kind is always present.</summary>
    public IReadOnlyDictionary<string, TaskNodeDefinition> Definitions => this._definitions;

    /// <summary>
    /// Builds the catalogue: the container kind, then one definition per declaration, its
    /// inputs from its parameters and its outputs from the vocabulary's task fields.
    /// </summary>
    public static TaskCatalogue Build(
        IEnumerable<TaskDeclaration> declarations,
        ScriptVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        ArgumentNullException.ThrowIfNull(vocabulary);

        TaskCatalogue catalogue = new();
        // Added before the declarations, so a declared task class named the same as the container
        // kind replaces this entry instead of failing.
        catalogue._definitions[TaskCatalogue.ContainerType] =
            new TaskNodeDefinition(
                TaskCatalogue.ContainerType,
                Inputs: [],
                Outputs: []) { IsContainer = true };

        // The indexer, not Add, is used: a later declaration with a repeated type name overwrites
        // the earlier one and no exception is thrown.
        foreach (TaskDeclaration declaration in declarations)
            catalogue._definitions[declaration.TypeName] = TaskCatalogue.Define(declaration, vocabulary);

        return catalogue;
    }

    /// <summary>
    /// Resolves a task class by name. <see langword="false"/> for one the catalogue doesn't
    /// know.
    /// </summary>
    public bool TryGet(
        string typeName,
        [NotNullWhen(true)] out TaskNodeDefinition? definition) =>
        this._definitions.TryGetValue(typeName, out definition);

    /// <summary>
    /// The pin for one of a task's inputs. An untyped parameter carries
    /// <see cref="ScriptType.Any"/>; an expression parameter takes its type from its text
    /// role; a parameter naming another task takes its hinted reference type; any other takes
    /// the script type of its base type.
    /// </summary>
    public static TaskPin InputOf(string taskType, TaskParameterDeclaration parameter)
    {
        ArgumentNullException.ThrowIfNull(taskType);
        ArgumentNullException.ThrowIfNull(parameter);

        // A parameter whose type name the SDK enum doesn't carry has a null Type and lands here
        // with Any, before any hint lookup; such a parameter is never linkable, even if its name
        // marks a task id.
        if (parameter.Type is not { } type)
            return new TaskPin(parameter.Name, ScriptType.Any, PinDirection.Input);

        ScriptParamType baseType = ScriptParamTypeInfo.GetBaseType(type);

        // An expression parameter: its pin type follows the role of its text.
        if (type == ScriptParamType.LevelExpression)
        {
            // Roles are looked up by task class and parameter name, so a parameter missing from
            // the exceptions table counts as a condition and gets a Bool pin.
            TextRole execRole = TaskPinRoles.RoleOf(taskType, parameter.Name);
            ScriptType pinType =
                execRole switch
                {
                    TextRole.Condition => ScriptType.Bool,
                    TextRole.Action => ScriptType.Exec,
                    TextRole.Number => ScriptType.Real,
                    _ => ScriptType.Text,
                };
            // Only condition, action and number texts accept wires; text resources, criteria and
            // words stay typed but unlinkable.
            return new TaskPin(parameter.Name, pinType, PinDirection.Input)
            {
                ParamType = type,
                Role = execRole,
                IsLinkable = TaskPinRoles.IsExpression(execRole),
            };
        }

        // A parameter that names another task is wired to that task.
        if (TaskPinHints.TryGetReference(taskType, parameter.Name, out ScriptType reference))
            return new TaskPin(parameter.Name, reference, PinDirection.Input)
            {
                ParamType = type,
                IsLinkable = true,
            };

        // A plain value pin is not linkable, so it alone never makes a task count as logic.
        return new TaskPin(parameter.Name, TaskCatalogue.ValueTypeOf(baseType), PinDirection.Input)
        {
            ParamType = type,
        };
    }

    /// <summary>The script type an argument takes once its declared base type is resolved.</summary>
    private static ScriptType ValueTypeOf(ScriptParamType baseType) =>
        baseType switch
        {
            ScriptParamType.Bool8 => ScriptType.Bool,

            ScriptParamType.Int32 or ScriptParamType.Int16
                => ScriptType.Int,

            ScriptParamType.Real32 or ScriptParamType.Real64
                    => ScriptType.Real,

            ScriptParamType.Real32x3 or ScriptParamType.Real64x3
                    => ScriptType.Vector3,

            ScriptParamType.Quat32 => ScriptType.Orientation,

            ScriptParamType.VarString or ScriptParamType.String16
                or ScriptParamType.String32 or ScriptParamType.String256 => ScriptType.Text,

            _ => ScriptType.Any,
        };

    private static TaskNodeDefinition Define(
        TaskDeclaration declaration,
        ScriptVocabulary vocabulary)
    {
        // Inputs keep declaration order, which matches the constructor's parameter order.
        List<TaskPin> inputs = declaration.Parameters.Select(p => TaskCatalogue.InputOf(declaration.TypeName, p)).ToList();

        // Every field output is linkable, so a task with any listed field is always a logic node.
        List<TaskPin> outputs =
            vocabulary.TaskFields.TryGetValue(declaration.TypeName, out IReadOnlyList<NativeParameter>? fields)
                ? fields.Select(f => new TaskPin(f.Name, f.Type, PinDirection.Output) { IsLinkable = true }).ToList()
                : [];

        // Only the conditional container class is marked as a container here; the plain container
        // kind is marked in Build.
        return new TaskNodeDefinition(declaration.TypeName, inputs, outputs)
        {
            IsContainer = string.Equals(declaration.TypeName, TaskCatalogue.ConditionalContainerType, StringComparison.Ordinal),
        };
    }
}
