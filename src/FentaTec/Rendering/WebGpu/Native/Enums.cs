/*
 * Integer-backed enumerations whose values must match the native WebGPU numbers for adapter kind,
 * sampler address mode and graphics backend.
 */
namespace FentaTec.Rendering.WebGpu.Native;

public enum WGPUAdapterType : int
{
   DiscreteGPU = 1,
   IntegratedGPU = 2,
   CPU = 3,
   Unknown = 4,
}

public enum WGPUAddressMode : int
{
   Undefined = 0,
   ClampToEdge = 1,
   Repeat = 2,
   MirrorRepeat = 3,
}

public enum WGPUBackendType : int
{
   Undefined = 0,
   Null = 1,
   WebGPU = 2,
   D3D11 = 3,
   D3D12 = 4,
   Metal = 5,
   Vulkan = 6,
   OpenGL = 7,
   OpenGLES = 8,
}
