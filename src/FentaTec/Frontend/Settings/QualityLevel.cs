using System.Collections.Generic;

namespace FentaTec.Frontend.Settings;

/// <summary>
/// One preset row: a caption and the values it writes. The detector matches the
/// current values back onto the row.
/// </summary>
public sealed record QualityLevel(string Name, IReadOnlyList<(string Variable, string Text)> Values)
{
    /// <summary>
    /// For callers that define the values inline.
    /// </summary>
    public QualityLevel(string name, params (string Variable, string Text)[] values)
        : this(name, (IReadOnlyList<(string, string)>)values)
    {
    }
}
