using System;

namespace FentaTec.Formats.Ai;

/// <summary>
/// The IGI 2 field hash that graph streams key every field by: a sum over a name's characters,
/// lowercase letters uppercased, each weighted by a 16-bit multiplier that starts at 1 and steps
/// 317 per character.
/// </summary>
public static class GraphFieldHash
{
    /// <summary>
    /// The step the position multiplier moves by per character.
    /// </summary>
    public const int MultiplierStep = 317;

    public static uint Of(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        uint hash = 0;
        ushort multiplier = 1;
        foreach (char character in name)
        {
            // Each character goes through a signed byte, so characters above 127 add negative
            // codes and only the low byte counts.
            int code = (sbyte)character;
            if (code is >= 'a' and <= 'z')
            {
                code -= 32;
            }

            // The sum wraps in 32 bits and the multiplier wraps at 16 bits, so long names still
            // hash without overflow.
            hash += unchecked((uint)(multiplier * code));
            multiplier += MultiplierStep;
        }

        return hash;
    }
}
