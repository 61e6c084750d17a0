namespace FentaTec.Game.Igi2.Computer;

using System.Collections.Generic;
using FentaTec.Core.Numerics;

/// <summary>One mark on the computer's map, with the map's shared colour and sprite tables.</summary>
/// <param name="Kind">The mark's classification.</param>
/// <param name="Position">The marked world position.</param>
/// <param name="Name">The mark's name.</param>
/// <param name="Marker">The marker the mark owns.</param>
/// <param name="Colour">The colour set the marker blips in.</param>
/// <param name="Radius">The mark's radius.</param>
/// <param name="Gamma">The mark's angle.</param>
public readonly record struct Igi2ComputerMapMark(
    Igi2ComputerMarkKind Kind,
    Vector3d Position,
    string Name = "",
    Igi2ComputerMarker Marker = Igi2ComputerMarker.None,
    Igi2ComputerMarkerColour Colour = Igi2ComputerMarkerColour.None,
    float Radius = 0f,
    float Gamma = 0f)
{
    /// <summary>The lower limit of a mark's radius.</summary>
    public const float MinimumRadius = 3072f;

    /// <summary>The radius of a human's mark.</summary>
    public const float HumanRadius = 3686.4f;

    /// <summary>The sprite names of the map's marks (“h_*”).</summary>
    public static IReadOnlyList<string> HilightSprites { get; } =
    [
        "h_player", "h_guard", "h_camera", "h_computer", "h_cabinet",
        "h_mine", "h_0", "h_1", "h_2", "h_3",
        "h_4", "h_5", "h_6", "h_7", "h_8",
        "h_9", "h_sentrygun", "h_scamera1", "h_scamera2", "h_b",
    ];

    /// <summary>The map's six mark colours.</summary>
    public static IReadOnlyList<(float R, float G, float B)> Colours { get; } =
    [
        ( 255f,   0f,   0f), // bright red
        ( 255f, 255f,   0f), // bright yellow
        (   0f, 200f,   0f), // dark green
        (  64f, 255f,  64f), // bright green
        (   0f,   0f, 255f), // blue
        ( 102f, 153f, 255f), // people colour
    ];

    /// <summary>The closed outline of a unit box, corner by corner.</summary>
    public static IReadOnlyList<(float X, float Y)> BoxOutline { get; } =
    [
        (-1f, -1f),
        ( 1f, -1f),
        ( 1f,  1f),
        (-1f,  1f),
        (-1f, -1f),
    ];
}
