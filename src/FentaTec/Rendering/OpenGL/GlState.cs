using FentaTec.Rendering.Rhi;
using Silk.NET.OpenGL;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// A mirror of what the driver holds bound on the OpenGL thread. The binds go through here, so a bind
/// that names what is already bound returns without making the call at all.
/// </summary>
internal sealed class GlState
{
    private readonly (uint name, GLEnum target)[] _textures;
    private readonly uint[] _samplers;
    private readonly (uint name, long offset, long size)[] _uniforms;
    private readonly (uint name, long offset, long size)[] _storage;
    private readonly (uint name, GLEnum access, GLEnum format, bool layered)[] _images;
    private readonly (uint name, long offset, int stride)[] _vertexBuffers;
    private GL _gl;
    private uint _elementBuffer;
    private uint _program;
    private uint _vertexArray;
    private GlRasterState? _raster;
    private bool _depthReadOnly;
    private int _activeUnit;

    public GlState(GL gl, int textureUnits, int imageUnits, int bufferUnits)
    {
        _gl = gl;
        _textures = new ValueTuple<uint, GLEnum>[textureUnits];
        _samplers = new uint[textureUnits];
        _uniforms = new ValueTuple<uint, long, long>[bufferUnits];
        _storage = new ValueTuple<uint, long, long>[bufferUnits];
        _images = new ValueTuple<uint, GLEnum, GLEnum, bool>[imageUnits];
        _vertexBuffers = NoVertexBuffers();
        _elementBuffer = uint.MaxValue;
        _vertexArray = uint.MaxValue;
        _activeUnit = -1;
    }

    /// <summary>The vertex array this mirror holds as bound.</summary>
    public uint VertexArray => _vertexArray;

    public void UseProgram(uint program)
    {
        if (program != _program)
        {
            _program = program;
            _gl.UseProgram(program);
        }
    }

    /// <summary>
    /// Whether the call had to be made.
    /// </summary>
    public bool BindVertexArray(uint vertexArray)
    {
        // uint.MaxValue stands for "not known", so the first bind after construction or a forget
        // always reaches the driver, even for vertex array 0.
        if (vertexArray == _vertexArray)
        {
            return false;
        }

        _vertexArray = vertexArray;
        // The slots recorded belong to the old vertex array; they are forgotten before the bind so
        // later buffer binds are not skipped wrongly.
        ForgetVertexBuffers();
        _gl.BindVertexArray(vertexArray);
        return true;
    }

    /// <summary>
    /// A vertex array has been deleted. Its name is as good as free to be this object again, so the
    /// binding recorded for it may not be believed — and `uint.MaxValue` is no binding, which is the
    /// one value a bind here would then answer with no call at all.
    /// </summary>
    public void ForgetVertexArray()
    {
        _vertexArray = uint.MaxValue;
        ForgetVertexBuffers();
    }

    public void BindVertexBuffer(int slot, uint buffer, long offset, int stride)
    {
        // A slot outside the sixteen recorded is never cached, so every bind to it goes to the
        // driver.
        if ((uint)slot < (uint)_vertexBuffers.Length
            && _vertexBuffers[slot] == (buffer, offset, stride))
        {
            return;
        }

        if ((uint)slot < (uint)_vertexBuffers.Length)
        {
            _vertexBuffers[slot] = (buffer, offset, stride);
        }

        _gl.BindVertexBuffer((uint)slot, buffer, (nint)offset, (uint)stride);
    }

