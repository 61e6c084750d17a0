/*
 * Carries a player's slot, a fresh flag and a weapon kit with round counts.
 */
using System.Collections.Generic;

namespace FentaTec.Game.Multiplayer;

public sealed record RearmedPlayer(int Slot, bool Fresh, IReadOnlyList<(string WeaponId, int Rounds)> Kit);
