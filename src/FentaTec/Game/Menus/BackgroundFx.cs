namespace FentaTec.Game.Menus;

/// <summary>A circle to fill: its centre and radius in screen space.</summary>
/// <param name="X">Centre X.</param>
/// <param name="Y">Centre Y.</param>
/// <param name="Radius">Radius.</param>
public readonly record struct BackgroundFxCircle(float X, float Y, float Radius);

/// <summary>A line segment: its two endpoints in screen space.</summary>
/// <param name="X0">First endpoint X.</param>
/// <param name="Y0">First endpoint Y.</param>
/// <param name="X1">Second endpoint X.</param>
/// <param name="Y1">Second endpoint Y.</param>
public readonly record struct BackgroundFxLine(float X0, float Y0, float X1, float Y1);

/// <summary>A grid: its origin, full extent and cell count, in screen space.</summary>
/// <param name="Columns">Number of columns.</param>
/// <param name="Rows">Number of rows.</param>
/// <param name="OriginX">Left edge X.</param>
/// <param name="OriginY">Top edge Y.</param>
/// <param name="Width">Full width.</param>
/// <param name="Height">Full height.</param>
public readonly record struct BackgroundFxGrid(int Columns, int Rows, float OriginX, float OriginY, float Width, float Height)
{
    /// <summary>The per-cell step as a fraction of the extent.</summary>
    public const float Step = 0.05f;
}
