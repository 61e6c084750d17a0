namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// Two limbs that may not collide.
/// </summary>
/// <param name="First">The first limb.</param>
/// <param name="Second">The second limb.</param>
public readonly record struct RagdollPair(int First, int Second);
