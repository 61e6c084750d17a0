using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The body a level assigns to a model name: the skeleton it is animated with and
/// the clip it stands in.
/// </summary>
/// <param name="Skeleton">The bone hierarchy the body rides.</param>
/// <param name="StandAnimation">The stand clip it plays upright.</param>
public readonly record struct Igi1BodyRig(int Skeleton, int StandAnimation);
