namespace FentaTec.Game.Igi2.World;

/// <summary>One sine wave rolling across a water surface.</summary>
/// <remarks>Every level defines at least one, and the heights add up to the surface.</remarks>
/// <param name="Frequency">How many times the wave repeats across the surface.</param>
/// <param name="Amplitude">How high the wave is, in game units, on either side of the surface.</param>
/// <param name="Speed">How fast the wave travels, in game units to the second.</param>
/// <param name="Angle">The direction the wave travels, in turns.</param>
// `IGI2` @ +0x1005ACD7 [retail], for the four numbers
// `GAMEINT.DLL` @ +0x1000435C [retail], for converting the angle
public readonly record struct Igi2WaterWave(float Frequency, float Amplitude, float Speed, float Angle);
