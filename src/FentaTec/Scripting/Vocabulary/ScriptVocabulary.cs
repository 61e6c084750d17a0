using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Scripting.Vocabulary;


/// <summary>
/// The vocabulary of an IGI scripting environment: the natives it defines, the
/// constants it exposes, and which of those are <b>FentaTec-only</b>.
/// </summary>
public sealed class ScriptVocabulary
{
    private readonly Dictionary<string, NativeSignature> _natives = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ConstantFamily> _families = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Family, int Value)> _constants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<NativeParameter>> _taskFields = new(StringComparer.Ordinal);
    private readonly Dictionary<string, NativeParameter> _globals = new(StringComparer.Ordinal);

    /// <summary>Every native the vocabulary defines, by name.</summary>
    public IReadOnlyDictionary<string, NativeSignature> Natives => _natives;

    /// <summary>Every constant family, by name.</summary>
    public IReadOnlyDictionary<string, ConstantFamily> Families => _families;

    /// <summary>The fields every task of a given task type carries, keyed by the task type.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<NativeParameter>> TaskFields => _taskFields;

    /// <summary>Every global the runtime gives a value, by name.</summary>
    public IReadOnlyDictionary<string, NativeParameter> Globals => _globals;

    /// <summary>
    /// Declares the fields every task of a given task type carries, replacing any
    /// fields declared for that type before.
    /// </summary>
    public ScriptVocabulary AddFields(string taskType, IEnumerable<NativeParameter> fields)
    {
        ArgumentException.ThrowIfNullOrEmpty(taskType);
        ArgumentNullException.ThrowIfNull(fields);
        // Copies the fields, so later changes to the caller's sequence do not reach the
        // vocabulary. Duplicate field names are kept as given.
        _taskFields[taskType] = [.. fields];
        return this;
    }

    /// <summary>Declares the runtime-provided globals (see <see cref="Globals"/>).</summary>
    public ScriptVocabulary AddGlobals(IEnumerable<NativeParameter> globals)
    {
        ArgumentNullException.ThrowIfNull(globals);

        foreach (NativeParameter @global in globals)
        {
            // A later global with the same name replaces an earlier one; no conflict is reported,
            // unlike natives and constant families.
            AddGlobal(@global);
        }

        return this;
    }

    /// <summary>Declares one runtime-provided global (see <see cref="Globals"/>).</summary>
    public ScriptVocabulary AddGlobal(NativeParameter @global)
    {
        ArgumentNullException.ThrowIfNull(@global);
        // Keyed by name with last-write-wins, so declaring a global again replaces it.
        _globals[@global.Name] = @global;
        return this;
    }

    /// <summary>Looks up a field of a task type, returning its declared <see cref="ScriptType"/>.</summary>
    public bool TryGetField(string taskType, string field, out ScriptType type)
    {
        // When a field name appears twice for a type, the first declaration wins. An unknown task
        // type or field yields ScriptType.Any with false.
        if (_taskFields.TryGetValue(taskType, out IReadOnlyList<NativeParameter>? fields)
            && fields.FirstOrDefault(f => string.Equals(f.Name, field, StringComparison.Ordinal)) is { } match)
        {
            type = match.Type;
            return true;
        }

        type = ScriptType.Any;
        return false;
    }

    /// <summary>
    /// Adds natives. A name declared twice must declare the <i>same signature</i>
    /// (modulo <see cref="NativeSignature.Origin"/>), and throws on a genuine conflict,
    /// since that is a mistake in the vocabulary, not an override.
    /// </summary>
    public ScriptVocabulary Add(IEnumerable<NativeSignature> signatures)
    {
        ArgumentNullException.ThrowIfNull(signatures);

        foreach (NativeSignature signature in signatures)
        {
            // The first declaration is kept. A later one with the same shape is dropped, together
            // with its Origin and parameter names.
            if (_natives.TryGetValue(signature.Name, out NativeSignature? existing))
            {
                // Only return type, effect, variadic flag, optional count and parameter types must
                // agree, so differing parameter names are not a conflict.
                if (!SameShape(existing, signature))
                {
                    throw new InvalidOperationException(
                        $"'{signature.Name}' is declared twice with different signatures.");
                }
            }
            else
            {
                _natives.Add(signature.Name, signature);
            }
        }

        return this;
    }

    /// <summary>
    /// Adds a constant family. A family added twice, or a constant that is already in
    /// another family, throws.
    /// </summary>
    public ScriptVocabulary Add(ConstantFamily family)
    {
        ArgumentNullException.ThrowIfNull(family);

        // The family is registered before its constants are checked. If a later constant throws,
        // the family and the constants added before it stay registered.
        if (!_families.TryAdd(family.Name, family))
        {
            throw new InvalidOperationException($"The constant family '{family.Name}' is added twice.");
        }

        foreach ((string name, int value) in family.Values)
        {
            // Constant names share one namespace across all families, so the same name in two
            // families throws even if the values are equal.
            if (!_constants.TryAdd(name, (family.Name, value)))
            {
                throw new InvalidOperationException($"The constant '{name}' is in two families.");
            }
        }

        return this;
    }

    /// <inheritdoc cref="Add(ConstantFamily)"/>
    public ScriptVocabulary Add(IEnumerable<ConstantFamily> families)
    {
        ArgumentNullException.ThrowIfNull(families);

        foreach (ConstantFamily family in families)
        {
            Add(family);
        }

        return this;
    }

    /// <summary>Looks a native up by its name.</summary>
    public bool TryGetNative(string name, [NotNullWhen(true)] out NativeSignature? signature)
        => _natives.TryGetValue(name, out signature);

    /// <summary>
    /// Looks a constant up, returning its family and value. This resolves a name with
    /// no knowledge of the <i>runtime</i>.
    /// </summary>
    public bool TryGetConstant(string name, [NotNullWhen(true)] out string? family, out int value)
    {
        if (_constants.TryGetValue(name, out (string Family, int Value) constant))
        {
            family = constant.Family;
            value = constant.Value;
            return true;
        }

        // The value is 0 on failure, so callers must check the result rather than the value.
        family = null;
        value = 0;
        return false;
    }

    /// <summary>
    /// Marks a native as one FentaTec <i>adds</i> — present on no retail platform.
    /// </summary>
    public ScriptVocabulary MarkFentaTecOnly(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // This need not name a declared native. Marking before or after Add gives the same answer
        // from RuntimeOf.
        _fentaTecOnly.Add(name);
        return this;
    }

    /// <summary>
    /// Which runtime provides <paramref name="name"/>. A name this vocabulary does not
    /// know is <see cref="ScriptRuntime.Retail"/> <i>by assumption</i>, not by knowledge.
    /// </summary>
    public ScriptRuntime RuntimeOf(string name)
    {
        // The explicit mark wins over the signature's own Runtime.
        if (_fentaTecOnly.Contains(name))
        {
            return ScriptRuntime.FentaTec;
        }

        return _natives.TryGetValue(name, out NativeSignature? signature) && signature.Runtime == ScriptRuntime.FentaTec
            ? ScriptRuntime.FentaTec
            : ScriptRuntime.Retail;
    }

    private readonly HashSet<string> _fentaTecOnly = new(StringComparer.Ordinal);

    /// <summary>
    /// The natives a given context may call, ordered by name.
    /// </summary>
    public ReadOnlyCollection<NativeSignature> CallableFrom(ScriptContexts context)
    {
        List<NativeSignature> results = [];
        // Any shared flag qualifies a native. A context of 0 matches nothing and gives an empty
        // list. Ordinal ordering keeps the result stable across runs.
        results.AddRange(_natives.Values
            .Where(n => (n.Contexts & context) != 0)
            .OrderBy(n => n.Name, StringComparer.Ordinal));

        // The result is a fresh list, so later additions to the vocabulary do not change a list
        // already returned.
        return new ReadOnlyCollection<NativeSignature>(results);
    }

    private static bool SameShape(NativeSignature a, NativeSignature b)
        => a.Returns == b.Returns
        && a.Effect == b.Effect
        && a.IsVariadic == b.IsVariadic
        && a.OptionalCount == b.OptionalCount
        && a.Parameters.Select(p => p.Type).SequenceEqual(b.Parameters.Select(p => p.Type));
}
