namespace GarnoVik.Rendering.Pipeline;

using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;
using GarnoVik.Core.Graphics;
using GarnoVik.Rendering.Pipeline.Textures;
using System.Buffers.Binary;
using GarnoVik.Rendering.Rhi.D3D12;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Temporal;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Lod;
using GarnoVik.Rendering.Scene;
using GarnoVik.Core.Resources;
using GarnoVik.Rendering.Masks;

public sealed partial class GraphicsDevice
{
    /// <summary>Whether 2D elements are drawn into the interface layer instead of the scene image.</summary>
    private bool DrawsIntoLayer => _layered;

    /// <summary>Where 2D drawing goes: the HUD layer, the interface layer, or the frame target.</summary>
    private IRhiTextureView FrameDrawTarget =>
        _hudActive && _hudLayer != null ? _hudLayer.View
        : _layered && _interfaceLayer != null ? _interfaceLayer.View
        : _frame.Target;

    /// <summary>Colour, DLSS and the frame generator read the scene; under the layered model that is the display image.</summary>
    private IRhiTexture FrameColourSource => _layered && _display != null ? _display : _frame.Target.Texture;

    /// <summary>
    /// Layering is wanted either by the cvar or because frame generation asks for it.
    /// </summary>
    private bool WantsLayer => ReconstructionCVars.InterfaceLayer.Value || FrameGenerationWantsLayer;

    /// <summary>
    /// The display image: the scene without the interface, or null when layering is off.
    /// </summary>
    internal IRhiTexture? HudlessColour => _layered ? _display : null;

    /// <summary>The interface image composed over the scene, or null when layering is off.</summary>
    internal IRhiTexture? InterfaceLayer => _layered ? _interfaceLayer : null;

    /// <summary>
    /// Redirects the frame into the display and interface images, creating or resizing them as
    /// needed. Returns null when layering is off.
    /// </summary>
    private (IRhiTextureView Output, DeferredResolve Resolve)? BeginLayeredResolve()
    {
        // Without a scene resolve, layering stays off even when wanted. _layered is cleared so
        // draw routing falls back to the frame target.
        if (!WantsLayer || _sceneResolve == null)
        {
            _layered = false;
            return null;
        }

        // A zero-sized mode still yields a 1x1 image rather than an empty descriptor.
        int width = Math.Max(1, CurrentMode.Width);
        int height = Math.Max(1, CurrentMode.Height);
        if (_display == null || _display.Width != width || _display.Height != height)
        {
            if (_display != null)
            {
                // An image of the wrong size is handed to _retired, not disposed here.
                _retired.Retire(_display);
            }
            // The display image is 16-bit float and copyable. The interface image uses the present
            // format.
            _display = _device.CreateTexture(new RhiTextureDescriptor(
                width, height, RhiTextureFormat.R16G16B16A16Float,
                RhiTextureUsage.CopySource | RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled, label: "frame.display"));
        }

        if (_interfaceLayer == null || _interfaceLayer.Width != width || _interfaceLayer.Height != height)
        {
            if (_interfaceLayer != null)
            {
                _retired.Retire(_interfaceLayer);
            }
            _interfaceLayer = _device.CreateTexture(new RhiTextureDescriptor(
                width, height, PresentFormat, RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled, label: "frame.interface"));
        }

        // Kept until teardown rather than released when the layers are switched off.
        _displayResolve ??= new DeferredResolve(_device, RhiTextureFormat.R16G16B16A16Float);
        // These flags hold for one frame only. EndLayers clears them, so this must run every frame
        // that layers.
        _layered = true;
        _layerClearPending = true;
        _sprites.DrawsIntoLayer = true;
        return (_display.View, _displayResolve);
    }

