/*
 * Holds mutable AI state: movement destinations, a view-angle sweep cursor and cover-search
 * progress, plus a Let helper that hands a value to a delegate.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Ai.Runtime;

internal static class Igi2AiExtensions
{
    /// <summary>
    /// Calls action with the receiver; a null action throws when invoked.
    /// </summary>
    public static void Let<T>(this T value, Action<T> action) => action(value);
}

/// <summary>
/// One movement/looking-at destination.
/// </summary>
public sealed class Igi2AiMovementItem
{
    public Vector3d Position { get; set; }
    public int Action { get; set; }
    public int NodeId { get; set; }
    public bool IsStarted { get; set; }
}

/// <summary>
/// View angle sweep cursor.
/// </summary>
public sealed class Igi2AiViewSweep
{
    public float Alpha { get; set; }
    public float AlphaFactor { get; set; }
    public float Gamma { get; set; }
    public float GammaFactor { get; set; }
    public int Index { get; set; }
    public int Timer { get; set; }
}

/// <summary>
/// Cover search state.
/// </summary>
public sealed class Igi2AiCoverSearch
{
    public Igi2AiCoverSearchState State { get; set; }
    /// <summary>
    /// Get-only, so the 32-slot array itself is never replaced, though its elements stay writable.
    /// </summary>
    public int[] Circle { get; } = new int[32];
    public int NodeToCheck { get; set; }
    /// <summary>
    /// Starts at -1, while the other int properties start at 0.
    /// </summary>
    public int CoverNode { get; set; } = -1;
    public float Distance { get; set; }
}
