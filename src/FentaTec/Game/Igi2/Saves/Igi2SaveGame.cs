/*
 * Saves and restores a task tree as script text or as compiled QVM records. A save starts with a
 * SaveGameInfo header and a BreakScript call. After that comes one DefineTaskState call for each
 * serialized task or part, addressed by an anchor task that has an id plus a path of type-name and
 * sibling-index steps, and then glass container lines. Loading first finds the header, maps ids
 * back to tasks across the enclosing level, and passes each DefineTaskState call to Define, which
 * resolves the address and lets the target read the remaining arguments. Writer and reader both
 * build their id maps from the level root, so addresses written by one resolve in the other.
 */
namespace FentaTec.Game.Igi2.Saves;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

/// <summary>Save game scripts: each serialized task writes one DefineTaskState line (saved anchor id, anchor type,
///   path length, path steps, task id, state).
/// </summary>
public static class Igi2SaveGame
{
    /// <summary>
    /// Call names shared by the writer and both readers: the text reader compares them ordinally
    /// and the QVM reader registers them as natives.
    /// </summary>
    public const string DefineTaskState = "DefineTaskState";
    public const string SaveGameInfo = "SaveGameInfo";
    public const string GlassContainerCall = "GlassContainer";
    public const string BreakScript = "BreakScript";

    public static string Create(GameTask root, Igi2SaveInfo info, Igi2GlassContainer? glass = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        // An invalid info yields null instead of a script, so callers must check the result.
        if (!info.IsValid)
        {
            return null;
        }

        StringBuilder text = new();
        // The header comes first so Check and QVM inspection can read it and stop at BreakScript
        // before any task state.
        text.Append(CultureInfo.InvariantCulture, $"{SaveGameInfo}({info.Version}, {info.MissionId}, {info.Ticks});\r\n{BreakScript}();\r\n");
        // Ids come from the enclosing level rather than from root alone, so anchors above the
        // saved subtree can still be addressed.
        var ids = Ids(LevelRoot(root));
        Serialize(root, text, ids);
        // A null glass appends nothing, because StringBuilder.Append adds no text for a null
        // string.
        text.Append(glass?.SaveLines());
        return text.ToString();
    }

    /// <summary>Save record calls.</summary>
    public static string CreatePart(GameTask owner, string partType, Igi2SaveInfo info)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(partType);
        // Returns null unless the owner is serialized and has at least one part of the requested
        // type; only the first such part is written, always at place 0.
        if (!info.IsValid || owner is not IIgi2Serialized { SerializedParts: var parts } || !parts.Any(p => p.TypeName == partType))
        {
            return null;
        }

        var ids = Ids(LevelRoot(owner));
        // The owner must carry its own id, since the part is addressed from the owner with an
        // otherwise empty path.
        if (!ids.ContainsKey(owner))
        {
            return null;
        }