    /// <summary>
    /// Fullscreen pass sampling the display and interface into the presentation image.
    /// </summary>
    private void ComposeLayers()
    {
        // Nothing is composed unless BeginLayeredResolve switched layering on this frame.
        if (!_layered || _display == null || _interfaceLayer == null)
        {
            return;
        }

        // A pending layer clear still needs its pass before composing.
        if (_layerClearPending)
        {
            // A pending clear is flushed by opening a pass on the layer before that pass is
            // closed.
            Pass();
        }

        // Any open pass is closed before this render pass begins on the same encoder.
        ClosePass();
        // The compose pipeline, layout and bindings are built once, on first compose, and kept
        // until DisposeLayers.
        if (_compose == null)
        {
            ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.PostCompose);
            _composeLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
                ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment), "compose"));
            // Specialisation constant 65 is 1 when the present format is sRGB and 0 otherwise.
            _compose = new FullscreenPipeline(
                _device, ShaderModuleId.PostCompose, _composeLayout, PresentFormat,
                constants: new Dictionary<int, RhiConstant>
                {
                    [65] = RhiConstant.Of(PresentFormat.IsSrgb() ? 1 : 0),
                });
            _composeBindings = new ShaderBindings(_device, reflection, [_composeLayout],
                RhiShaderStages.Fragment, "compose");
        }

        _composeBindings!.Bind("uDisplay", _display.View);
        _composeBindings.Bind("uInterface", _interfaceLayer.View);
        // The frame target is cleared to transparent, then fully covered by the fullscreen draw of
        // display and interface.
        IRhiCommandEncoder encoder = Encoder();
        using IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            new[] { new RhiColorAttachment(_frame.Target, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent) },
            null, _profiler.Time(RenderStage.PostProcess, "compose"), null, "compose"));
        pass.SetViewport(0f, 0f, CurrentMode.Width, CurrentMode.Height);
        pass.SetScissor(0, 0, CurrentMode.Width, CurrentMode.Height);
        _compose.Draw(pass, _composeBindings.GroupFor(0));
        pass.EndPass();
        // Later 2D drawing goes back to the frame target until the next BeginLayeredResolve.
        EndLayers();
    }

    /// <summary>Routes the presentation image back to the scene.</summary>
    private void EndLayers()
    {
        _hudActive = false;
        _hudClearPending = false;
        _layered = false;
        _layerClearPending = false;
        _sprites.DrawsIntoLayer = false;
    }

    /// <summary>
    /// Releases the layered path's own resources.
    /// </summary>
    private void DisposeLayers()
    {
        // Bindings and the pipeline are disposed before the layout they were created from.
        _composeBindings?.Dispose();
        _compose?.Dispose();
        _composeLayout?.Dispose();
        _displayResolve?.Dispose();
        _display?.Dispose();
        _interfaceLayer?.Dispose();
        DisposeHudLayer();
        DisposeGlint();
    }

    public void SetPostPasses(IReadOnlyList<PostPassModule> passes)
    {
        ArgumentNullException.ThrowIfNull(passes);
        ThrowIfDisposed();
        // Passes whose Stage is neither Scene nor Display are dropped.
        PostPassModule[] scene = passes.Where(p => p.Stage == PostPassStage.Scene).ToArray();
        PostPassModule[] display = passes.Where(p => p.Stage == PostPassStage.Display).ToArray();
        // A chain is created only once a pass for it has been submitted.
        if (scene.Length != 0 || _modPasses != null)
        {
            // Once created, a chain is kept. A later empty submission reaches it as Set with an
            // empty array instead of disposing it.
            _modPasses ??= new ModPostChain(_device, 2, _retired,
                _logger ?? NullLogger.Instance, "mods");
            _modPasses.Set(scene);
        }

        if (display.Length != 0 || _modDisplayPasses != null)
        {
            _modDisplayPasses ??= new ModPostChain(_device, 2, _retired,
                _logger ?? NullLogger.Instance, "mods.display");
            _modDisplayPasses.Set(display);
        }
    }

    public void SetPostPassValues(string name, ReadOnlySpan<float> values)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Values go to both chains. A pass name missing from one chain is left to that chain.
        _modPasses?.SetValues(name, values);
        _modDisplayPasses?.SetValues(name, values);
    }

    /// <summary>
    /// Whether mod post passes run under the current debug view.
    /// </summary>
    private bool ModPassesShow => _debugView is DebugView.None or DebugView.Velocity or DebugView.VelocityDepth;
}
