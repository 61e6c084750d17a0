namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Coarse surface classes shown by <see cref="IMissionImpactView.Draw"/>;
/// chosen at the presentation layer from the struck geometry's resource name.
/// </summary>
public enum ImpactSurfaceKind
{
    /// <summary>
    /// The class is chosen from the struck geometry's resource name, not from material data.
    /// </summary>
    Stone,
    Metal,
    Dirt,
    Wood,
    Flesh,
}
