namespace FentaTec.Presentation;

/// <summary>One vertex of the overhead map: position, texture coordinates and weight.</summary>
public readonly record struct OverheadVertex(
    double X,
    double Y,
    double Z,
    float U,
    float V,
    float Weight);
