using System.Text;
using System.Text.RegularExpressions;
using Silk.NET.OpenGL;
using FentaTec.Shaders;
using FentaTec.Shaders.Glsl;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// Shader-stage compilation and program linking.
/// </summary>
/// <remarks>
/// <para>
/// <b>Specialisation.</b> GLSL has no sanctioned mechanism for link-time specialisation short of
/// <c>GL_ARB_gl_spirv</c>. So a stage's <c>constant_id</c> constants are written into its source as
/// <c>#define SPIRV_CROSS_CONSTANT_ID_n</c>, which SPIRV-Cross guards every generated constant with, and the stage is
/// compiled afresh for each specialisation.
/// </para>
/// <para>
/// Every stage of a pipeline is specialised with the same constants: a stage with no matching guard is left as it is,
/// so its spelled defaults stay in place &#x2014; which is what an unspecialised link does.
/// </para>
/// <para>
/// The replacement is spelled after the default as written, not after the constant's bits: a bool's default is
/// <c>true</c>/<c>false</c>, a <c>u32</c>'s is <c>1u</c>. Substituting <c>1.0f</c> in place of <c>true</c> or <c>1u</c>
/// is a GLSL type error, which is why the spelling has to follow the declared type and not the bits.
/// </para>
/// </remarks>
internal static class GlProgram
{
    /// <summary>A linked program and the two uniform locations the base-vertex and base-instance stubs need, resolved once at link.</summary>
    public readonly record struct Linked(uint Name, int BaseVertex, int BaseInstance);

    public static Linked Build(
        GL gl,
        GlShaderModule module,
        IReadOnlyList<(ShaderStage Stage, IReadOnlyDictionary<int, RhiConstant>? Constants)> stages,
        string label)
    {
        // Failure at any step deletes the program in the catch; the shaders compiled so far are
        // always detached and deleted in the finally.
        var program = gl.CreateProgram();
        var attached = new List<uint>();
        try
        {
            foreach ((ShaderStage stage, IReadOnlyDictionary<int, RhiConstant>? constants) in stages)
            {
                var source = Specialise(GlslCatalog.Get(module.Module, module.Variant, stage), constants);
                var shader = gl.CreateShader(stage switch
                {
                    ShaderStage.Vertex => ShaderType.VertexShader,
                    ShaderStage.Fragment => ShaderType.FragmentShader,
                    _ => ShaderType.ComputeShader,
                });
                gl.ShaderSource(shader, source);
                gl.CompileShader(shader);
                gl.GetShader(shader, ShaderParameterName.CompileStatus, out var compiled);
                if (compiled == 0)
                {
                    var log = gl.GetShaderInfoLog(shader);
                    // A shader that failed to compile is never added to the attached list, so it
                    // is deleted here and not again in the finally.
                    gl.DeleteShader(shader);
                    throw new InvalidOperationException(
                        $"The {stage} stage of {module.Module} ({module.Variant.Name}) for '{label}' did not compile: {log.Trim()}");
                }
                gl.AttachShader(program, shader);
                attached.Add(shader);
            }

            gl.LinkProgram(program);
            gl.GetProgram(program, ProgramPropertyARB.LinkStatus, out var linked);
            if (linked == 0)
            {
                throw new InvalidOperationException(
                    $"{module.Module} ({module.Variant.Name}) for '{label}' did not link: {gl.GetProgramInfoLog(program).Trim()}");
            }
        }
        catch
        {
            gl.DeleteProgram(program);
            throw;
        }
        finally
        {
            // Once linked, the program keeps its code, so detaching and deleting the shader
            // objects after a successful link loses nothing.
            foreach (var shader in attached)
            {
                gl.DetachShader(program, shader);
                gl.DeleteShader(shader);
            }
        }

        // A uniform missing from the program gives -1 for that location.
        return new Linked(
            program,
            gl.GetUniformLocation(program, "SPIRV_Cross_BaseVertex"),
            gl.GetUniformLocation(program, "SPIRV_Cross_BaseInstance"));
    }

    /// <summary>Inserts the constants after the stage's <c>#version</c> line; a call with none returns the source unchanged.</summary>
    internal static string Specialise(string source, IReadOnlyDictionary<int, RhiConstant>? constants)
    {
        if (constants == null || constants.Count == 0)
        {
            return source;
        }
        var defines = new StringBuilder();
        // Sorted by id so the same constants always produce the same source text, whatever the
        // dictionary's order.
        foreach ((int id, var value) in constants.OrderBy(c => c.Key))
        {
            Match at = DefaultOf(id).Match(source);
            // An id with no guard in this stage is skipped, which leaves that stage's default in
            // place.
            if (at.Success)
            {
                defines.Append("#define SPIRV_CROSS_CONSTANT_ID_").Append(id.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                   .Append(Spell(value, at.Groups["value"].Value)).Append('\n');
            }
        }
        if (defines.Length == 0)
        {
            return source;
        }
        // The defines go right after the first line, the #version, since GLSL allows nothing
        // before it; with no newline IndexOf gives -1 and the defines go at the very start.
        var guarded = source.IndexOf('\n', StringComparison.Ordinal) + 1;
        return source[..guarded] + defines + source[guarded..];
    }

    /// <summary>Spells a constant as the GLSL its declared type requires &#x2014; the bits are the payload, not the declaration.</summary>
    private static string Spell(RhiConstant value, string spelledDefault)
    {
        var declared = spelledDefault.Trim();
        // A bool keeps its spelling: any nonzero number is true.
        if (declared is "true" or "false")
        {
            return value.Number != 0 ? "true" : "false";
        }
        if (declared.EndsWith('u'))
        {
            // For an unsigned default, an unsigned constant is written as its number and any other
            // kind as its raw bits, with the u suffix added.
            return (value.Kind == RhiConstantKind.UInt ? (uint)value.Number : value.Bits).ToString(System.Globalization.CultureInfo.InvariantCulture) + "u";
        }
        // A decimal point or exponent in the default marks a float; a hex default with an e would
        // match here too.
        if (declared.Contains('.', StringComparison.Ordinal) || declared.Contains('e', StringComparison.OrdinalIgnoreCase))
        {
            // A float constant is written as its number and any other kind's bits are read as a
            // float.
            var real = value.Kind == RhiConstantKind.Float ? (float)value.Number : BitConverter.UInt32BitsToSingle(value.Bits);
            var text = real.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // Round-trip formatting can drop the point, 2 for 2.0f, and GLSL would read that as an
            // int, so ".0" is appended.
            return text.Contains('.', StringComparison.Ordinal) || text.Contains('E', StringComparison.Ordinal) ? text : text + ".0";
        }
        // Anything else is an int: an unsigned constant's number is cast with unchecked wrap, and
        // any other kind gives its bits.
        var integer = value.Kind == RhiConstantKind.UInt ? (int)(uint)value.Number : (int)value.Bits;
        return integer.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One constant's spelled default &#x2014; SPIRV-Cross emits the value on the same line &#x2014; so an override is an
    /// exact replacement of that line's value, and the value on the line says how it has to be spelled.
    /// </summary>
    private static Regex DefaultOf(int id) => new(
        "#define SPIRV_CROSS_CONSTANT_ID_" + id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (?<value>[^\\n]+)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
}
