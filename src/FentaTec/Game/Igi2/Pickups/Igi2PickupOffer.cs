/*
 * Immutable value pairing a pickup taker with its eye position and an auto-pickup flag.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Pickups;

public readonly record struct Igi2PickupOffer(IIgi2PickupTaker Taker, Vector3d Eyes, bool IsAutoPickup);
