/*
 * Groups a profile, a difficulty and a mission number into one value that compares by all three.
 */
namespace FentaTec.Game.Igi2.Saves;

public readonly record struct Igi2SaveOwner(
  int Profile,
  int Difficulty,
  int Mission
);
