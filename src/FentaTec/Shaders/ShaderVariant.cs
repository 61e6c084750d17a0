namespace FentaTec.Shaders;

/// <summary>
/// Which compiled body of a module to use, named as in <c>ShaderModules.json</c>: <c>default</c>,
/// <c>software</c>/<c>rayquery</c>, <c>traced</c>, <c>pixel</c> …
/// </summary>
/// <remarks>
/// The zero value carries no name and, like an empty name, selects the <c>default</c> variant, so a
/// descriptor that leaves the variant out gets the default one.
/// </remarks>
/// <param name="Name">The variant's name in the manifest and in the generated resource names.</param>
public readonly record struct ShaderVariant(string Name)
{
    /// <summary>The variant every module has, named <c>default</c>.</summary>
    public static ShaderVariant Default { get; } = new("default");

    /// <summary>No variant named: the zero value, which the catalog reads as the default variant.</summary>
    public static ShaderVariant None => default;
}
