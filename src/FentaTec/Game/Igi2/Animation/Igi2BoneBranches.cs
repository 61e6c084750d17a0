using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
/// igi-2's bone branch names, and bone masks derived from a rig.
/// </summary>
public static class Igi2BoneBranches
{
	public const string CenterBone = "center";

	public const string LowerBodyBone = "lower body";

	public const string UpperBodyBone = "upper body";

	public const string ShouldersBone = "shoulders";

	public const string HeadBone = "head";

	/// <summary>
	/// Marks the bone <paramref name="branch"/> and everything hanging from it as
	/// <paramref name="include"/>, and every other bone as its opposite, for a
	/// <see cref="Igi2AnimController.Mask"/>, by reading the rig itself.
	/// </summary>
	public static bool[] Mark(Igi2BoneHierarchy rig, int branch, bool include)
	{
		ArgumentNullException.ThrowIfNull(rig);
		var marked = new bool[rig.BoneCount];
		for (var bone = 0; bone < marked.Length; bone++)
		{
			// A negative parent marks a root bone.
			var parent = rig.Parents[bone];

			// Parents precede children, so this walk is one pass.
			marked[bone] = bone == branch ? include : parent < 0 ? !include : marked[parent];
		}

		return marked;
	}

	/// <summary>
	/// The index at which <paramref name="names"/> spells <paramref name="name"/>,
	/// or -1 when it does not.
	/// </summary>
	public static int IndexOf(IReadOnlyList<string> names, string name)
	{
		ArgumentNullException.ThrowIfNull(names);
		for (var i = 0; i < names.Count; i++)
		{
			if (string.Equals(names[i], name, StringComparison.Ordinal))
				return i;
		}

		return -1;
	}
}
