using System.Collections.Generic;

namespace FentaTec.Frontend.Settings;

/// <summary>
/// One option figure's presets: a caption, a help text and a level ladder.
/// </summary>
public sealed record QualityGroup(string Caption, string Help, IReadOnlyList<QualityLevel> Levels)
{
    /// <summary>
    /// For callers that define the levels inline.
    /// </summary>
    public QualityGroup(string caption, string help, params QualityLevel[] levels)
        : this(caption, help, (IReadOnlyList<QualityLevel>)levels)
    {
    }

    /// <summary>
    /// The group's member variables in first-appearance order across the levels.
    /// </summary>
    public IReadOnlyList<string> Variables
    {
        get
        {
            // A variable named by several levels appears once, at its first position; the list is
            // rebuilt on every read.
            List<string> names = new();
            foreach (QualityLevel level in Levels)
            {
                foreach ((string variable, _) in level.Values)
                {
                    // Contains is a linear scan, so this is quadratic in the number of variables,
                    // which stays small for a preset ladder.
                    if (!names.Contains(variable))
                    {
                        names.Add(variable);
                    }
                }
            }

            return names;
        }
    }
}
