using System.Text.Json.Serialization;

namespace FentaTec.Shaders;

/// <summary>The built modules and what a variant packs into them: <c>ShaderModules.json</c>.</summary>
public sealed record ShaderManifest(string SlangVersion, IReadOnlyList<ShaderModuleEntry> Modules, string DxcVersion = "")
{
    /// <summary>The manifest file name, in both a module directory and the embedded stream.</summary>
    public const string FileName = "ShaderModules.json";

    public string SlangVersion { get; init; } = SlangVersion;

    public IReadOnlyList<ShaderModuleEntry> Modules { get; init; } = Modules;

    /// <summary>
    /// Defaults to empty when the parameter is omitted.
    /// </summary>
    public string DxcVersion { get; init; } = DxcVersion;

    /// <summary>The manifest's logical name when embedded in an assembly.</summary>
    [JsonIgnore]
    public static string ResourceName => "FentaTec.Shaders." + FileName;

    /// <summary>
    /// The release a Slang version builds in, the part every archive that shares the toolchain
    /// has in common: <c>13.2</c> of both <c>13.2</c> and <c>13.2-e97f2cb36d</c>.
    /// </summary>
    public static string ReleaseOf(string version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Only the first dash splits: "13.2-e97f2cb36d" gives "13.2", and a version without a dash
        // is kept whole.
        int dash = version.IndexOf('-', StringComparison.Ordinal);
        // Trimmed after cutting, so "13.2 -abc" and " 13.2" both compare as "13.2".
        return (dash < 0 ? version : version[..dash]).Trim();
    }

    /// <summary>Whether a module of this toolchain loads in <paramref name="version"/>'s runtime.</summary>
    public bool Accepts(string version) => string.Equals(ReleaseOf(version), ReleaseOf(SlangVersion), StringComparison.Ordinal);

    /// <summary>The entry for <paramref name="id"/>, or an exception if the builder left it out.</summary>
    public ShaderModuleEntry Module(ShaderModuleId id)
    {
        // First match wins; a later entry with the same id is never returned, and every External
        // entry resolves to the first one.
        foreach (ShaderModuleEntry module in Modules)
            if (module.Id == id)
                return module;
        // Throws instead of returning null because a built-in module absent from the manifest
        // means the build is incomplete.
        throw new InvalidOperationException($"{FileName} does not list the shader module {id}.");
    }
}
