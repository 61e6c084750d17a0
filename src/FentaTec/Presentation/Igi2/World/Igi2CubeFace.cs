/*
 * Names the six axis-aligned cube faces, X then Z then Y.
 */
namespace FentaTec.Presentation.Igi2.World;

public enum Igi2CubeFace { PositiveX, NegativeX, PositiveZ, NegativeZ, PositiveY, NegativeY }
