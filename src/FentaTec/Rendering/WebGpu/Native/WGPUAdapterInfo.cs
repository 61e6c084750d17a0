/*
 * Holds what the native library reports about an adapter; fields are laid out in declaration
 * order, which must match the native struct.
 */
namespace FentaTec.Rendering.WebGpu.Native;

public struct WGPUAdapterInfo
{
   public unsafe WGPUChainedStruct* nextInChain;
   public WGPUStringView vendor;
   public WGPUStringView architecture;
   public WGPUStringView device;
   public WGPUStringView description;
   public WGPUBackendType backendType;
   public WGPUAdapterType adapterType;
   public uint vendorID;
   public uint deviceID;
   public uint subgroupMinSize;
   public uint subgroupMaxSize;
}
