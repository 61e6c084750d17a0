namespace FentaTec.Presentation.Hud.Remastered;

using System.Numerics;

/// <summary>
/// Directional damage pressure around the inner border of the remastered frame,
/// one value per screen quadrant.
/// </summary>
public readonly record struct HudDamage(
    float TopLeft,
    float TopRight,
    float BottomLeft,
    float BottomRight)
{
    /// <summary>Strongest quadrant.</summary>
    public float Peak
    {
        get
        {
            // The pairing into horizontal and vertical is only a grouping; the result is the plain
            // maximum of all four quadrants, and 0 when the value is default.
            float horizontal = float.Max(this.TopLeft, this.TopRight);
            float vertical = float.Max(this.BottomLeft, this.BottomRight);
            return float.Max(horizontal, vertical);
        }
    }
}
