/*
 * Holds fixed colour values as float RGB triples written on a 0–255 scale. There are two indexed
 * tables and one single colour, all set once when the class initialises.
 */
namespace FentaTec.Game.Igi1.Computer
{
    /// <summary>
    /// Palette of the IGI1 map markers.
    /// </summary>
    public static class ComputerColors
    {
        public static readonly (float R, float G, float B)[] Items =
            [
                (128, 16, 16),
                (16, 96, 16),
                (48, 96, 48),
                (128, 128, 128),
            ];

        public static readonly (float R, float G, float B)[] Markers =
            [
                (255, 0, 0),
                (255, 255, 0),
                (0, 255, 0),
                (64, 255, 64),
                (0, 0, 255),
            ];

        /// <summary>
        /// Same triple as Items entry 2.
        /// </summary>
        public static readonly (float R, float G, float B) LogRule = (48, 96, 48);
    }
}