    public void BindElementBuffer(uint buffer)
    {
        if (buffer != _elementBuffer)
        {
            _elementBuffer = buffer;
            _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, buffer);
        }
    }

    public void BindTexture(int unit, GLEnum target, uint name)
    {
        if ((uint)unit >= (uint)_textures.Length || _textures[unit] == (name, target))
        {
            return;
        }

        // The unit is made active before either bind call, since glBindTexture acts on the active
        // unit.
        Active(unit);

        // A unit holds one texture per target; the texture on the old target is unbound so a unit
        // never keeps two textures bound at once.
        if (_textures[unit].name is not 0 && _textures[unit].target != target)
        {
            _gl.BindTexture(_textures[unit].target, 0);
        }

        _gl.BindTexture(target, name);
        _textures[unit] = (name, target);
    }

    public void BindSampler(int unit, uint sampler)
    {
        if ((uint)unit < (uint)_samplers.Length && _samplers[unit] != sampler)
        {
            _samplers[unit] = sampler;
            _gl.BindSampler((uint)unit, sampler);
        }
    }

    public void BindUniform(int unit, uint buffer, long offset, long size)
        => BindRange(_uniforms, GLEnum.UniformBuffer, unit, buffer, offset, size);

    public void BindStorage(int unit, uint buffer, long offset, long size)
        => BindRange(_storage, GLEnum.ShaderStorageBuffer, unit, buffer, offset, size);

    /// <summary>
    /// The view and the access are both part of what is recorded.
    /// </summary>
    public void BindImage(int unit, GlTextureView view, RhiStorageAccess access)
    {
        if ((uint)unit >= (uint)_images.Length)
        {
            return;
        }

        var target = GlTranslation.ImageAccess(access);
        // Format and layering are recorded along with the name and access, so binding the same
        // texture with a different view format is not skipped.
        var desired = (view.Name, target, view.Gl.Internal, view.Layered);
        if (_images[unit] == desired)
        {
            return;
        }

        _images[unit] = desired;
        _gl.BindImageTexture((uint)unit, view.Name, 0, view.Layered, 0, target, view.Gl.Internal);
    }

    /// <summary>
    /// A texture has been deleted. Its name is as good as free to be this texture again, so a
    /// binding recorded for it may not be believed.
    /// </summary>
    public void ForgetTexture(uint name)
    {
        for (var unit = 0; unit < _textures.Length; unit++)
        {
            if (_textures[unit].name == name)
            {
                _textures[unit] = default;
            }
        }

        for (var unit = 0; unit < _images.Length; unit++)
        {
            if (_images[unit].name == name)
            {
                _images[unit] = default;
            }
        }
    }

    /// <summary>A buffer has been deleted. Same argument as `ForgetTexture`.</summary>
    public void ForgetBuffer(uint name)
    {
        for (var unit = 0; unit < _uniforms.Length; unit++)
        {
            if (_uniforms[unit].name == name)
            {
                _uniforms[unit] = default;
            }

            if (_storage[unit].name == name)
            {
                _storage[unit] = default;
            }
        }

        for (var slot = 0; slot < _vertexBuffers.Length; slot++)
        {
            if (_vertexBuffers[slot].name == name)
            {
                // Vertex-buffer slots use uint.MaxValue as "unknown", unlike the other caches,
                // which reset to 0; a later bind of buffer 0 to this slot still reaches the
                // driver.
                _vertexBuffers[slot] = (uint.MaxValue, 0, 0);
            }
        }

        if (_elementBuffer == name)
        {
            _elementBuffer = uint.MaxValue;
        }
    }

    /// <summary>A sampler has been deleted. Same argument as `ForgetTexture`.</summary>
    public void ForgetSampler(uint name)
    {
        for (var unit = 0; unit < _samplers.Length; unit++)
        {
            if (_samplers[unit] == name)
            {
                _samplers[unit] = 0;
            }
        }
    }

    public void ForgetProgram(uint name)
    {
        if (_program == name)
        {
            // uint.MaxValue rather than 0 here, so a later UseProgram(0) is not taken as already
            // done.
            _program = uint.MaxValue;
        }
    }

    /// <summary>
    /// Forgets which texture unit is active, so that the first bind after it selects its unit again.
    /// </summary>
    public void ForgetActiveUnit()
    {
        _activeUnit = -1;
    }

    /// <summary>
    /// Applies a pipeline's raster state, changing only what differs from the state applied last.
    /// `DepthMask` here is the depth write with the read-only taken away, so a target that must not
    /// be written is not written.
    /// </summary>
    public void ApplyRaster(GlRasterState state, bool depthReadOnly)
    {
        // The state is compared by reference: an equal state in a different object applies again,
        // changing only the fields that differ.
        if (ReferenceEquals(state, _raster) && depthReadOnly == _depthReadOnly)
        {
            return;
        }

        var prev = _raster;
        _raster = state;
        _depthReadOnly = depthReadOnly;

        // With no previous state, every field is set, since nothing about the driver's state is
        // known.
        if (prev is null || prev.Cull != state.Cull)
        {
            if (state.Cull == RhiCullMode.None)
            {
                _gl.Disable(EnableCap.CullFace);
            }
            else
            {
                _gl.Enable(EnableCap.CullFace);
                _gl.CullFace(state.Cull == RhiCullMode.Front ? GLEnum.Front : GLEnum.Back);
            }
        }

        if (prev is null || prev.FrontFace != state.FrontFace)
        {
            _gl.FrontFace(state.FrontFace == RhiFrontFace.Clockwise
                ? FrontFaceDirection.CW
                : FrontFaceDirection.Ccw);
        }

        if (prev is null || prev.PrimitiveRestart != state.PrimitiveRestart)
        {
            Toggle(EnableCap.PrimitiveRestartFixedIndex, state.PrimitiveRestart);
        }

        if (prev is null || prev.DepthTest != state.DepthTest || prev.DepthCompare != state.DepthCompare)
        {
            Toggle(EnableCap.DepthTest, state.DepthTest);
            _gl.DepthFunc(state.DepthCompare);
        }

        // The depth mask, the polygon offset and the per-target blend and colour masks are set on
        // every apply, not only when changed.
        _gl.DepthMask(state.DepthWrite && !depthReadOnly);

        var bias = state.DepthBiasConstant != 0 || state.DepthBiasSlope != 0;
        Toggle(EnableCap.PolygonOffsetFill, bias);
        if (bias)
        {
            // PolygonOffset takes the factor first, then the units, so the slope comes before the
            // constant.
            _gl.PolygonOffset(state.DepthBiasSlope, state.DepthBiasConstant);
        }

        // Only the targets in this state are set; draw buffers beyond its length keep whatever
        // they had.
        for (var slot = 0; slot < state.Targets.Length; slot++)
        {
            var target = state.Targets[slot];
            var buffer = (uint)slot;
            if (target.Blend is { } b)
            {
                _gl.Enable(EnableCap.Blend, buffer);
                _gl.BlendFuncSeparate(
                    buffer,
                    GlTranslation.BlendFactor(b.Color.Source),
                    GlTranslation.BlendFactor(b.Color.Destination),
                    GlTranslation.BlendFactor(b.Alpha.Source),
                    GlTranslation.BlendFactor(b.Alpha.Destination));
                _gl.BlendEquationSeparate(
                    buffer,
                    GlTranslation.BlendOperation(b.Color.Operation),
                    GlTranslation.BlendOperation(b.Alpha.Operation));
            }
            else
            {
                _gl.Disable(EnableCap.Blend, buffer);
            }

            _gl.ColorMask(
                buffer,
                (target.Write & RhiColorWrite.Red) != 0,
                (target.Write & RhiColorWrite.Green) != 0,
                (target.Write & RhiColorWrite.Blue) != 0,
                (target.Write & RhiColorWrite.Alpha) != 0);
        }
    }

    /// <summary>
    /// `glClear` and `glClearBuffer` both mask against what `glColorMask` and `glDepthMask` say, so
    /// the masks are opened first, and the raster state is forgotten so that the next `ApplyRaster`
    /// sets it again.
    /// </summary>
    public void OpenMasksForClear()
    {
        _gl.ColorMask(true, true, true, true);
        _gl.DepthMask(true);
        // Only the raster record is dropped; the next ApplyRaster sets everything again, which
        // restores both masks.
        _raster = null;
    }

    /// <summary>Forget every bind, and unbind the program.</summary>
    public void ForgetAll()
    {
        System.Array.Clear(_textures);
        System.Array.Clear(_samplers);
        System.Array.Clear(_uniforms);
        System.Array.Clear(_storage);
        System.Array.Clear(_images);
        // _program is set to 0 to match the UseProgram(0) made at the end of this method.
        _program = 0;
        _vertexArray = uint.MaxValue;
        ForgetVertexBuffers();
        _raster = null;
        _activeUnit = -1;
        _gl.UseProgram(0);
    }

    private void BindRange(
        ValueTuple<uint, long, long>[] cache,
        GLEnum target,
        int unit,
        uint buffer,
        long offset,
        long size)
    {
        if ((uint)unit >= (uint)cache.Length || cache[unit] == (buffer, offset, size))
        {
            return;
        }

        cache[unit] = (buffer, offset, size);
        // An offset or size that is negative would wrap when cast to nint or nuint; callers pass
        // non-negative ranges.
        _gl.BindBufferRange(target, (uint)unit, buffer, (nint)offset, (nuint)size);
    }

    /// <summary>
    /// Binding a vertex array replaces every vertex-buffer slot and the element buffer with what it
    /// holds, so what the mirror recorded for the old one is forgotten with it.
    /// </summary>
    private void ForgetVertexBuffers()
    {
        _elementBuffer = uint.MaxValue;
        System.Array.Fill(
            _vertexBuffers,
            (uint.MaxValue, 0L, 0));
    }

    /// <summary>
    /// Sixteen vertex-buffer slots, none of them bound.
    /// </summary>
    private static (uint name, long offset, int stride)[] NoVertexBuffers()
    {
        var bindings = new (uint name, long offset, int stride)[16];
        System.Array.Fill(bindings, (uint.MaxValue, 0L, 0));
        return bindings;
    }

    /// <summary>
    /// Selects the active texture unit, unless it already is the one selected.
    /// </summary>
    private void Active(int unit)
    {
        if (unit != _activeUnit)
        {
            _activeUnit = unit;
            // Texture units are consecutive enum values, so unit 3 is Texture0 + 3.
            _gl.ActiveTexture(TextureUnit.Texture0 + unit);
        }
    }

    private void Toggle(EnableCap cap, bool on)
    {
        if (on)
        {
            _gl.Enable(cap);
        }
        else
        {
            _gl.Disable(cap);
        }
    }
}
