using FentaTec.Scripting.Runtime;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// What instantiating task types binds into the script symbol table, computed
/// without a game or a script.
/// </summary>
public sealed record TaskFieldRecording(
    IReadOnlyDictionary<string, IReadOnlyList<NativeParameter>> Fields,
    IReadOnlyDictionary<string, NativeParameter> Globals,
    IReadOnlyDictionary<string, string> Failures
);

/// <summary>
/// Records, per task type, which script variables exporting a fresh instance binds, without loading
/// a level.
/// </summary>
public static class TaskFieldCatalog
{
    // The scratch task's own identity, exported once per type.
    private const int ScratchId = 1;

    /// <summary>
    /// Instantiates every type into a throwaway registry, temporarily
    /// wrapping the native registry the scan builds its own variables in.
    /// Field names bound under the task's own name are that application's
    /// fields; any other bound name is a constructor that reaches the
    /// script table.
    /// </summary>
    public static TaskFieldRecording Record(TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(types);

        Dictionary<string, IReadOnlyList<NativeParameter>> fields = new(StringComparer.Ordinal);
        Dictionary<string, NativeParameter> globals = new(StringComparer.Ordinal);
        Dictionary<string, string> failures = new(StringComparer.Ordinal);

        foreach (TaskType type in types.Types)
        {
            // A fresh symbol table per type, so names bound by one type never appear under
            // another.
            NativeRegistry symbols = new();
            ScriptVarRegistry variables = new(symbols);

            GameTask instance;
            try
            {
                instance = type.CreateInstance();
                // Every scratch instance gets the same id, since each registry is discarded after
                // its type is scanned.
                instance.Id = ScratchId;
                variables.Export(instance);
            }
            catch (Exception ex)
                when (ex is NullReferenceException or InvalidOperationException or ArgumentException)
            {
                failures[type.Name] = ex.Message;
                continue;
            }

            // The prefix is taken from the instance after export, so a name such as "Door.Open"
            // under a task named "Door" records the field "Open".
            string ownPrefix = instance.Name + ".";

            List<NativeParameter> owned = [];

            foreach (string name in variables.BoundNames)
            {
                ScriptType kind = KindOf(symbols, name);

                if (name.StartsWith(ownPrefix, StringComparison.Ordinal))
                    owned.Add(new NativeParameter(name[ownPrefix.Length..], kind));
                else
                    globals[name] = new NativeParameter(name, kind);
            }

            // Types that bind no fields of their own get no entry, so a missing key means either
            // no fields or a failure.
            if (owned.Count > 0)
                fields[type.Name] = owned;
        }

        return new TaskFieldRecording(fields, globals, failures);
    }

    // Classified from the variable the host bound rather than from the value
    // the field holds: what the host bound is what a script can read, so the
    // recorded kind is what the host bound.
    private static ScriptType KindOf(NativeRegistry symbols, string name) =>
        symbols.TryResolve(name, out QvmSymbol? symbol)
        && symbol.Variable is { } variable
            ? variable switch
            {
                QvmIntegerVariable { Size: 1 } => ScriptType.Bool,
                { ValueType: QvmValueKind.Integer } => ScriptType.Int,
                { ValueType: QvmValueKind.Float } => ScriptType.Real,
                { ValueType: QvmValueKind.String } => ScriptType.Text,
                _ => ScriptType.Any,
            }
            : ScriptType.Any;
}
