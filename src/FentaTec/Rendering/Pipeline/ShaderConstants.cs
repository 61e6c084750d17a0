/*
 * Filters a pass's specialization-constant values down to those whose ids the shader's reflection
 * declares, keeping each value under its original id. It is a single static method with no shared
 * state.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

/// <summary>
/// The specialization constants a pass's values may name, read from what its
/// programs declare.
/// </summary>
/// <remarks>
/// A value that names a constant the shader does not declare is one a backend
/// rejects. Dropping it is safe rather than lossy: a constant the shader does not
/// declare has no effect for it to have, and a pass declares its constants in a
/// table shared by every stage, where only some of them are live.
/// </remarks>
public static class ShaderConstants
{
    /// <summary>
    /// The values the pass declares that the shader also declares, under the
    /// ids it declared them by.
    /// </summary>
    public static IReadOnlyDictionary<int, RhiConstant> Declared(
        ShaderReflection reflection,
        IReadOnlyDictionary<int, RhiConstant> constants)
    {
        ArgumentNullException.ThrowIfNull(reflection);
        ArgumentNullException.ThrowIfNull(constants);

        // A set of declared ids turns each later lookup into a membership test; a repeated id in
        // the reflection collapses to one entry.
        HashSet<int> declared = new();
        foreach (var specialization in reflection.SpecializationConstants)
        {
            declared.Add(specialization.Id);
        }

        Dictionary<int, RhiConstant> result = new();
        // Any pass value whose id the shader lacks is dropped, and the input dictionary is left
        // untouched. For example, declared ids {0, 2} and pass ids {0, 1, 2} give {0, 2}; a shader
        // that declares none gives an empty result.
        foreach (var (id, constant) in constants)
        {
            if (declared.Contains(id)) result[id] = constant;
        }

        return result;
    }
}
