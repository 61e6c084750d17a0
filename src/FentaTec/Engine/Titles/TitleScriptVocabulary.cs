using FentaTec.Core.Diagnostics;
using FentaTec.Scripting.Runtime;
using FentaTec.Scripting.Vocabulary;
using FentaTec.Engine.Tasks;

namespace FentaTec.Engine.Titles;

/// <summary>
/// The complete QVM-visible vocabulary of a title: everything its content and
/// services contribute, gathered without building a world.
/// </summary>
public static class TitleScriptVocabulary
{
    /// <summary>The family a mod's own constants fill - the one extension of the vocabulary there is.</summary>
    public const string ModConstantFamily = "Mods";

    /// <summary>The task-type field vocabulary the modules declare.</summary>
    public static TaskFieldRecording RecordTaskFields(IReadOnlyList<IContentModule> modules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // Registers into throwaway registries, so recording the fields touches no running game
        // loop.
        return TaskFieldCatalog.Record(Register(modules).Types);
    }

    /// <summary>
    /// Makes <paramref name="vocabulary"/> speak <paramref name="modules"/>' catalog as additions to
    /// <paramref name="shipped"/>'s. Nothing <paramref name="shipped"/> declares is touched.
    /// </summary>
    public static ScriptVocabulary AddAdditions(
        this ScriptVocabulary vocabulary, IReadOnlyList<IContentModule> shipped, IReadOnlyList<IContentModule> modules)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        ArgumentNullException.ThrowIfNull(shipped);
        ArgumentNullException.ThrowIfNull(modules);

        // The shipped and given modules register into separate fresh registries. Only what the
        // given set adds beyond the shipped set counts as an addition.
        var (shippedNatives, shippedTypes) = Register(shipped);
        var (catalogNatives, catalogTypes) = Register(modules);
        var catalog = TaskFieldCatalog.Record(catalogTypes);

        // The catalog's own types the shipped modules never registered, with their fields.
        foreach (var type in catalogTypes.Types)
        {
            // A type the shipped modules also register keeps its shipped fields. Only new type
            // names get declared here.
            if (!shippedTypes.TryGet(type.Name, out _))
            {
                vocabulary.AddFields(type.Name,
                    catalog.Fields.TryGetValue(type.Name, out var fieldParameters) ? fieldParameters : []);
                vocabulary.MarkFentaTecOnly(type.Name);
            }
        }

        // The native surface the modules added beyond the shipped one.
        var constants = new List<KeyValuePair<string, int>>();
        foreach (var name in catalogNatives.Names)
        {
            // Names that are also shipped are skipped, so the shipped declaration is never
            // altered.
            if (shippedNatives.Contains(name))
            {
                continue;
            }

            // Names that do not resolve to a symbol add nothing.
            if (!catalogNatives.TryResolve(name, out var symbol) || symbol is null)
            {
                continue;
            }

            switch (symbol.Kind)
            {
                case QvmSymbolKind.Function:
                    vocabulary.AddNative(name, symbol.ArgumentCount);
                    vocabulary.MarkFentaTecOnly(name);
                    break;
                // Only integer variables become constants. Other variable types, and symbol kinds
                // other than these two, add nothing.
                case QvmSymbolKind.Variable when symbol.ValueType == QvmValueKind.Integer:
                    // A mod's constants fill one family of their own; a name the
                    // vocabulary already declares as a constant is left alone.
                    if (!vocabulary.TryGetConstant(name, out _, out _))
                    {
                        constants.Add(new KeyValuePair<string, int>(name, symbol.Read().Integer));
                        vocabulary.MarkFentaTecOnly(name);
                    }
                    break;
            }
        }

        if (constants.Count > 0)
        {
            // Sorted ordinally so the family's order does not depend on module registration order.
            // No family is added when there are no constants.
            vocabulary.Add(new ConstantFamily(ModConstantFamily, [.. constants.OrderBy(c => c.Key, StringComparer.Ordinal)]));
        }

        return vocabulary;
    }

    /// <summary>
    /// Declares a native a module registers, known only by its name and argument count: its
    /// parameters and result are <see cref="ScriptType.Any"/>, and a count of 0 (a native that
    /// reads however many arguments the call carries) accepts any number.
    /// </summary>
    private static ScriptVocabulary AddNative(this ScriptVocabulary vocabulary, string name, int argumentCount)
    {
        var parameters = new NativeParameter[argumentCount];
        for (var index = 0; index < parameters.Length; index++)
        {
            parameters[index] = new NativeParameter("arg" + (index + 1), ScriptType.Any);
        }

        return vocabulary.Add([new NativeSignature(name, parameters, ScriptType.Any, NativeEffect.Pure, ScriptContexts.Mission)
        {
            Runtime = ScriptRuntime.FentaTec,
            IsVariadic = argumentCount == 0,
        }]);
    }

    private static (NativeRegistry Natives, TaskTypeRegistry Types) Register(
        IReadOnlyList<IContentModule> modules)
    {
        // Each call builds fresh registries with a null logger, so nothing carries over between
        // calls.
        var natives = new NativeRegistry();
        var types = new TaskTypeRegistry();
        var context = new ContentRegistrationContext(
            types, natives, new ScriptVarRegistry(natives), new ServiceCatalog(), NullLogger.Instance);
        foreach (var module in modules)
        {
            module.Register(context);
        }

        return (natives, types);
    }

    /// <summary>Adds <paramref name="recording"/>'s fields and globals to <paramref name="vocabulary"/>.</summary>
    public static ScriptVocabulary Add(this ScriptVocabulary vocabulary, TaskFieldRecording recording)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        ArgumentNullException.ThrowIfNull(recording);

        foreach (var (typeName, fields) in recording.Fields)
        {
            vocabulary.AddFields(typeName, fields);
        }

        foreach (var global in recording.Globals.Values)
        {
            vocabulary.AddGlobal(global);
        }

        return vocabulary;
    }
}
