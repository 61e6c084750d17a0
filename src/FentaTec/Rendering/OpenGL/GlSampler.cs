/*
 * Creates a GL sampler object on the render thread and sets it up once from the descriptor. It
 * sets the filter, wrap and LOD state, plus anisotropy and depth comparison when they apply.
 * Release clears the sampler from the device's tracked state before deleting it.
 */
using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed class GlSampler : GlObject, IRhiSampler
{
    public GlSampler(GlRhiDevice device, RhiSamplerDescriptor descriptor) : base(device, descriptor.Label)
    {
        device.Thread.Run(() =>
        {
            GL gl = device.Gl;
            Name = gl.GenSampler();
            gl.SamplerParameter(Name, GLEnum.TextureMinFilter, (int)GlTranslation.MinFilter(descriptor.MinFilter,
                descriptor.MipFilter));
            gl.SamplerParameter(Name, GLEnum.TextureMagFilter, (int)GlTranslation.MagFilter(descriptor.MagFilter));
            gl.SamplerParameter(Name, GLEnum.TextureWrapS, (int)GlTranslation.Address(descriptor.AddressU));
            gl.SamplerParameter(Name, GLEnum.TextureWrapT, (int)GlTranslation.Address(descriptor.AddressV));
            gl.SamplerParameter(Name, GLEnum.TextureWrapR, (int)GlTranslation.Address(descriptor.AddressW));
            gl.SamplerParameter(Name, GLEnum.TextureMinLod, descriptor.LodMin);
            gl.SamplerParameter(Name, GLEnum.TextureMaxLod, descriptor.LodMax);
            gl.SamplerParameter(Name, GLEnum.TextureLodBias, descriptor.MipLodBias);
            // Anisotropy is set only if the device supports it and more than 1 is asked for. It is
            // clamped to the device maximum, so 16 requested on a device with a maximum of 8 gives
            // 8.
            if (device.Caps.Anisotropy && descriptor.MaxAnisotropy > 1)
                gl.SamplerParameter(Name, GLEnum.TextureMaxAnisotropy,
                    Math.Min((float)descriptor.MaxAnisotropy, device.Caps.MaxAnisotropy));
            // With no compare function, the compare mode stays at GL's default of no comparison.
            if (descriptor.Compare is { } compare)
            {
                gl.SamplerParameter(Name, GLEnum.TextureCompareMode, (int)GLEnum.CompareRefToTexture);
                gl.SamplerParameter(Name, GLEnum.TextureCompareFunc, (int)GlTranslation.Compare(compare));
            }

            device.Label(GLEnum.Sampler, Name, Label);
        });
    }

    public uint Name { get; private set; }

    protected override void Release(GL gl)
    {
        // The sampler is forgotten first, because GL can hand out the same name again after the
        // delete.
        Device.State.ForgetSampler(Name);
        gl.DeleteSampler(Name);
    }
}
