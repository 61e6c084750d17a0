using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Editor.Core.Configs;

/// <summary>One call of a config QSC, with its schema looked up, kept unresolved.</summary>
public sealed record ConfigCall(string Name, ConfigSchema? Schema, List<QscExpression> Values);

/// <summary>
/// A config QSC reopened for hand editing.<br/>
/// Each expression is remembered as it printed when read, so that edits can be told apart and reverted.
/// </summary>
public sealed class ConfigDocument
{
    private readonly string[][] _saved;
    private readonly int _version;

    private ConfigDocument(int version, IReadOnlyList<ConfigCall> calls)
    {
        _version = version;
        Calls = calls;
        // Each value's printed form is the baseline for IsModified and Revert; comparison is by
        // text, so an edit that prints the same counts as unchanged.
        _saved = calls.Select(c => c.Values.Select(QscPrinter.Print).ToArray()).ToArray();
    }

    public IReadOnlyList<ConfigCall> Calls { get; }

    /// <summary>The schema title of the first call that has one.</summary>
    public string Title => Calls.Select(c => c.Schema?.Title).FirstOrDefault(t => t != null) ?? "Config";

    public bool IsDirty
    {
        get
        {
            for (int i = 0; i < Calls.Count; i++)
                for (int v = 0; v < Calls[i].Values.Count; v++)
                    if (IsModified(i, v)) return true;
            return false;
        }
    }

    /// <param name="qvm">The compiled .qvm script.</param>
    /// <returns><c>null</c> when it is not a config made only of calls.</returns>
    public static ConfigDocument? TryRead(ReadOnlyMemory<byte> qvm)
    {
        if (!QvmProgram.IsQvm(qvm.Span)) return null;

        QscScript script;
        try { script = QscDecompiler.Decompile(qvm); }
        catch (Exception e) when (e is QvmFormatException or QscDecompileException) { return null; }

        List<ConfigCall> calls = [];
        foreach (QscStatement statement in script.Statements)
        {
            // Any statement that is not a bare call means this is not a plain config, so the whole
            // script is refused.
            if (statement is not QscExpressionStatement { Expression: QscCall call }) return null;
            calls.Add(new ConfigCall(call.Name, ConfigSchemas.For(call.Name), [.. call.Arguments]));
        }
        // A script with no calls is not treated as a config.
        return calls.Count == 0 ? null : new ConfigDocument(script.Version, calls);
    }

    /// <summary>The expression as it prints.</summary>
    public string Text(int call, int index) => QscPrinter.Print(Calls[call].Values[index]);

    public void Set(int call, int index, QscExpression value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Calls[call].Values[index] = value;
    }

    /// <summary>Parses <paramref name="text"/> as one expression, and stores it if it is one.</summary>
    public bool TrySetText(int call, int index, string text, out string? error)
    {
        try { Set(call, index, QscParser.ParseExpression(text)); error = null; return true; }
        catch (QscParseException e) { error = e.Problem; return false; }
    }

    public bool IsModified(int call, int index)
        => index >= _saved[call].Length || !string.Equals(_saved[call][index], Text(call, index), StringComparison.Ordinal);

    /// <summary>Puts one expression back as it was read.</summary>
    public void Revert(int call, int index)
    {
        // Values beyond the saved count have nothing to return to and are left as they stand.
        if (index < _saved[call].Length) Set(call, index, QscParser.ParseExpression(_saved[call][index]));
    }

    public void RevertAll()
    {
        for (int c = 0; c < Calls.Count; c++)
            for (int v = 0; v < Calls[c].Values.Count; v++)
                Revert(c, v);
    }

    /// <summary>The .qvm, recompiled from the calls as they stand.</summary>
    public byte[] Compile() => QscCompiler.Compile(Script());

    /// <summary>
    /// The version read from the file is carried through, so recompiling keeps it.
    /// </summary>
    public QscScript Script() => new QscScript(
        [.. Calls.Select(c => (QscStatement)new QscExpressionStatement(new QscCall(c.Name, [.. c.Values])))],
        _version);

    /// <summary>Takes the current values as the saved ones.</summary>
    public void MarkSaved()
    {
        for (int i = 0; i < Calls.Count; i++)
            _saved[i] = Calls[i].Values.Select(QscPrinter.Print).ToArray();
    }
}
