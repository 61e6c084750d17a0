/*
 * Native bind group descriptor; entries points to entryCount contiguous entries, with fields in
 * native order.
 */
namespace FentaTec.Rendering.WebGpu.Native;

public struct WGPUBindGroupDescriptor
{
   public unsafe WGPUChainedStruct* nextInChain;
   public WGPUStringView label;
   public WGPUBindGroupLayout layout;
   public nuint entryCount;
   public unsafe WGPUBindGroupEntry* entries;
}
