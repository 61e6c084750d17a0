using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.World;

/// <summary>One declaration in a class-to-fields table: the class, its parent class, and the fields it reads.</summary>
/// <param name="Type">The declared class's name.</param>
/// <param name="Parent">The declared class's parent class, or <see langword="null"/>.</param>
/// <param name="Fields">The fields this class declares itself, without its parent's.</param>
/// <param name="Source">The offset of the record declaring it, for a diagnostic.</param>
public sealed record TaskFieldDeclaration(string Type, string? Parent, IReadOnlyList<string> Fields, uint Source);

/// <summary>
/// Derives per-class field vocabularies from a table of task class declarations
/// and turns them into one that types and completes the fields of a task class.
/// </summary>
/// <remarks>
/// <para>
/// A class's fields are its own declarations plus, transitively, those of its parent class.
/// </para>
/// <para>
/// A field's arithmetic type follows the engine's own convention: a field beginning <c>is</c>
/// holds <see cref="ScriptType.Bool"/> (<c>isLight_b</c>, <c>isDown_b</c>), one beginning
/// <c>e</c> or <c>n</c> holds <see cref="ScriptType.Int"/> (<c>energ_n</c>),
/// one beginning <c>v</c> holds <see cref="ScriptType.Real"/> (<c>vel_v</c>),
/// one beginning <c>z</c> holds <see cref="ScriptType.Text"/>, and anything else falls back
/// to <see cref="ScriptType.Any"/>.
/// </para>
/// </remarks>
public static class DeclaredTaskFields
{
    /// <summary>Derives a class-to-fields table from its declarations, field order preserved.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<NativeParameter>> Build(
        IEnumerable<TaskFieldDeclaration> table)
    {
        ArgumentNullException.ThrowIfNull(table);

        // ToDictionary throws on a duplicate class name, so each class must be declared exactly
        // once in the table.
        var byType = table.ToDictionary(t => t.Type, StringComparer.Ordinal);
        var resolved = new Dictionary<string, IReadOnlyList<NativeParameter>>(StringComparer.Ordinal);

        // Each class resolves its own chain independently, so declaration order in the table does
        // not matter; a parent listed after its child still contributes.
        foreach (string type in byType.Keys)
        {
            var names = new List<string>();
            // Walks from the class up through its parents, so every parent must itself be declared
            // (the indexer throws otherwise), and a cycle in the parent chain never ends.
            for (string? c = type; c is not null; c = byType[c].Parent)
                names.InsertRange(0, byType[c].Fields);

            // Distinct keeps the first occurrence, so a field an ancestor already declares stays
            // at the ancestor's position instead of being repeated further down.
            resolved[type] = [.. names.Distinct(StringComparer.Ordinal)
                .Select(n => new NativeParameter(n, TypeOf(n)))];
        }

        return resolved;
    }

    /// <summary>The convention-typed arithmetic type of a task field.</summary>
    /// <exception cref="System.ArgumentException"><paramref name="field"/> is null or empty.</exception>
    public static ScriptType TypeOf(string field)
    {
        // The field[0] index below needs at least one character.
        ArgumentException.ThrowIfNullOrEmpty(field);

        // Only the first character is checked, except that "is" needs two: "isDown_b" is Bool,
        // while "index" falls back to Any.
        return field[0] switch
        {
            'i' when field.StartsWith("is", StringComparison.Ordinal) => ScriptType.Bool,
            'e' or 'n' => ScriptType.Int,
            'v' => ScriptType.Real,
            'z' => ScriptType.Text,
            _ => ScriptType.Any
        };
    }

    /// <summary>Adds every task class from <paramref name="fields"/> to a vocabulary.</summary>
    public static ScriptVocabulary Add(this ScriptVocabulary vocabulary,
        IReadOnlyDictionary<string, IReadOnlyList<NativeParameter>> fields)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        ArgumentNullException.ThrowIfNull(fields);

        // Classes go in one at a time, in the dictionary's enumeration order.
        foreach ((string type, IReadOnlyList<NativeParameter> names) in fields)
            vocabulary.AddFields(type, names);

        return vocabulary;
    }
}
