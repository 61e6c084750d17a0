using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>The igi-2 animation driver: plays one clip on a bone buffer.</summary>
/// <remarks>
/// <para>
/// <c>CharacterAnimController</c>: owns the playing clip, the current tick, the
/// step size and the flags, and builds each bone's orientation from the clip's
/// rotation tracks. The model that hosts it supplies the <see cref="Igi2BoneBuffer"/>
/// and, with <see cref="Target"/>, receives the animation triggers.
/// </para>
/// </remarks>
public sealed class Igi2AnimController : IIgi2PoseSource
{
	/// <summary>Ticks per model frame — <c>AnimationData::SetAnimation</c>.</summary>
	public const int TicksPerFrame = 160;

	/// <summary>The playing clip, or <see langword="null"/>.</summary>
	/// <remarks>
	/// <c>m_pAnimationData</c> as <see cref="Igi2AnimationClip"/>. It is a
	/// <i>view</i> of the clip, never copied.
	/// </remarks>
	public Igi2AnimationClip? Clip { get; private set; }

	/// <summary>The current animation time, in ticks — <c>m_Time</c>.</summary>
	public int Time { get; private set; }

	/// <summary>The advance per <see cref="AutoStep"/>, in ticks — <c>m_TimeStep</c>.</summary>
	public int TimeStep { get; set; }

	/// <summary><c>m_Flags</c>.</summary>
	public Igi2AnimControllerBits Flags { get; set; }

	/// <summary>
	/// Receives the clip's triggers — the model hosting the controller, as
	/// <c>m_pCharacterModel->AnimTrigger</c>.
	/// </summary>
	public IIgi2AnimTriggerTarget? Target { get; set; }

	/// <summary>
	/// The bones this controller drives, by index: a bone is interpolated only
	/// where its entry is <see langword="true"/>.
	/// </summary>
	public bool[] Mask { get; set; } = EveryBone;

	/// <summary>A mask that drives every one of 256 bones.</summary>
	public static bool[] EveryBone { get; } = Enumerable.Repeat(true, 256).ToArray();

	/// <summary>True while <see cref="Igi2AnimControllerBits.NoClip"/> stands — <c>NoAnimation</c>.</summary>
	public bool IsNoClip => (Flags & Igi2AnimControllerBits.NoClip) != 0;

	/// <summary>
	/// Stops and forgets the clip — <c>NoAnimation(TRUE)</c>.
	/// </summary>
	public void DropClip()
	{
		// Setting NoClip and dropping the clip together keeps IsNoClip and a null Clip in step;
		// SetAnimationAndTime clears the clip in the same order.
		Flags |= Igi2AnimControllerBits.NoClip;
		Clip = null;
	}

