using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Animation;

/// <param name="Pose">The composed bone pose.</param>
/// <param name="AttachClip">The driving controller's clip at the moment of the pose, compared by reference; null off the driving stream.</param>
/// <param name="AttachTime">The attach clip's time at the moment of the pose.</param>
/// <remarks>
/// One body pose this tick.
/// </remarks>
public sealed record Igi2BodyPose(
	BonePose Pose,
	Igi2AnimationClip? AttachClip,
	int AttachTime);
