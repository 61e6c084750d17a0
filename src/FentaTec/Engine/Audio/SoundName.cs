using System.Text;

namespace FentaTec.Engine.Audio;

/// <summary>
/// Sound names as dictionary keys, and the hashes over them. A key holds at most
/// MaximumLength - 1 characters of a path's file name.
/// </summary>
public static class SoundName
{
	/// <summary>The number of hash buckets, a prime.</summary>
	public const int BucketCount = 101;

	/// <summary>The size of a sound name buffer, its terminator included.</summary>
	public const int MaximumLength = 32;

	/// <summary>
	/// The dictionary key of a sound path: the file name after the last '/', '\\'
	/// or ':' before the first '.', cut to MaximumLength - 1 characters and
	/// uppercased. A path with no such name yields an empty key.
	/// </summary>
	public static string ToKey(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		var dot = path.IndexOf('.', StringComparison.Ordinal);
		// A dot at the start, or no dot at all, gives no name to key on.
		if (dot <= 0) return string.Empty;
		var separator = -1;
		for (var index = dot - 1; index >= 0; index--)
		{
			if (path[index] is '/' or ':' or '\\')
			{
				separator = index + 1;
				break;
			}
		}
		// A path with no separator before the dot yields an empty key, as does a separator right
		// before the dot.
		if (separator < 0 || separator >= dot) return string.Empty;
		// Leaves room for the terminator: "sfx/GUNSHOT_LONG_RANGE_HEAVY_ECHO_01.wav" keeps its
		// first 31 characters.
		var length = Math.Min(dot - separator, MaximumLength - 1);
		return path.Substring(separator, length).ToUpperInvariant();
	}

	/// <summary>
	/// A weighted sum over the key's uppercased Latin-1 bytes, each read as a
	/// signed byte; the weight steps by 317 and wraps at 16 bits.
	/// </summary>
	public static int Hash(string key)
	{
		ArgumentNullException.ThrowIfNull(key);
		var sum = 0;
		var multiplier = 1;
		foreach (var character in Encoding.Latin1.GetBytes(key.ToUpperInvariant()))
		{
			// Each byte counts as signed.
			var signed = unchecked((sbyte)character);
			sum += multiplier * signed;
			// Weights run 1, 318, 635, ... and wrap from 65,535 back toward zero.
			multiplier = (multiplier + 317) & 0xFFFF;  // wraps at 16 bits
		}
		return sum;
	}

	/// <summary>
	/// The key's hash bucket: a weighted walk over the unsigned bytes, reduced
	/// modulo the bucket count at every step, the weight stepping by 318.
	/// </summary>
	public static int Bucket(string key)
	{
		ArgumentNullException.ThrowIfNull(key);
		var sum = 0u;
		var multiplier = 1;
		foreach (var character in Encoding.Latin1.GetBytes(key.ToUpperInvariant()))
		{
			// Reducing at every step keeps the sum below 101, so it never overflows; the result is
			// always in 0 to 100.
			sum = (uint)((multiplier * character + sum) % BucketCount);
			multiplier = (multiplier + 318) & 0xFFFF;
		}
		return (int)sum;
	}
}
