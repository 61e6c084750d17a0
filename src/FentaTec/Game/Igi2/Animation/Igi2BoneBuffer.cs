using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
/// Per-tick bone transforms — <c>CharacterAnimController::m_BonesPose</c>: one
/// <c>Orientation</c>, <c>AK_BONETRANSFORM_OP</c> and <c>TransformMatrix</c> per
/// bone, plus the root translation.
/// </summary>
public sealed class Igi2BoneBuffer
{
	private BonePose? _pose;

	/// <summary>A buffer of <paramref name="boneCount"/> identity bones.</summary>
	/// <param name="boneCount">The bones in the rig — one per the hierarchy.</param>
	public Igi2BoneBuffer(int boneCount)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(boneCount);
		this.Orientations = new Quaternion32[boneCount];
		this.Ops = new int[boneCount];
		this.Matrices = new Matrix3f[boneCount];
		this.Translations = new Vector3f[boneCount];
		Array.Fill(this.Orientations, Quaternion32.Identity);
		Array.Fill(this.Matrices, Matrix3f.Identity);
	}

	/// <summary><c>AnimationController::m_NumberOfBones</c>.</summary>
	public int BoneCount => this.Orientations.Length;

	/// <summary><c>SkeletonBone::Orientation</c> per bone.</summary>
	public Quaternion32[] Orientations { get; }

	/// <summary><c>AK_BONETRANSFORM_OP</c> per bone.</summary>
	public int[] Ops { get; }

	/// <summary><c>AnimationController::m_TransformMatrix</c> per bone.</summary>
	public Matrix3f[] Matrices { get; }

	/// <summary>
	/// The per-bone translation store.
	/// </summary>
	public Vector3f[] Translations { get; }

	/// <summary>
	/// The clip's root translation this tick.
	/// </summary>
	public Vector3f Root { get; set; }

	/// <summary>
	/// The pose built from this buffer's matrices and translations over the rig's
	/// parents.
	/// </summary>
	/// <param name="parents">The rig's parent indexes.</param>
	/// <remarks>
	/// Memoised: the last pose is returned as long as the matrices, translations
	/// and parents it was built from are unchanged.
	/// </remarks>
	public BonePose ToPose(IReadOnlyList<int> parents)
	{
		ArgumentNullException.ThrowIfNull(parents);
		// Byte-wise compare of the inputs against those the cached pose was built from; any
		// changed matrix or translation rebuilds it.
		if (this._pose is { } pose
			&& pose.BoneCount == this.BoneCount
			&& parents.Count == this.BoneCount
			&& MemoryMarshal.AsBytes(this.Matrices.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(pose.Rotations))
			&& MemoryMarshal.AsBytes(this.Translations.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(pose.Positions)))
		{
			var unchanged = true;
			for (var bone = 0; bone < this.BoneCount; bone++)
			{
				var parent = parents[bone];
				// A changed parent index also forces a rebuild, even when every transform is
				// unchanged.
				if (parent != pose.Parents[bone])
				{
					unchanged = false;
					break;
				}
			}

			if (unchanged)
				return pose;
		}

		// An int array is handed to FromBones as is; other lists are first copied into a fresh
		// array.
		if (parents is int[] indexes)
			return (this._pose = BonePose.FromBones(this.Matrices, this.Translations, indexes));

		// Assumes parents has at least BoneCount entries; a shorter list throws here.
		var own = new int[this.BoneCount];
		for (var bone = 0; bone < own.Length; bone++)
			own[bone] = parents[bone];

		return (this._pose = BonePose.FromBones(this.Matrices, this.Translations, own));
	}
}
