using System.Globalization;

namespace FentaTec.Core.Content;

/// <summary>Orders dotted numeric mod-version strings and matches them to required versions.</summary>
public static class ModVersion
{
	/// <summary>Compares dotted numeric mod versions; missing components are zero.</summary>
	public static int Compare(string left, string right)
	{
		ArgumentNullException.ThrowIfNull(left);
		ArgumentNullException.ThrowIfNull(right);

		var leftParts = left.Trim().Split('.');
		var rightParts = right.Trim().Split('.');
		for (int i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
		{
			// A missing component reads as "0", making "1.2" equal to "1.2.0".
			var leftPart = i < leftParts.Length ? leftParts[i] : "0";
			var rightPart = i < rightParts.Length ? rightParts[i] : "0";
			// Numbers compare first, so "10" follows "9"; equal numbers fall back to ordinal text,
			// so "1a" follows "1" and "1" follows "01".
			int result = LeadingNumber(leftPart).CompareTo(LeadingNumber(rightPart));
			if (result == 0)
				result = string.CompareOrdinal(leftPart, rightPart);
			if (result != 0)
				return Math.Sign(result);
		}

		return 0;
	}

	/// <summary>A version satisfies an empty, star, or at-least dotted version requirement.</summary>
	public static bool Satisfies(string version, string requirement)
	{
		ArgumentNullException.ThrowIfNull(version);
		// A null requirement counts as empty; ">= 2.0" and "2.0" both mean at least 2.0.
		string minimum = (requirement ?? string.Empty).Trim();
		if (minimum.StartsWith(">=", StringComparison.Ordinal))
			minimum = minimum[2..].Trim();
		return minimum is "" or "*" || Compare(version, minimum) >= 0;
	}

	private static long LeadingNumber(string part)
	{
		int length = 0;
		// At most 18 digits are read so the value always fits in a long; longer digit runs compare
		// only by their first 18.
		while (length < part.Length && length < 18 && char.IsAsciiDigit(part[length]))
			length++;

		return length == 0 ? 0
			: long.Parse(part.AsSpan(0, length), NumberStyles.None, CultureInfo.InvariantCulture);
	}
}