        Igi2StateWriter part = new(target => Hierarchy(target, ids));
        parts.First(p => p.TypeName == partType).State.WriteState(part);
        // For an owner with id 7 of type "Door" and part type "Lock", Hierarchy gives 7, "Door",
        // 0, 7 and PartHierarchy turns this into 7, "Door", 1, "Lock", 0, -1; FindState later sees
        // path length 1 and, if the door has no child task of that type, picks its first Lock
        // part.
        return string.Create(CultureInfo.InvariantCulture, $"{SaveGameInfo}({info.Version}, {info.MissionId}, {info.Ticks});\r\n{BreakScript}();\r\n{DefineTaskState}({PartHierarchy(Hierarchy(owner, owner, ids), partType, 0)}{part.Arguments});\n");
    }

    /// <summary>Save inspection.</summary>
    public static Igi2SaveInfo Check(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        Igi2SaveInfo info = new();
        foreach (string statement in Statements(script))
        {
            // Only the first SaveGameInfo call with at least three arguments counts, and
            // non-numeric arguments become 0 through Int; without such a call the freshly
            // constructed info is returned.
            if (TryCall(statement, out string name, out var values) && name == SaveGameInfo && values.Count >= 3)
            {
                info = new Igi2SaveInfo(Int(values[0]), Int(values[1]), Int(values[2]));
                break;
            }
        }
        return info;
    }

    /// <summary>Save restoration.</summary>
    public static Igi2SaveInfo Load(
        string script,
        GameTask root,
        NativeRegistry natives,
        Igi2ScriptFunctions functions,
        Igi2GlassContainer? glass = null)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        Igi2SaveInfo info = Check(script);
        if (!info.IsValid)
        {
            return info;
        }

        // TryAdd keeps the first task met for a repeated id, and the level root is visited before
        // its descendants.
        Dictionary<int, GameTask> byId = [];
        foreach (var (task, id) in Ids(LevelRoot(root)))
        {
            byId.TryAdd(id, task);
        }

        // Registered before any statement runs, so each DefineTaskState call reaches Define with
        // this id map.
        functions.Register(natives, DefineTaskState, call => Define(call, byId), 0);
        Dictionary<string, int> panes = new(StringComparer.Ordinal);
        foreach (string statement in Statements(script))
        {
            // Statements are matched by prefix: DefineTaskState lines are compiled and run as
            // level expressions, and SaveGameInfo and BreakScript lines fall through both
            // branches.
            if (statement.StartsWith(DefineTaskState, StringComparison.Ordinal))
            {
                var expression = Igi2LevelExpressions.Create(statement, "Level", natives);
                if (!expression.IsEmpty)
                {
                    Igi2LevelExpressions.Run(expression, natives, functions);
                }
            }
            else if (TryCall(statement, out string glassName, out var glassValues) && glassName == GlassContainerCall && glassValues.Count == 2)
            {
                // A GlassContainer call needs exactly two arguments; quotes are trimmed from the
                // name, and a later entry for the same name overwrites an earlier one.
                panes[glassValues[0].Trim('"')] = Int(glassValues[1]);
            }
        }
        // Glass state is applied only after every statement has been read.
        glass?.Restore(panes);
        return info;
    }

    /// <summary>Save script detection.</summary>
    public static Igi2SaveInfo CheckFile(ReadOnlyMemory<byte> file)
    {
        // A QVM file runs with no id map, which puts RunCompiled in inspection mode: task records
        // are ignored and BreakScript halts the machine after the header. Any other bytes are read
        // as Latin-1 text.
        return !QvmProgram.IsQvm(file.Span)
            ? Check(Encoding.Latin1.GetString(file.Span))
            : RunCompiled(file, null, null, null);
    }

    /// <summary>Save script detection.</summary>
    public static Igi2SaveInfo LoadFile(ReadOnlyMemory<byte> file, GameTask root, NativeRegistry natives, Igi2ScriptFunctions functions, ICollection<string> misread = null, Igi2GlassContainer? glass = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Text saves go through Load, which does not add entries to misread.
        if (!QvmProgram.IsQvm(file.Span))
        {
            return Load(Encoding.Latin1.GetString(file.Span), root, natives, functions, glass);
        }

        // Passing this id map switches RunCompiled from inspection to restoring.
        Dictionary<int, GameTask> byId = [];
        foreach (var (task, id) in Ids(LevelRoot(root)))
        {
            byId.TryAdd(id, task);
        }

        return RunCompiled(file, byId, misread, glass);
    }

    /// <summary>Compiled save records run through the QVM decoder.</summary>
    private static Igi2SaveInfo RunCompiled(
        ReadOnlyMemory<byte> file,
        IReadOnlyDictionary<int, GameTask> byId,
        ICollection<string> misread,
        Igi2GlassContainer glass)
    {
        QvmProgram program;
        try
        {
            program = QvmProgram.Read(file);
        }
        catch (QvmFormatException)
        {
            // A malformed QVM file gives the default info instead of throwing.
            return default;
        }

        // A fresh registry holds only the natives a save record calls, plus TRUE and FALSE
        // constants.
        NativeRegistry natives = new();
        natives.RegisterConstant("TRUE", 1);
        natives.RegisterConstant("FALSE", 0);
        Igi2SaveInfo info = default;
        // The BreakScript closure reads machine when it runs, and by then it has been assigned
        // below.
        QvmInterpreter machine = null;
        natives.RegisterFunction(SaveGameInfo, context =>
        {
            info = new Igi2SaveInfo(context.GetInt32(0), context.GetInt32(1), context.GetInt32(2));
            return QvmValue.Zero;
        }, 3);
        natives.RegisterFunction(BreakScript, _ =>
        {
            // BreakScript halts only when inspecting; when restoring, execution continues into the
            // DefineTaskState records.
            if (byId is null)
            {
                machine?.Break();
            }

            return QvmValue.Zero;
        }, 0);
        natives.RegisterFunction(DefineTaskState, context => byId is null ? QvmValue.Zero : Define(new Igi2ScriptCall(context), byId, misread), 0);
        Dictionary<string, int> panes = new(StringComparer.Ordinal);
        // Pane counts are collected by name with the last call winning, and they are applied to
        // glass only when restoring.
        natives.RegisterFunction(GlassContainerCall, c => { if (c.ArgumentCount == 2) panes[c.GetString(0)] = c.GetInt32(1); return QvmValue.Zero; }, 2);
        machine = new QvmInterpreter(program, natives);
        machine.Run();
        if (byId is not null)
        {
            glass?.Restore(panes);
        }
        return info;
    }

    /// <summary>Restores one saved task hierarchy.</summary>
    public static QvmValue Define(Igi2ScriptCall call, IReadOnlyDictionary<int, GameTask> byId, ICollection<string> misread = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(byId);
        // FindState consumes the address starting at argument 0 and leaves next at the first state
        // argument; a target that cannot be found is skipped without any note.
        int next = 0;
        if (FindState(call, byId, ref next) is { } target)
        {
            // References inside the state use the same address format, and FindReference resolves
            // them.
            Igi2StateReader reader = new(call, next, candidate => FindReference(call, byId, candidate));
            target.ReadState(reader);
            // A target whose reads stop short of or run past the end of the call is noted: a Door
            // with six state arguments that reads four gives "Door read 4 of 6".
            if (reader.Next != call.Count)
            {
                misread?.Add(string.Create(CultureInfo.InvariantCulture, $"{target.GetType().Name} read {reader.Next - next} of {call.Count - next}"));
            }
        }

        return QvmValue.Zero;
    }

    /// <summary>Writes serialized tasks before restoring owner IDs.</summary>
    private static void Serialize(GameTask task, StringBuilder text, IReadOnlyDictionary<GameTask, int> ids)
    {
        // Children are written first, so a parent's lines come after those of all its descendants.
        foreach (GameTask child in task.Children)
        {
            Serialize(child, text, ids);
        }

        if (task is not IIgi2Serialized state)
        {
            return;
        }

        // A task with its own id anchors itself unless it is saved with its parent; otherwise the
        // nearest ancestor with an id is the anchor, and a task with neither is not written.
        GameTask anchor = state.IsSavedWithParent || !ids.ContainsKey(task) ? null : task;
        for (GameTask candidate = task.Parent; anchor is null && candidate is not null; candidate = candidate.Parent)
        {
            if (ids.ContainsKey(candidate))
            {
                anchor = candidate;
            }
        }

        if (anchor is null)
        {
            return;
        }

        string hierarchy = Hierarchy(anchor, task, ids);
        Dictionary<string, int> places = new(StringComparer.Ordinal);
        foreach (Igi2SerializedPart part in state.SerializedParts)
        {
            // Repeated part type names get places 0, 1, 2 in enumeration order, which FindState
            // reverses with Skip.
            int place = places.GetValueOrDefault(part.TypeName);
            places[part.TypeName] = place + 1;
            // References inside the state are written as full addresses from their own nearest
            // anchor.
            Igi2StateWriter writer = new(target => Hierarchy(target, ids));
            part.State.WriteState(writer);
            text.Append(DefineTaskState).Append('(').Append(PartHierarchy(hierarchy, part.TypeName, place)).Append(writer.Arguments).Append(");\n");
        }
        // The task's own line follows the lines of its parts.
        Igi2StateWriter mine = new(target => Hierarchy(target, ids));
        state.WriteState(mine);
        text.Append(DefineTaskState).Append('(').Append(hierarchy).Append(mine.Arguments).Append(");\n");
    }

    /// <summary>Extends a task hierarchy by one part step in place of its trailing task id.</summary>
    private static string PartHierarchy(string hierarchy, string type, int place)
    {
        // For 5, "Level", 1, "Door", 0, -1 with type Lock and place 0, the count becomes 2, the
        // Door step is kept, the trailing -1 is dropped and "Lock", 0, -1 is appended, giving 5,
        // "Level", 2, "Door", 0, "Lock", 0, -1.
        string[] values = hierarchy.Split(", ");
        int childCount = int.Parse(values[2], CultureInfo.InvariantCulture) + 1;
        StringBuilder replacement = new();
        replacement.Append(values[0]).Append(", ").Append(values[1]).Append(", ").Append(childCount.ToString(CultureInfo.InvariantCulture));
        for (int index = 3; index < values.Length - 1; index++)
        {
            replacement.Append(", ").Append(values[index]);
        }
        replacement.Append(CultureInfo.InvariantCulture, $", \"{type}\", {place}, -1");
        return replacement.ToString();
    }

    /// <summary>Global position plus the whole hierarchy since the nearest saved anchor.</summary>
    private static string Hierarchy(GameTask target, IReadOnlyDictionary<GameTask, int> ids)
    {
        // The search starts at target itself, so a task with its own id gets an empty path; with
        // no anchor up to the top of the tree the address is the single value -1.
        for (GameTask anchor = target; anchor is not null; anchor = anchor.Parent)
        {
            if (ids.ContainsKey(anchor))
            {
                return Hierarchy(anchor, target, ids);
            }
        }
        return "-1";
    }

    private static string Hierarchy(GameTask anchor, GameTask task, IReadOnlyDictionary<GameTask, int> ids)
    {
        // The path holds each task below anchor down to task; if anchor is not an ancestor, the
        // walk runs to the top of the tree.
        List<GameTask> path = [];
        for (GameTask step = task; step is not null && step != anchor; step = step.Parent)
        {
            path.Add(step);
        }

        path.Reverse();
        StringBuilder text = new();
        // Address layout: anchor id, quoted anchor type name and path length, then a quoted type
        // name and sibling index for each step, and last the task's own id or -1.
        text.Append(CultureInfo.InvariantCulture, $"{ids.GetValueOrDefault(anchor, -1)}, \"{anchor.Type?.Name}\", {path.Count}");
        foreach (GameTask step in path)
        {
            string type = step.Type?.Name ?? string.Empty;
            // The index counts earlier siblings with the same type name, so a third child that is
            // the first Door gets 0; a step without a parent gets 0.
            int place = step.Parent is null
                ? 0
                : step.Parent.Children.Where(c => c.Type?.Name == type).TakeWhile(c => c != step).Count();
            text.Append(CultureInfo.InvariantCulture, $", \"{type}\", {place}");
        }

        text.Append(CultureInfo.InvariantCulture, $", {ids.GetValueOrDefault(task, -1)}");
        return text.ToString();
    }

    /// <summary>Finds the task a saved hierarchy points to.</summary>
    private static GameTask Find(Igi2ScriptCall call, IReadOnlyDictionary<int, GameTask> byId, ref int next)
    {
        // With fewer than three arguments left, the result is null and next does not move.
        if (call.Count < next + 3)
        {
            return null;
        }

        int rootId = call.GetInt32(next++);
        string rootType = call.GetText(next++);
        int path = call.GetInt32(next++);
        GameTask task = byId.GetValueOrDefault(rootId);
        // The anchor must also match the saved type name; on a mismatch the path is still consumed
        // but the result is null.
        if (task is not null && task.Type?.Name != rootType)
        {
            task = null;
        }

        for (int index = 0; index < path; index++)
        {
            string childType = call.GetText(next++);
            int place = call.GetInt32(next++);
            // Skip(place) over same-type children reverses the index written by Hierarchy; once a
            // step misses, every later step stays null.
            task = task?.Children.Where(c => c.Type?.Name == childType).Skip(place).FirstOrDefault();
        }
        // Skips the trailing task id, which plays no part in the lookup.
        next++;
        return task;
    }

    /// <summary>Finds the serialized state a saved hierarchy points to, a task or one of its parts.</summary>
    private static IIgi2Serialized FindState(Igi2ScriptCall call, IReadOnlyDictionary<int, GameTask> byId, ref int next)
    {
        int first = next;
        if (call.Count < first + 3)
        {
            return null;
        }

        // The value at first + 2 is the path length; with zero steps the address names the anchor
        // itself.
        int place = call.GetInt32(first + 2);
        if (place == 0)
        {
            return Find(call, byId, ref next) as IIgi2Serialized;
        }

        int rootId = call.GetInt32(first);
        GameTask task = byId.GetValueOrDefault(rootId);
        bool rootMatches = task is not null && task.Type?.Name == call.GetText(first + 1);
        for (int index = 0; index < place - 1 && task is not null; index++)
        {
            string stepType = call.GetText(first + 3 + index * 2);
            int stepPlace = call.GetInt32(first + 4 + index * 2);
            task = task.Children.Where(c => c.Type?.Name == stepType).Skip(stepPlace).FirstOrDefault();
        }

        // The last step may name a child task or a serialized part; next moves past its type name,
        // its index and the trailing id whether or not the lookup succeeds.
        int type = first + 3 + (place - 1) * 2;
        string ownerType = call.GetText(type);
        int child = call.GetInt32(type + 1);
        next = type + 3;
        if (!rootMatches || task is null)
        {
            return null;
        }

        // A child task of the named type takes precedence; only when there is none at that index
        // is the index applied to the task's parts of that type.
        GameTask destination = task.Children.Where(c => c.Type?.Name == ownerType).Skip(child).FirstOrDefault();
        return destination is null
            ? task is IIgi2Serialized { SerializedParts: var parts } && parts.Any(p => p.TypeName == ownerType)
                ? parts.Where(p => p.TypeName == ownerType).Skip(child).FirstOrDefault()?.State
                : null
            : destination as IIgi2Serialized;
    }

    /// <summary>Finds a referenced task and moves the reader past its hierarchy.</summary>
    private static GameTask FindReference(Igi2ScriptCall call, IReadOnlyDictionary<int, GameTask> byId, Igi2StateReader reader)
    {
        // Find advances a local copy, then the reader is stepped with Int until it reaches the
        // same position, so the address is consumed from the reader.
        int next = reader.Next;
        var task = Find(call, byId, ref next);
        while (reader.Next < next)
        {
            reader.Int();
        }

        return task;
    }

    private static Dictionary<GameTask, int> Ids(GameTask root)
    {
        // Tasks are keyed by identity, and tasks with id -1 are left out, so they can be reached
        // only by path.
        Dictionary<GameTask, int> ids = new(ReferenceEqualityComparer.Instance);
        foreach (GameTask task in root.Descendants().Prepend(root))
        {
            if (task.Id != -1)
            {
                ids.TryAdd(task, task.Id);
            }
        }
        return ids;
    }

    private static GameTask LevelRoot(GameTask task)
    {
        GameTask current = task;
        // Stops at a LevelTask or at the top of the tree; a task that is itself a LevelTask is
        // returned unchanged.
        while (current.Parent is { } parent && current is not LevelTask)
        {
            current = parent;
        }
        return current;
    }

    /// <summary>Enumerates items.</summary>
    private static IEnumerable<string> Statements(string script)
    {
        // Splits at semicolons outside double quotes; the semicolon is dropped, blank statements
        // are skipped, and text after the last semicolon is never yielded.
        StringBuilder current = new();
        bool quoted = false;
        for (int index = 0; index < script.Length; index++)
        {
            char character = script[index];
            // Inside quotes a backslash and the next character are copied together, so an escaped
            // quote does not end the string.
            if (quoted && character == '\\' && index + 1 < script.Length)
            {
                current.Append(character).Append(script[++index]);
                continue;
            }
            if (character == '"')
            {
                quoted = !quoted;
            }
            if (character == ';' && !quoted)
            {
                string statement = current.ToString().Trim();
                if (statement.Length > 0)
                {
                    yield return statement;
                }
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
    }

    private static bool TryCall(string statement, out string name, out IReadOnlyList<string> arguments)
    {
        // The name is the non-empty text before the first parenthesis; the arguments are the
        // comma-separated pieces up to the last closing parenthesis, trimmed, with empty pieces
        // dropped and quotes kept.
        int open = statement.IndexOf('(', StringComparison.Ordinal);
        int close = statement.LastIndexOf(')');
        name = open > 0 ? statement[..open].Trim() : string.Empty;
        arguments = open <= 0 || close <= open
            ? Array.Empty<string>()
            : statement[(open + 1)..close].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return open > 0;
    }

    /// <summary>
    /// Text that does not parse as an integer reads as 0.
    /// </summary>
    private static int Int(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
}