	/// <summary>
	/// This track's contribution to a composed body pose — <c>AnimationData::
	/// InterpolateAnimation</c>, with the root translation and the spline speed tweak.
	/// </summary>
	/// <param name="bones">The buffer to write.</param>
	/// <param name="mask">The bones this track animates.</param>
	public void Interpolate(Igi2BoneBuffer bones, bool[] mask)
	{
		ArgumentNullException.ThrowIfNull(bones);
		ArgumentNullException.ThrowIfNull(mask);
		if (Clip is not { } clip)
			return;

		// "If to_root_translation then root = 0" — the root follows the model.
		if ((Flags & Igi2AnimControllerBits.NoRootTranslation) != 0)
			bones.Root = new Vector3f(0, 0, 0);
		else if (Active(clip.Translation, static k => k.Time) is { } at)
		{
			var key = clip.Translation[at];
			if (at + 1 < clip.Translation.Count)
			{
				var next = clip.Translation[at + 1];
				// Fraction of the way from this key to the next, e.g. time 240 between keys at 160
				// and 320 gives 0.5; X87Single keeps the arithmetic in the same precision as the
				// rotation path.
				var t = (X87Single)(double)(Time - key.Time) / (X87Single)(float)(next.Time - key.Time);

				bones.Root = new Vector3f(
					(((X87Single)next.Translation.X - (X87Single)key.Translation.X) * t + (X87Single)key.Translation.X).F,
					(((X87Single)next.Translation.Y - (X87Single)key.Translation.Y) * t + (X87Single)key.Translation.Y).F,
					(((X87Single)next.Translation.Z - (X87Single)key.Translation.Z) * t + (X87Single)key.Translation.Z).F);
			}
			else
				bones.Root = key.Translation;
		}

		// Only bones both the buffer and the clip know are written, so a rig with more bones than
		// the clip keeps its extra bones as they were.
		var bondCount = Math.Min(bones.BoneCount, clip.BoneCount);
		var spline = (Flags & Igi2AnimControllerBits.Spline) != 0;

		// One iteration per bone, in hierarchy order; the rotation track indexes
		// bones 1:1.
		for (var bone = 0; bone < bondCount && bone < mask.Length; bone++)
		{
			if (!mask[bone])
				continue;

			var track = clip.Rotations(bone);
			if (Active(track, static k => k.Time) is not { } active)
				continue;

			// On the last key, or a track with one key, the bone holds that key's rotation and its
			// op is reset to 0.
			if (active + 1 >= track.Count)
			{
				bones.Orientations[bone] = track[active].Rotation; // AK_ANIM_EXCEED: pose.
				bones.Ops[bone] = 0;
			}
			else
			{
				var from = track[active];
				var to = track[active + 1];
				// Keys are assumed strictly increasing in time; two keys at the same tick would
				// divide by zero here.
				var t = ((X87Single)(double)(Time - from.Time) / (X87Single)(float)(to.Time - from.Time)).F;
				var pose = Igi2Pose.Slerp(from.Rotation, to.Rotation, t);

				// The spline speed tweak: slerp of the two slerps, toward the
				// outgoing/incoming tangents.
				if (spline)
				{
					var tweak = Igi2Pose.Slerp(from.OutgoingTangent, to.IncomingTangent, t);
					// (1 - t) * t peaks at 0.25 when t = 0.5, so the doubled weight below runs
					// from 0 at either key to 0.5 at mid-span.
					var speed = ((X87Single)1f - (X87Single)t) * (X87Single)t;

					pose = Igi2Pose.Slerp(pose, tweak, (speed + speed).F);
				}

				bones.Orientations[bone] = pose;
			}
		}
	}

	/// <summary>
	/// The orientation the driver gives <paramref name="bone"/> this tick, or
	/// <see langword="null"/> when its track has no active key.
	/// </summary>
	public Quaternion32? ActiveRotation(int bone) => this.ActiveRotationKey(bone)?.Rotation;

	/// <summary>The key that drives <paramref name="bone"/> this tick, or <see langword="null"/>.</summary>
	public Igi2RotationKey? ActiveRotationKey(int bone)
	{
		// The unsigned compare turns a negative bone into a huge value, so one test rejects both a
		// negative and a too-large index.
		if (this.Clip is not { } clip || (uint)bone >= (uint)clip.BoneCount)
			return null;

		var track = clip.Rotations(bone);
		return this.Active(track, static k => k.Time) is { } at ? track[at] : null;
	}

	/// <summary>The last key at or before the current time.</summary>
	private int? Active<TKey>(IReadOnlyList<TKey> track, Func<TKey, int> timeOf)
	{
		int? active = null;
		// Stops at the first key later than Time, so the track must be sorted by time; the result
		// is null when Time precedes the first key or the track is empty.
		for (var i = 0; i < track.Count && timeOf(track[i]) <= this.Time; i++)
			active = i;
		return active;
	}

	/// <summary>
	/// Advances by <see cref="TimeStep"/> when
	/// <see cref="Igi2AnimControllerBits.AutoStep"/> stands — <c>AutomaticStep</c>.
	/// </summary>
	public void AutoStep()
	{
		if ((this.Flags & Igi2AnimControllerBits.AutoStep) != 0)
			this.Step(this.Time + this.TimeStep);
	}

	/// <summary><c>HasEnded</c> — <see cref="Igi2AnimControllerBits.Ended"/>.</summary>
	public bool IsEnded => (this.Flags & Igi2AnimControllerBits.Ended) != 0;

