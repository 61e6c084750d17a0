namespace FentaTec.Rendering;

/// <summary>The scene pass whose attachments are bound.</summary>
public enum ScenePass
{
    /// <summary>
    /// None means no scene attachments are bound.
    /// </summary>
    None = 0,
    Geometry = 1,
    Forward = 2,
    GlassLayer = 3,
    Shadow = 4,
    Card = 5,
}
