namespace FentaTec.Shaders;

/// <summary>
/// The pipeline stage of an entry point. <see cref="ShaderCatalog.StageName"/> gives each its name
/// in the resource file names, so a new member needs a name there too.
/// </summary>
public enum ShaderStage
{
    Vertex,
    Fragment,
    Compute,
}
