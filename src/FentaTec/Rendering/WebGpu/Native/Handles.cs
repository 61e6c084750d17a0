/*
 * Wraps each kind of native WebGPU object pointer in its own read-only, pointer-sized record
 * struct, so handles of different kinds cannot be mixed up at compile time yet still pass straight
 * to native calls. Each wrapper offers a Null value and an IsValid check that only tests whether
 * the handle is nonzero.
 */
namespace FentaTec.Rendering.WebGpu.Native;

public readonly record struct WGPUQueue(nint Handle)
{
   /// <summary>
   /// default gives Handle 0, so Null.IsValid is false, and record equality makes Null equal to any
   /// zero-handle value of the same type.
   /// </summary>
   public static WGPUQueue Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPURenderBundle(nint Handle)
{
   public static WGPURenderBundle Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPURenderBundleEncoder(nint Handle)
{
   public static WGPURenderBundleEncoder Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPURenderPassEncoder(nint Handle)
{
   public static WGPURenderPassEncoder Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPURenderPipeline(nint Handle)
{
   public static WGPURenderPipeline Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPUSampler(nint Handle)
{
   public static WGPUSampler Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPUShaderModule(nint Handle)
{
   public static WGPUShaderModule Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPUSurface(nint Handle)
{
   public static WGPUSurface Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPUTexture(nint Handle)
{
   public static WGPUTexture Null => default;

   public bool IsValid => Handle != 0;
}

public readonly record struct WGPUTextureView(nint Handle)
{
   public static WGPUTextureView Null => default;

   public bool IsValid => Handle != 0;
}
