using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// The reads a <see cref="DeclaredTask"/> consumer makes, spelled once —
/// a wrong payload type yields the fallback.
/// </summary>
public static class DeclaredTaskValues
{
    /// <summary>A task's text, or the empty string when it is missing or not text.</summary>
    public static string TextOrEmpty(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? v) && v is string t ? t : string.Empty;

    /// <summary>
    /// A task's text with trailing <c>CR</c> and <c>LF</c> characters
    /// removed, or the empty string when there is no text.
    /// </summary>
    public static string TextTrimmed(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? v) && v is string t ? t.TrimEnd('\r', '\n') : string.Empty;

    /// <summary>A task's text, or <paramref name="fallback"/> when it is missing or empty.</summary>
    public static string TextOrFallback(this DeclaredTask task, string name, string fallback = "")
        => task.TryGetValue(name, out object? v) && v is string t && t.Length > 0 ? t : fallback;

    /// <summary>
    /// The first text field among the task's own declared names containing
    /// <paramref name="fragment"/>, OrdinalIgnoreCase in schema order, or
    /// the empty string.
    /// </summary>
    public static string FirstTextNamed(DeclaredTask task, string fragment)
    {
        IReadOnlyList<TaskParameter> declared = task.Type.Parameters;
        // Parameter index i doubles as the value slot for GetValue, so the declared list and the
        // stored values must line up by position.
        for (int i = 0; i < declared.Count; i++)
        {
            // This is a substring match rather than an equality test, so the fragment "name"
            // matches both "objName" and "nameTarget"; the first one in schema order wins, even
            // when it holds a blank string.
            if (declared[i].Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)
                && task.GetValue(i) is string t)
            {
                // A matching field that holds something other than text is skipped, and the search
                // carries on.
                return t;
            }
        }

