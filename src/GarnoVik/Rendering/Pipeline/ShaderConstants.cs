using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// Matches a pipeline's constants to the specialization constants a shader declares.
/// </summary>
/// <remarks>
/// <para>
/// A constant the shader does not declare is dropped rather than passed through, so the backends
/// are left nothing to decide.
/// </para>
/// </remarks>
public static class ShaderConstants
{
    /// <summary>
    /// The constants a shader declared out of <paramref name="constants"/>.
    /// </summary>
    public static IReadOnlyDictionary<int, RhiConstant> Declared(
        ShaderReflection reflection,
        IReadOnlyDictionary<int, RhiConstant> constants)
    {
        ArgumentNullException.ThrowIfNull(reflection);
        ArgumentNullException.ThrowIfNull(constants);

        // The declared ids go into a set so that each supplied constant is checked in constant
        // time.
        var declared = new HashSet<int>();
        foreach (var constant in reflection.SpecializationConstants)
            declared.Add(constant.Id);

        var result = new Dictionary<int, RhiConstant>();
        // A supplied id the shader does not declare is dropped without error. A declared id with
        // no supplied value is simply absent, and a shader declaring nothing yields an empty
        // result.
        foreach (var (id, value) in constants)
            if (declared.Contains(id))
                result[id] = value;

        return result;
    }
}
