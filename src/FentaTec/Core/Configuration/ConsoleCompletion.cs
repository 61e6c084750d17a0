using System.Collections.Generic;

namespace FentaTec.Core.Configuration;

/// <summary>
/// What a console should offer for the word being typed.
///
/// Returning the answer rather than printing it is the point: the same completion can drive any
/// console, without any of them knowing how the suggestions were found.
/// </summary>
public readonly record struct ConsoleCompletion(
    IReadOnlyList<string> Candidates,
    string CommonPrefix)
{
    public static ConsoleCompletion None { get; } = new([], string.Empty);

    /// <summary>
    /// Checking for null covers the default struct, whose Candidates is null.
    /// </summary>
    public bool HasCandidates => Candidates is not null && Candidates.Count > 0;

    /// <summary>True when there is exactly one candidate.</summary>
    public bool IsUnambiguous => Candidates is not null && Candidates.Count == 1;
}
