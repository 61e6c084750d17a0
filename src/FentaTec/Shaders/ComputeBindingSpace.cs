namespace FentaTec.Shaders;

/// <summary>
/// The binding layout of a compiled compute shader.
///
/// <para>
/// WebGPU gives every binding of a bind group its own number, while in Vulkan and D3D–12 the bindings are separated by type:
/// there resource 5 and sampler 5 may exist side by side.
/// The compiler maps every kind of resource into its own range so that both forms are collision-free:
/// </para>
///
/// <code>
/// image    image[i]    i ∈ [ 0,16)
/// buffer   buffer[i]   i ∈ [16,32)
/// texture  texture[i]  i ∈ [32,48)
/// scene    §A          48
/// globals  cbuf        49
/// sampler  sampler[i]  i ∈ [64,80)
/// </code>
/// </summary>
public static class ComputeBindingSpace
{
    /// <summary>
    /// The number of bindings per resource kind, also the base of the other layouts.
    /// </summary>
    public const int SlotsPerKind = 16;

    /// <summary>
    /// Each base is a multiple of SlotsPerKind, so every kind owns a separate range of 16 numbers.
    /// For example, buffer[3] is binding 16 + 3 = 19.
    /// </summary>
    public const int ImageBase = 0;
    public const int BufferBase = SlotsPerKind;
    public const int TextureBase = 2 * SlotsPerKind;

    /// <summary>
    /// The scene binding.
    /// </summary>
    public const int SceneBinding = 3 * SlotsPerKind;

    /// <summary>
    /// The 'globals' constant buffer.
    /// </summary>
    public const int GlobalsBinding = 3 * SlotsPerKind + 1;

    /// <summary>
    /// Samplers start at 64, so 50–63 stay unassigned after scene (48) and globals (49).
    /// </summary>
    public const int SamplerBase = 4 * SlotsPerKind;

    /// <summary>
    /// Gives the index within a binding's kind: 19 and 67 both give 3. Scene (48) and globals (49)
    /// give 0 and 1.
    /// </summary>
    public static int SlotOf(int binding) => binding % SlotsPerKind;
}
