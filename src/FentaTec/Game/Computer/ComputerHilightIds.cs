using System;
using System.Collections.Generic;

namespace FentaTec.Game.Computer;

/// <summary>
/// Parses <c>INIT.CPP:846 HilightTasks</c>'s comma-separated task-id string
/// (<c>INIT.CPP:949</c>) for the computer catalogue's past-lesson review dim.
/// </summary>
public static class ComputerHilightIds
{
    /// <summary>
    /// <c>INIT.CPP HilightTasks</c> caps the id list at this count (64 ints).
    /// </summary>
    public const int MaxTasks = 64;

    /// <summary>
    /// Mirrors <c>INIT.CPP:800-854 HilightTasks</c>: each run of digits is an id,
    /// and a dash between two ids adds the ids lying between them.
    /// <see cref="MaxTasks"/> entries cap the list, matching <c>MAXHILIGHTEDTASKS</c>.
    /// </summary>
    public static IReadOnlyList<int> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<int> ids = [];
        bool dash = false;
        int i = 0;
        // The id count is checked on every step, so an expanded range can stop partway through and
        // never exceeds the cap.
        while (i < text.Length && ids.Count < MaxTasks)
        {
            char c = text[i];
            if (c is >= '0' and <= '9')
            {
                int value = Atoi(text, i);
                if (dash && ids.Count > 0)
                {
                    // A range expands only upward: 3-6 yields 3,4,5,6, while 6-3 yields just 6 and
                    // 3.
                    for (int j = ids[^1] + 1; j < value && ids.Count < MaxTasks; j++)
                    {
                        ids.Add(j);
                    }

                    dash = false;
                }

                if (ids.Count < MaxTasks)
                {
                    ids.Add(value);
                }

                // Skips as many characters as the value has digits, so leading zeros are left
                // behind and read again as separate numbers, and a lone 0 advances nothing here.
                for (int digits = value; digits != 0; digits /= 10)
                {
                    i++;
                }
            }
            else
            {
                // A dash survives the spaces after it, so "3 - 6" is a range, but any other
                // character cancels it.
                dash = c == '-' || (c == ' ' && dash);
                i++;
            }
        }

        return ids;
    }

    private static int Atoi(string text, int start)
    {
        int value = 0;
        int k = start;
        while (k < text.Length && text[k] is >= '0' and <= '9')
        {
            // No overflow check: a very long run of digits wraps around like the unchecked int
            // arithmetic it uses.
            value = (value * 10) + (text[k] - '0');
            k++;
        }

        return value;
    }
}
