namespace FentaTec.Rendering;

/// <summary>
/// Required substrate for the renderer's shader-owned GPU pipeline.
/// Every shipping backend implements working compute dispatches,
/// storage buffers, image load/store, and resource barriers; there is no
/// "supported but inert" mode.
/// </summary>
public interface IComputeDevice
{
    /// <summary>
    /// Compiles a compute shader for <i>this backend's</i> native form, from the one portable
    /// GLSL compute source the shader toolchain validated.
    /// </summary>
    ComputeShaderHandle CreateComputeShader(
        FentaTec.Shaders.ShaderModuleId shaderModule,
        FentaTec.Shaders.ShaderVariant variant,
        string name);

    /// <summary>
    /// Destroying a handle twice or using it after destruction is not covered by this contract.
    /// </summary>
    void DestroyComputeShader(ComputeShaderHandle shader);

    /// <summary>A device-local storage buffer, initially undefined.</summary>
    /// <remarks>
    /// Size only, no content, and safe to call from a worker thread - it records the description,
    /// and the owner allocates the GPU resource before the first frame that binds it.
    /// </remarks>
    StorageBufferHandle CreateStorageBuffer(int sizeInBytes, string name);

    /// <summary>
    /// Data is copied as raw unmanaged elements; the buffer must be large enough for the span.
    /// </summary>
    void UpdateStorageBuffer<T>(StorageBufferHandle buffer, ReadOnlySpan<T> data) where T : unmanaged;
    /// <summary>
    /// elementOffset counts elements of T, not bytes.
    /// </summary>
    void UpdateStorageBuffer<T>(StorageBufferHandle buffer, int elementOffset, ReadOnlySpan<T> data) where T : unmanaged;
    /// <summary>
    /// Reading back requires the producing dispatch to be followed by a matching MemoryBarrier
    /// first.
    /// </summary>
    void ReadStorageBuffer<T>(StorageBufferHandle buffer, Span<T> destination) where T : unmanaged;
    void DestroyStorageBuffer(StorageBufferHandle buffer);

    /// <summary>
    /// Binding lasts for the next dispatch; the level selects a mip.
    /// </summary>
    void BindImage(int slot, TextureHandle texture, ImageAccess access, int level = 0);

    /// <summary>
    /// Group counts, not thread counts; the shader's local size multiplies them.
    /// </summary>
    void Dispatch(ComputeShaderHandle shader, int groupsX, int groupsY = 1, int groupsZ = 1);

    /// <summary>Dispatch sizing read from a GPU buffer (the world-mesh work queue).</summary>
    void DispatchIndirect(ComputeShaderHandle shader, StorageBufferHandle arguments, int offsetInBytes = 0);

    /// <summary>
    /// Inserts an explicit memory barrier between producer dispatches/draws and
    /// consumer dispatches/reads of the given resource kinds.
    /// </summary>
    void MemoryBarrier(MemoryBarrierScope scope);

    /// <summary>
    /// Uniforms are looked up by name per shader; a name missing from the shader has
    /// backend-defined results.
    /// </summary>
    void SetComputeUniform(ComputeShaderHandle shader, string name, float value);
    void SetComputeUniform(ComputeShaderHandle shader, string name, int value);
    void SetComputeUniform(ComputeShaderHandle shader, string name, in FentaTec.Core.Numerics.Vector3f value);
    void SetComputeUniform(ComputeShaderHandle shader, string name, float x, float y, float z, float w);
}