        return string.Empty;
    }
    /// <summary>
    /// As <see cref="FirstTextNamed"/>, but passes over an empty or
    /// whitespace-only value: an earlier same-named field holding <c>" "</c>
    /// must not shadow a later one holding an object name.
    /// </summary>
    public static string FirstNonBlankTextNamed(DeclaredTask task, string fragment)
    {
        IReadOnlyList<TaskParameter> declared = task.Type.Parameters;
        for (int i = 0; i < declared.Count; i++)
        {
            // A name match whose value is "", " " or any other whitespace is passed over, and the
            // search goes on to the next matching field.
            if (declared[i].Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)
                && task.GetValue(i) is string t && !string.IsNullOrWhiteSpace(t))
            {
                return t;
            }
        }

        return string.Empty;
    }


    /// <summary>The task's <see cref="bool"/> for <paramref name="name"/>, or <see langword="false"/> when it is missing or not a <see cref="bool"/>.</summary>
    public static bool BoolStrict(this DeclaredTask task, string name)
        => task.TryGetValue(name, out object? v) && v is true;

    /// <summary>
    /// The task's value read as truthiness, for the approximating reads:
    /// any non-zero <see cref="byte"/>/<see cref="int"/>, or a <see langword="true"/> <see cref="bool"/>;
    /// <see langword="false"/> when absent or anything else.
    /// </summary>
    public static bool BoolLenient(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? v) && v switch
        {
            bool b => b,
            byte b => b != 0,
            int i => i != 0,
            _ => false
        };

    /// <summary>The task's <see cref="int"/> for <paramref name="name"/>, or <paramref name="fallback"/> when it is missing or not an <see cref="int"/>.</summary>
    public static int IntStrict(DeclaredTask task, string name, int fallback = 0)
        => task.TryGetValue(name, out object? v) && v is int i ? i : fallback;

    /// <summary>The task's <see cref="int"/> for <paramref name="name"/>, or <see langword="null"/> when it is missing or not an <see cref="int"/> — for callers that must distinguish "absent" from zero.</summary>
    public static int? IntStrictOrNull(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? v) && v is int i ? i : null;

    /// <summary>
    /// An <see cref="int"/>, <see cref="short"/> or <see cref="byte"/> widened to
    /// <see cref="int"/>, or <paramref name="fallback"/> when it is missing or none of these.
    /// </summary>
    public static int IntWidening(DeclaredTask task, string name, int fallback)
        => task.TryGetValue(name, out object? v) ? v switch
        {
            short s => s,
            int i => i,
            byte b => b,
            _ => fallback
        } : fallback;

    /// <summary>
    /// An <see cref="int"/> or <see cref="short"/>, or a <see cref="float"/>
    /// or <see cref="double"/> truncated to <see cref="int"/> — the truncating reads,
    /// which take the integer part of a real payload as well as an integer one.
    /// </summary>
    public static int IntTruncating(this DeclaredTask task, string name, int fallback)
        => task.TryGetValue(name, out object? v) ? v switch
        {
            int i => i,
            short s => s,
            float f => (int)f,
            double d => (int)d,
            _ => fallback
        } : fallback;

    /// <summary>The task's <see cref="float"/> for <paramref name="name"/>, or <paramref name="fallback"/> when it is missing or not a <see cref="float"/>.</summary>
    public static float RealStrict(DeclaredTask task, string name, float fallback = 0f)
        => task.TryGetValue(name, out object? v) && v is float f ? f : fallback;
        
    /// <summary>
    /// The <see cref="float"/> payload of the first field whose name equals
    /// <paramref name="compactName"/> once every space is removed from both,
    /// compared OrdinalIgnoreCase, or <paramref name="fallback"/> when no such
    /// field holds a <see cref="float"/>.
    /// </summary>
    public static float RealStrictIgnoringSpaces(DeclaredTask task, string compactName, float fallback = 0f)
    {
        // Spaces are stripped from both sides, so "max speed" finds a declared "MaxSpeed" or "max
        // speed".
        string compact = compactName.Replace(" ", string.Empty, StringComparison.Ordinal);
        IReadOnlyList<TaskParameter> declared = task.Type.Parameters;
        for (int i = 0; i < declared.Count; i++)
        {
            // A name match whose payload is not a float is skipped rather than ending the search,
            // so a later field with the same compact name can still supply the value.
            if (declared[i].Name.Replace(" ", string.Empty, StringComparison.Ordinal)
                    .Equals(compact, StringComparison.OrdinalIgnoreCase)
                && task.GetValue(i) is float f)
            {
                return f;
            }
        }

        // The fallback covers both no matching name and matching names that never hold a float.
        return fallback;
    }

    /// <summary>
    /// The task's value read as a <see cref="float"/>: a <see cref="float"/> or
    /// narrowed <see cref="double"/>, and <paramref name="fallback"/> when it
    /// is missing or neither (an <see cref="int"/> is not accepted here).
    /// </summary>
    public static float RealFromFloatOrDouble(DeclaredTask task, string name, float fallback = 0f)
        => task.TryGetValue(name, out object? v) ? v switch
        {
            float f => f,
            double d => (float)d,
            _ => fallback
        } : fallback;

    /// <summary>
    /// The task's value read from its numeric payload as a <see cref="float"/>,
    /// where <see langword="double"/> and any <see cref="int"/> count too — the approximating
    /// reads, which take whatever number the task stored.
    /// </summary>
    public static float RealFromNumber(this DeclaredTask task, string name, float fallback)
        => task.TryGetValue(name, out object? v) ? v switch
        {
            float f => f,
            double d => (float)d,
            int i => i,
            _ => fallback
        } : fallback;

    /// <summary>
    /// The task's value read from its numeric payload as a <see cref="float"/>,
    /// accepting a <see cref="float"/>, <see cref="double"/>, <see cref="int"/> or
    /// <see cref="short"/>, and <paramref name="fallback"/> when it is missing or neither —
    /// the superset approximating reads that also accept the narrower integer
    /// payloads.
    /// </summary>
    public static float RealFromNumberOrShort(DeclaredTask task, string name, float fallback = 0f)
        => task.TryGetValue(name, out object? v) ? v switch
        {
            float f => f,
            double d => (float)d,
            int i => i,
            short s => s,
            _ => fallback
        } : fallback;

    /// <summary>
    /// The task's value converted to a <see cref="float"/> when it is
    /// <see cref="IConvertible"/> (e.g. a numeric of any width), else
    /// <paramref name="fallback"/>.
    /// </summary>
    public static float RealConverted(DeclaredTask task, string name, float fallback)
    {
        if (!task.TryGetValue(name, out object? v) || v is not IConvertible c)
        {
            return fallback;
        }

        try
        {
            return c.ToSingle(CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// The task's value read from its numeric payload as a <see cref="double"/>,
    /// where <see langword="float"/> and any <see cref="int"/> count too — the approximating
    /// reads, which take whatever number the task stored.
    /// </summary>
    public static double DoubleFromNumber(DeclaredTask task, string name, double fallback)
        => task.TryGetValue(name, out object? v) ? v switch
        {
            float f => f,
            double d => d,
            int i => i,
            _ => fallback
        } : fallback;

    /// <summary>The task's <see cref="Vector3d"/> for <paramref name="name"/>, or <paramref name="fallback"/> when it is missing or not a <see cref="Vector3d"/>.</summary>
    public static Vector3d Vector(DeclaredTask task, string name, Vector3d fallback = default)
        => task.TryGetValue(name, out object? v) && v is Vector3d vv ? vv : fallback;

    /// <summary>The task's <see cref="Vector3f"/> for <paramref name="name"/>, or the zero vector when it is missing or not a <see cref="Vector3f"/>.</summary>
    public static Vector3f Vector32(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? v) && v is Vector3f vv ? vv : default;
}