	/// <summary>
	/// Plays <paramref name="clip"/> from <paramref name="time"/>, or stops when it
	/// is <see langword="null"/> — <c>SetAnimationAndTime</c>.
	/// </summary>
	/// <remarks>
	/// <c>AnimationData::SetAnimation</c>: 160 ticks a frame, and the playing clip
	/// is kept as a view, never copied.
	/// </remarks>
	public void SetAnimationAndTime(Igi2AnimationClip? clip, int time)
	{
		// NoClip first — AnimationData::NoAnimation() via SetAnimation.
		this.Flags |= Igi2AnimControllerBits.NoClip;
		this.Clip = null;

		if (clip is null)
			return;

		this.Clip = clip;
		this.Flags &= ~Igi2AnimControllerBits.NoClip;

		// AnimationData::SetLoop from the clip, then the type bookkeeping
		// SetAnimation does with SetAnimationAndTime.
		this.Flags = clip.Loops
			? this.Flags | Igi2AnimControllerBits.Loop
			: this.Flags & ~Igi2AnimControllerBits.Loop;

		this.Flags &= ~Igi2AnimControllerBits.UseFrame;
		this.TimeStep = TicksPerFrame;

		// Time is wrapped into 0..TotalTime inclusive; with TotalTime 800, time 1000 becomes 199.
		var wrapped = time % (clip.TotalTime + 1);

		// Starting two ticks back makes the following Step see a change and fire the triggers at
		// and just before the start time, unless SuppressTriggers is set.
		this.Time = wrapped - 2;
		this.Step(wrapped);
		// SuppressTriggers is cleared only after the first Step, so it still governs that first
		// step.
		this.Flags &= ~Igi2AnimControllerBits.SuppressTriggers;
	}

	/// <summary>
	/// Steps the controller to <paramref name="time"/> — <c>AnimationData::Step</c>.
	/// </summary>
	/// <param name="time">The new time, in ticks.</param>
	/// <remarks>
	/// Fires every <see cref="Igi2AnimationClip.Triggers"/> key the step crosses,
	/// through <see cref="Target"/>. A step that crosses the end of a looping clip
	/// fires both intervals: the one before the wrap and the one after it.
	/// </remarks>
	public void Step(int time)
	{
		if (this.Clip is not { } clip)
			return;

		var total = clip.TotalTime;
		var looped = (this.Flags & Igi2AnimControllerBits.Loop) != 0;
		var previous = this.Time;
		(int After, int UpTo)? wrapped = null;

		if (time >= 0)
		{
			// Reaching TotalTime counts as the end even for a looping clip; Ended is set and is
			// never cleared in this class.
			if (time >= total)
			{
				this.Flags |= Igi2AnimControllerBits.Ended;

				if (looped)
				{
					// The crossing: the keys after the last frame play under
					// the old clip, before the wrap.
					wrapped = (previous, int.MaxValue);
					// Setting previous to -1 makes the second interval start below tick 0, so a
					// trigger at tick 0 fires after the wrap.
					previous = -1;
					// A zero TotalTime throws here on a looping clip, since the modulo divides by
					// it.
					time %= total;
				}
				else
					time = total;
			}
		}
		else
		{
			this.Flags |= Igi2AnimControllerBits.Ended;

			if (looped)
			{
				wrapped = (int.MinValue, previous);
				// Stepping backward past zero: the second interval runs from just past the end
				// down to the wrapped time, so a trigger at TotalTime fires.
				previous = total + 1;
				// The C# remainder keeps the sign of time, so -100 with TotalTime 800 gives 800 +
				// (-100) = 700.
				time = total + (time % total);
			}
			else
				time = 0;
		}

		if (time != previous
			&& (this.Flags & Igi2AnimControllerBits.SuppressTriggers) == 0
			&& this.Target is { } target)
		{
			if (wrapped is { } crossing)
				Fire(clip, crossing.After, crossing.UpTo, target);
			// The interval is ordered low to high, so a backward step fires the same triggers a
			// forward step over that span would.
			Fire(clip, time > previous ? previous : time, time > previous ? time : previous, target);
		}

		this.Time = time;
	}

	private static void Fire(Igi2AnimationClip clip, int after, int upTo, IIgi2AnimTriggerTarget target)
	{
		foreach (var trigger in clip.Triggers)
		{
			// The interval is open at the start and closed at the end, so a trigger on the
			// starting tick never fires twice across consecutive steps.
			if (trigger.Time > after && trigger.Time <= upTo)
				target.Trigger(trigger);
		}
	}
}
