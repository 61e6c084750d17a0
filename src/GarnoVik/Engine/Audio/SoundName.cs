/*
 * Turns file paths into upper-case sound keys and computes two weighted byte sums over a key, one
 * an unbounded int hash and one a bucket index below BucketCount.
 */
namespace GarnoVik.Engine.Audio;

public static class SoundName
{
    public const int BucketCount = 101;

    public const int MaximumLength = 32;

    public static string ToKey(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        int extension = path.IndexOf('.', StringComparison.Ordinal);
        // A path with no dot, or with its first dot at index 0, gives an empty key.
        if (extension <= 0)
        {
            return string.Empty;
        }

        int nameStart = -1;
        // Scans back from the first dot to the nearest '/', '\\' or ':'; a path with none of
        // these, such as 'boom.wav', gives an empty key, while 'sfx/boom.wav' gives 'BOOM'.
        for (int index = extension - 1; index >= 0; index--)
        {
            char character = path[index];
            if (character is '/' or '\\' or ':')
            {
                nameStart = index + 1;
                break;
            }
        }

        if (nameStart < 0 || nameStart >= extension)
        {
            return string.Empty;
        }

        // Keys keep at most 31 characters, one less than MaximumLength.
        int length = Math.Min(extension - nameStart, MaximumLength - 1);
        return path.Substring(nameStart, length).ToUpperInvariant();
    }

    public static int Hash(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        int hash = 0;
        int weight = 1;
        foreach (byte character in System.Text.Encoding.Latin1.GetBytes(key.ToUpperInvariant()))
        {
            // Each byte is sign-extended through sbyte before weighting, and the weight steps by
            // 317; for 'AB' this gives 65 × 1 + 66 × 318 = 21053.
            hash += weight * (sbyte)character;
            weight = (weight + 317) & 0xFFFF;
        }

        return hash;
    }

    public static int Bucket(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        uint sum = 0;
        int weight = 1;
        foreach (byte character in System.Text.Encoding.Latin1.GetBytes(key.ToUpperInvariant()))
        {
            // The sum is reduced modulo 101 at every step, so the result stays in 0 to 100; for
            // 'AB' it is 65, then (319 × 66 + 65) % 101 = 10.
            sum = (uint)((weight * (long)character + sum) % BucketCount);
            weight = (weight + 318) & 0xFFFF;
        }

        return (int)sum;
    }
}
