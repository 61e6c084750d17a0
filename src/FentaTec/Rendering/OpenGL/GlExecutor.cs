namespace FentaTec.Rendering.OpenGL;

using FentaTec.Rendering.OpenGL;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Silk.NET.OpenGL;

/// <summary>Walks one encoder's commands in order, against the GL state machine.</summary>
/// <remarks>
/// <para>
/// GL is context-bound and thread-bound, so this is not a queue and there is no second thread
/// to hand anything to. A submit walks its encoders in the order they were finished and the
/// calls go to whichever thread holds the context, which is the only one the commands could
/// have reached anyway.
/// </para>
/// <para>
/// The executor keeps no record between commands beyond what the immediate call needs: which
/// pipeline, which bind group each slot was last set with, and whether anything wrote a buffer
/// since the last barrier.
/// </para>
/// </remarks>
internal sealed class GlExecutor : IDisposable
{
    const int MaxGroups = 8;
    const int MaxVertexBuffers = 16;

    private GlRhiDevice _device;

    readonly GL _gl;
    readonly GlState _state;

    // What each slot currently holds. A draw re-applies the groups its pipeline asked for, so
    // a bind group set once is still standing on the next pass that uses the same pipeline.
    readonly GlBindGroup?[] _groups;
    readonly uint[][] _offsets;
    readonly bool[] _dirty;

    readonly (GlBuffer? Buffer, long Offset)[] _vertexBuffers;
    GlRenderPipeline? _render;
    GlComputePipeline? _compute;
    GlBuffer? _indexBuffer;
    GLEnum _indexType;
    int _indexSize;
    long _indexOffset;
    bool _vertexStateDirty;

    // Set when a pipeline that writes has run, so the next read issues a barrier first.
    bool _pendingWrites;

    bool _depthReadOnly;
    int _passWidth;
    int _passHeight;
    uint _occlusionQuery;      // the query object a visibility pass is counting into

    const int ScratchSlots = 64;
    uint _pushScratch;          // see BindIndirectPush
    int _scratchStride;
    int _scratchNext;

    /// <summary>Each resolved query result is written as a 64-bit value.</summary>
    const int QueryResultBytes = 8;

    // Scratch framebuffer for reading a texture back when GetTextureSubImage is unavailable.
    uint _readFramebuffer;

    public GlExecutor(GlRhiDevice device)
    {
        _device = device;
        _gl = _device.Gl;
        _state = _device.State;
        _groups = new GlBindGroup[MaxGroups];
        _offsets = Enumerable.Range(0, MaxGroups).Select(_ => new uint[4]).ToArray();
        _dirty = new bool[MaxGroups];
        _vertexBuffers = new (GlBuffer?, long)[MaxVertexBuffers];
        _indexType = GLEnum.UnsignedInt;
        _indexSize = 4;
    }

    /// <summary>Replays one finished command list, its commands in the order they were recorded.</summary>
    public void Execute(GlCommandList list)
    {
        foreach (ref readonly GlCommand c in list.Items)
        {
            Execute(in c);
        }
    }

    void Execute(in GlCommand c)
    {
        switch (c.Op)
        {
            case GlOp.BeginRenderPass:
                BeginRenderPass((RhiRenderPassDescriptor)c.A!);
                break;
            case GlOp.EndRenderPass:
                EndRenderPass((RhiRenderPassDescriptor)c.A!);
                break;

            case GlOp.BeginComputePass:
                BeginComputePass(in c);
                break;
            case GlOp.EndComputePass:
                EndComputePass(in c);
                break;

            case GlOp.SetRenderPipeline:
                SetRenderPipeline((GlRenderPipeline)c.A!);
                break;

            case GlOp.SetComputePipeline:
            {
                _compute = (GlComputePipeline)c.A!;
                _state.UseProgram(_compute.Program.Name);
                ClearUnsampledUnits(_compute.Plan);
                MarkAllGroupsDirty();
                break;
            }

            case GlOp.SetBindGroup:
                SetBindGroup(in c);
                break;

            case GlOp.SetVertexBuffer:
                _vertexBuffers[c.I0] = ((GlBuffer)c.A!, c.I1);
                _vertexStateDirty = true;
                break;
            case GlOp.SetIndexBuffer:
            {
                _indexBuffer = (GlBuffer)c.A!;
                (var type, int size) = GlTranslation.Index((RhiIndexFormat)c.I0);
                _indexType = type;
                _indexSize = size;
                _indexOffset = c.I1;
                _vertexStateDirty = true;
                break;
            }

            case GlOp.SetViewport:
                _gl.ViewportIndexed(0, c.F0, c.F1, c.F2, c.F3);
                _gl.DepthRange(c.F4, c.F5);
                break;
            case GlOp.SetScissor:
                _gl.Scissor((int)c.I0, (int)c.I1, (uint)c.I2, (uint)c.I3);
                break;
            case GlOp.SetBlendConstant:
                _gl.BlendColor(c.F0, c.F1, c.F2, c.F3);
                break;

            case GlOp.Draw or GlOp.DrawIndexed or GlOp.DrawIndirect or GlOp.DrawIndexedIndirect:
                Draw(in c);
                break;

            case GlOp.Dispatch or GlOp.DispatchIndirect:
                Dispatch(in c);
                break;

            // A visibility pass: the pass's draws are counted into a SamplesPassed query between
            // BeginOcclusion and EndOcclusion; the result is read back by ResolveQuerySet.
            case GlOp.BeginOcclusion:
                // A missing set or an out-of-range index returns 0, and EndOcclusion then issues
                // no EndQuery, so begin and end stay paired.
                _occlusionQuery = BeginOcclusion((GlQuerySet?)c.A, (int)c.I0);
                break;
            case GlOp.EndOcclusion:
                if (_occlusionQuery != 0)
                {
                    _gl.EndQuery(GLEnum.SamplesPassed);
                    _occlusionQuery = 0;
                }
                break;

            case GlOp.PushDebugGroup:
                Mark((string?)c.A);
                break;
            case GlOp.PopDebugGroup:
                Unmark();
                break;

            default:
                ExecuteTransfer(in c);
                break;
        }
    }

    // ------------------------------------------------------------------ passes

    void BeginRenderPass(RhiRenderPassDescriptor descriptor)
    {
        Mark(descriptor.Label);
        // A pass may sample or attach what an earlier dispatch wrote, so pending writes are fenced
        // before the framebuffer is used.
        Barrier();

        GlTextureView[] color = descriptor.ColorAttachments.Select(a => (GlTextureView)a.View).ToArray();
        GlTextureView? depth = descriptor.DepthAttachment is { } d ? (GlTextureView)d.View : null;
        _device.Framebuffers.Bind(color, depth);
        (_passWidth, _passHeight) = color.Length > 0 ? color[0].Size : depth?.Size ?? (1, 1);
        _depthReadOnly = descriptor.DepthAttachment is { DepthReadOnly: true };

        // glClearBufferfv on a masked-off attachment clears nothing, so the masks have to be
        // open before the first clear, whatever the pipeline asked for afterwards.
        if (descriptor.ColorAttachments.Any(a => a.Load == RhiLoadOp.Clear) ||
            descriptor.DepthAttachment is { DepthLoad: RhiLoadOp.Clear })
        {
            _state.OpenMasksForClear();
            for (int i = 0; i < descriptor.ColorAttachments.Count; i++)
            {
                RhiColorAttachment a = descriptor.ColorAttachments[i];
                if (a.Load == RhiLoadOp.Clear)
                {
                    ClearColor(i, a);
                }
            }
            if (descriptor.DepthAttachment is { DepthLoad: RhiLoadOp.Clear } depthClear)
            {
                float value = depthClear.DepthClearValue;
                _gl.ClearBuffer(GLEnum.Depth, 0, ref value);
            }
        }

        // Scissor is enabled for the whole pass and reset to the full target, so a SetScissor from
        // an earlier pass cannot clip this one.
        _gl.Enable(EnableCap.ScissorTest);
        _gl.Scissor(0, 0, (uint)_passWidth, (uint)_passHeight);
        _gl.Viewport(0, 0, (uint)_passWidth, (uint)_passHeight);
        _gl.DepthRange(0f, 1f);

        if (descriptor.Timestamps is { } timestamps)
        {
            Timestamp((GlQuerySet)timestamps.QuerySet, timestamps.BeginIndex);
        }

        // No pipeline carries over into a new pass, so a draw before SetRenderPipeline is ignored.
        _render = null;
        MarkAllGroupsDirty();
    }

    void ClearColor(int index, in RhiColorAttachment attachment)
    {
        RhiClearColor c = attachment.ClearValue;
        // An integer target clears through the uint overload or it clears nothing, silently.
        if (attachment.View.Format == RhiTextureFormat.R32Uint)
        {
            ReadOnlySpan<uint> value = [(uint)c.R, (uint)c.G, (uint)c.B, (uint)c.A];
            _gl.ClearBuffer(GLEnum.Color, index, value);
        }
        else
        {
            ReadOnlySpan<float> value = [c.R, c.G, c.B, c.A];
            _gl.ClearBuffer(GLEnum.Color, index, value);
        }
    }

    void EndRenderPass(RhiRenderPassDescriptor descriptor)
    {
        // An explicit resolve target is a distinct texture, so GL needs two framebuffers bound
        // at once: the multisampled one as read source, the resolve texture as draw target.
        for (int i = 0; i < descriptor.ColorAttachments.Count; i++)
        {
            RhiColorAttachment a = descriptor.ColorAttachments[i];
            if (a.ResolveTarget is GlTextureView resolve)
            {
                Resolve(descriptor, i, resolve);
            }
        }

        // Anything the pass discarded need not be stored.
        var invalid = new List<GLEnum>();
        for (int i = 0; i < descriptor.ColorAttachments.Count; i++)
        {
            RhiColorAttachment a = descriptor.ColorAttachments[i];
            if (a.Store == RhiStoreOp.Discard)
            {
                invalid.Add(GLEnum.ColorAttachment0 + i);
            }
        }
        if (descriptor.DepthAttachment is { DepthStore: RhiStoreOp.Discard } depth)
        {
            // Depth formats with stencil must be invalidated through the combined attachment
            // point.
            invalid.Add(depth.View.Format.HasStencil() ? GLEnum.DepthStencilAttachment : GLEnum.DepthAttachment);
        }
        if (invalid.Count > 0)
        {
            // Resolve rebinds framebuffers, so the pass's own framebuffer is bound again before
            // invalidating it.
            GlTextureView[] color = descriptor.ColorAttachments.Select(a => (GlTextureView)a.View).ToArray();
            _device.Framebuffers.Bind(color, descriptor.DepthAttachment is { } d
                ? (GlTextureView)d.View : null);
            _gl.InvalidateFramebuffer(GLEnum.DrawFramebuffer, invalid.ToArray());
        }

        if (descriptor.Timestamps is { } timestamps)
        {
            Timestamp((GlQuerySet)timestamps.QuerySet, timestamps.EndIndex);
        }

        _gl.Disable(EnableCap.ScissorTest);
        // The pass's last pipeline is never replaced by another SetRenderPipeline, so its writes
        // are recorded here, otherwise nothing would fence them.
        NoteWrites(_render?.Plan);
        _render = null;
        Unmark();
    }

    void Resolve(RhiRenderPassDescriptor descriptor, int index, GlTextureView resolve)
    {
        GlTextureView[] color = descriptor.ColorAttachments.Select(a => (GlTextureView)a.View).ToArray();
        uint draw = _device.Framebuffers.Bind(color, descriptor.DepthAttachment is { } d ? (GlTextureView)d.View : null);
        uint read = _device.Framebuffers.Single(resolve);

        // A scissored blit would resolve only part of the image.
        _gl.Disable(EnableCap.ScissorTest);
        // The pass framebuffer is the blit source and the single-texture one is the target,
        // whatever the local names say.
        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, draw);
        _gl.ReadBuffer(GLEnum.ColorAttachment0 + index);
        _gl.BindFramebuffer(GLEnum.DrawFramebuffer, read);
        (int width, int height) = resolve.Size;
        // The blit copies the resolve texture's size from the origin, so the pass attachment is
        // assumed to be at least that large.
        _gl.BlitFramebuffer(0, 0, width, height, 0, 0, width, height,
            (uint)ClearBufferMask.ColorBufferBit, GLEnum.Nearest);
        // Only the read binding is restored here, and the draw binding is left on the resolve
        // framebuffer.
        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, 0);
    }

    void BeginComputePass(in GlCommand c)
    {
        Mark(c.B as string);
        // A negative index means the pass asked for no timestamp.
        if (c.A is GlQuerySet set && c.I0 >= 0)
        {
            Timestamp(set, (int)c.I0);
        }
        _compute = null;
        MarkAllGroupsDirty();
    }

    void EndComputePass(in GlCommand c)
    {
        if (c.A is GlQuerySet set && c.I0 >= 0)
        {
            Timestamp(set, (int)c.I0);
        }
        _compute = null;
        Unmark();
    }

    void Mark(string? label)
    {
        if (_device.Marking)
        {
            _gl.PushDebugGroup(GLEnum.DebugSourceApplication, 0, uint.MaxValue, RhiPassMarkers.NameOf(label));
        }
    }

    void Unmark()
    {
        if (_device.Marking)
        {
            _gl.PopDebugGroup();
        }
    }

    // ------------------------------------------------------------------ pipelines & bind groups

    void SetRenderPipeline(GlRenderPipeline pipeline)
    {
        // Setting the same pipeline again keeps the current groups clean and avoids re-applying
        // state.
        if (ReferenceEquals(pipeline, _render))
        {
            return;
        }
        // Writes by the outgoing pipeline are recorded before it is replaced, because Draw notes
        // them but a pipeline can also be swapped without drawing.
        NoteWrites(_render?.Plan);
        _render = pipeline;

        _state.UseProgram(pipeline.Program.Name);
        // The depth read-only flag of the current pass is applied with the pipeline's raster
        // state, so a pipeline that writes depth is restricted inside a read-only pass.
        _state.ApplyRaster(pipeline.State, _depthReadOnly);
        // Binding a different vertex array drops its buffer bindings, so the vertex buffers have
        // to be re-applied on the next draw.
        if (_state.BindVertexArray(pipeline.VertexArray))
        {
            _vertexStateDirty = true;
        }
        ClearUnsampledUnits(pipeline.Plan);
        MarkAllGroupsDirty();
    }

    /// <summary>
    /// Unbind whatever the previous program left on the units this one samples as something
    /// else, so stale sampler state cannot leak in.
    /// </summary>
    void ClearUnsampledUnits(GlBindingPlan plan)
    {
        foreach (int unit in plan.UnsampledUnits)
        {
            _state.BindSampler(unit, 0);
        }
    }

    void SetBindGroup(in GlCommand c)
    {
        int slot = (int)c.I0;
        // An unsigned compare rejects negative and too-large slots in one test, and the command is
        // dropped without effect.
        if ((uint)slot >= MaxGroups)
        {
            return;
        }
        _groups[slot] = (GlBindGroup?)c.A;
        uint[] store = _offsets[slot];
        // A count of one arrives inline in I2 rather than as an array. With a count of zero,
        // earlier offsets are left in place.
        if (c.I1 > 0)
        {
            if (c.B is uint[] many)
            {
                // The per-slot store only grows, so a later shorter list leaves old trailing
                // values, which are read only if an entry's DynamicIndex points there.
                if (many.Length > store.Length)
                {
                    _offsets[slot] = store = new uint[many.Length];
                }
                many.CopyTo(store, 0);
            }
            else
            {
                store[0] = (uint)c.I2;
            }
        }
        _dirty[slot] = true;
    }

    /// <summary>
    /// A slot's bindings are applied lazily, on the draw that uses them, because the pipeline
    /// to read them against is only known then.
    /// </summary>
    void MarkAllGroupsDirty() => Array.Fill(_dirty, true);

    /// <summary>
    /// Bind the units a pipeline's plan names, from whichever bind groups are standing.
    /// </summary>
    /// <remarks>
    /// A slot that was never set is simply not bound, so whatever the previous program left on
    /// that unit remains.
    /// </remarks>
    void ApplyGroups(GlBindingPlan plan)
    {
        // Slots beyond MaxGroups in a plan are ignored, because the executor only tracks eight.
        for (int slot = 0; slot < plan.Groups.Length && slot < MaxGroups; slot++)
        {
            // Slots that are clean or were never set are skipped, and a dirty flag stays set on an
            // unset slot until a group arrives.
            if (!_dirty[slot] || _groups[slot] is not GlBindGroup group)
            {
                continue;
            }
            _dirty[slot] = false;
            uint[] offsets = _offsets[slot];
            foreach (GlUnit unit in plan.Groups[slot])
            {
                // Bindings the plan names but the group lacks are skipped instead of failing,
                // leaving that unit as it was.
                if ((uint)unit.Binding >= (uint)group.Entries.Length ||
                    group.Entries[unit.Binding] is not { } entry)
                {
                    continue;
                }
                // A dynamic offset is added to the entry's static offset. For example, offset 256
                // plus dynamic value 512 binds at 768.
                long offset = (long)entry.Offset + (entry.DynamicIndex >= 0 ? offsets[entry.DynamicIndex] : 0);
                switch (unit.Kind)
                {
                    case GlUnitKind.UniformBuffer:
                        if (entry.Buffer is { } ub)
                        {
                            _state.BindUniform(unit.Unit, ub.Name, offset, (long)entry.Size);
                        }
                        break;
                    case GlUnitKind.StorageBuffer:
                        if (entry.Buffer is { } sb)
                        {
                            _state.BindStorage(unit.Unit, sb.Name, offset, (long)entry.Size);
                        }
                        break;
                    case GlUnitKind.Image:
                        if (entry.View is { } iv)
                        {
                            _state.BindImage(unit.Unit, iv, entry.Access);
                        }
                        break;
                    case GlUnitKind.Texture:
                        if (entry.View is { } tv)
                        {
                            _state.BindTexture(unit.Unit, tv.Target, tv.Name);
                        }
                        break;
                    case GlUnitKind.Sampler:
                        if (entry.Sampler is { } smp)
                        {
                            _state.BindSampler(unit.Unit, smp.Name);
                        }
                        break;
                }
            }
        }
    }

    void ApplyVertexState(GlRenderPipeline pipeline)
    {
        if (!_vertexStateDirty)
        {
            return;
        }
        _vertexStateDirty = false;
        for (int i = 0; i < pipeline.Slots.Length; i++)
        {
            (GlBuffer? buffer, long offset) = _vertexBuffers[i];
            _state.BindVertexBuffer(i, buffer?.Name ?? 0, offset, pipeline.Slots[i].Stride);
        }
        _state.BindElementBuffer(_indexBuffer?.Name ?? 0);
    }

    // ------------------------------------------------------------------ draws & dispatches

    unsafe void Draw(in GlCommand c)
    {
        GlRenderPipeline? pipeline = _render;
        if (pipeline is null)
        {
            return;
        }

        // The barrier comes before bindings are applied, so writes from an earlier dispatch or
        // draw are visible to this draw's reads.
        Barrier();
        ApplyGroups(pipeline.Plan);
        ApplyVertexState(pipeline);
        GLEnum topology = pipeline.State.Topology;
        switch (c.Op)
        {
            case GlOp.Draw:
                SetDrawParameters(pipeline, (int)c.I2, (int)c.I3);
                _gl.DrawArraysInstancedBaseInstance(topology, (int)c.I2, (uint)c.I0, (uint)c.I1, (uint)c.I3);
                break;
            case GlOp.DrawIndexed:
                SetDrawParameters(pipeline, (int)c.I3, (int)c.I4);
                _gl.DrawElementsInstancedBaseVertexBaseInstance(topology, (uint)c.I0, _indexType,
                    (void*)(nuint)(_indexOffset + c.I2 * _indexSize), (uint)c.I1, (int)c.I3, (uint)c.I4);
                break;
            case GlOp.DrawIndirect:
                // Indirect draws take their base values from the buffer, so the shader-side
                // uniforms are reset to zero rather than left from the previous direct draw.
                SetDrawParameters(pipeline, 0, 0);
                BindIndirectPush(pipeline, c.I2, (int)c.I3);
                _gl.BindBuffer(GLEnum.DrawIndirectBuffer, ((GlBuffer)c.A!).Name);
                _gl.DrawArraysIndirect(topology, (void*)(nuint)c.I0);
                break;
            default:
                SetDrawParameters(pipeline, 0, 0);
                BindIndirectPush(pipeline, c.I2, (int)c.I3);
                _gl.BindBuffer(GLEnum.DrawIndirectBuffer, ((GlBuffer)c.A!).Name);
                _gl.MultiDrawElementsIndirect(topology, _indexType,
                    (void*)(nuint)c.I0, (uint)c.I1, RhiDrawIndexedArguments.Size);
                break;
        }
        // Writes are only noted after the call, so the barrier they need is issued lazily by
        // whichever read comes next.
        NoteWrites(pipeline.Plan);
    }

    void SetDrawParameters(GlRenderPipeline pipeline, int baseVertex, int baseInstance)
    {
        // A location of -1 means the program has no such uniform, and setting it is skipped.
        if (pipeline.Program.BaseVertex >= 0)
        {
            _gl.Uniform1(pipeline.Program.BaseVertex, baseVertex);
        }
        if (pipeline.Program.BaseInstance >= 0)
        {
            _gl.Uniform1(pipeline.Program.BaseInstance, baseInstance);
        }
    }

    void Dispatch(in GlCommand c)
    {
        GlComputePipeline? pipeline = _compute;
        if (pipeline is null)
        {
            return;
        }

        Barrier();
        ApplyGroups(pipeline.Plan);
        // Each dispatch gets its own debug group named for its pipeline, nested inside the pass's
        // group.
        Mark(pipeline.Label);
        if (c.Op == GlOp.Dispatch)
        {
            _gl.DispatchCompute((uint)c.I0, (uint)c.I1, (uint)c.I2);
        }
        else
        {
            _gl.BindBuffer(GLEnum.DispatchIndirectBuffer, ((GlBuffer)c.A!).Name);
            // For indirect dispatch, I0 is a byte offset into the dispatch-indirect buffer, not a
            // pointer.
            _gl.DispatchComputeIndirect((nint)c.I0);
        }
        Unmark();
        NoteWrites(pipeline.Plan);
    }

    void NoteWrites(GlBindingPlan? plan)
    {
        if (plan is { Writes: true })
        {
            _pendingWrites = true;
        }
    }

    /// <summary>Insert the deferred memory barrier. No-op if nothing was written since the last barrier.</summary>
    /// <remarks>
    /// All barrier bits are set, since which consumer reads a given write is not tracked.
    /// </remarks>
    void Barrier()
    {
        if (_pendingWrites)
        {
            _pendingWrites = false;
            _gl.MemoryBarrier(uint.MaxValue);
        }
    }

    // ------------------------------------------------------------------ lifetime

    /// <summary>Clear per-submit executor state before replaying a command list.</summary>
    public void Reset()
    {
        // Offsets are kept across submits, but they are overwritten by the next SetBindGroup for
        // that slot.
        Array.Clear(_groups);
        Array.Clear(_vertexBuffers);
        _render = null;
        _compute = null;
        _indexBuffer = null;
        // Vertex state is marked dirty so the first draw rebinds buffers even if the same vertex
        // array is current.
        _vertexStateDirty = true;
        MarkAllGroupsDirty();
    }

    /// <summary>Release executor-owned scratch storage. Idempotent.</summary>
    public void Dispose()
    {
        // A zero name means the framebuffer was never created or was already deleted, which makes
        // a second Dispose a no-op.
        if (_readFramebuffer != 0)
        {
            _gl.DeleteFramebuffer(_readFramebuffer);
            _readFramebuffer = 0;
        }
        DeleteScratch();
    }

    /// <summary>
    /// Bind the push group's storage units at one record of their buffer, so an indirect draw
    /// reads the record for its slot.
    /// </summary>
    void BindIndirectPush(GlRenderPipeline pipeline, long slot, int stride)
    {
        int group = _device.PushGroup;
        // A negative slot, a pipeline without the push group, or an unset group leaves the
        // bindings ApplyGroups made unchanged.
        if (slot < 0 || group >= pipeline.Plan.Groups.Length ||
            _groups[group] is not GlBindGroup g)
        {
            return;
        }
        foreach (GlUnit unit in pipeline.Plan.Groups[group])
        {
            if (unit.Kind != GlUnitKind.StorageBuffer ||
                (uint)unit.Binding >= (uint)g.Entries.Length ||
                g.Entries[unit.Binding] is not { Buffer: { } buffer } entry)
            {
                continue;
            }
            long offset = (long)entry.Offset + slot * stride;
            // Storage offsets must be a multiple of the device's alignment. For example, a 12-byte
            // stride at slot 3 gives offset 36, which a 16-byte alignment rejects.
            if (offset % _device.Caps.StorageOffsetAlignment == 0)
            {
                _state.BindStorage(unit.Unit, buffer.Name, offset, stride);
            }
            else
            {
                // An unaligned record is copied to an aligned scratch slot and bound from there.
                long copied = CopyAside(buffer.Name, offset, stride);
                _state.BindStorage(unit.Unit, _pushScratch, copied, stride);
            }
        }
        // The push units now point at one record rather than at the group's own ranges, so the
        // slot is dirtied and the next ApplyGroups rebinds it normally.
        _dirty[group] = true;
    }

    unsafe long CopyAside(uint source, long offset, int stride)
    {
        int alignment = _device.Caps.StorageOffsetAlignment;
        // This rounds the stride up to a multiple of the alignment. For example, 20 bytes at
        // 16-byte alignment gives 32.
        int padded = (stride + alignment - 1) / alignment * alignment;
        // A change of stride reallocates the buffer, so bindings into the old scratch buffer are
        // forgotten through DeleteScratch before it goes.
        if (_pushScratch == 0 || _scratchStride != padded)
        {
            DeleteScratch();
            _pushScratch = _gl.GenBuffer();
            _scratchStride = padded;
            _gl.BindBuffer(GLEnum.CopyWriteBuffer, _pushScratch);
            _gl.BufferData(GLEnum.CopyWriteBuffer, (nuint)(padded * ScratchSlots), null, GLEnum.DynamicCopy);
        }
        // Slots are used round-robin, so a record still in flight is not overwritten by the next draw.
        long destination = (_scratchNext++ % ScratchSlots) * padded;
        _gl.BindBuffer(GLEnum.CopyReadBuffer, source);
        _gl.BindBuffer(GLEnum.CopyWriteBuffer, _pushScratch);
        _gl.CopyBufferSubData(GLEnum.CopyReadBuffer, GLEnum.CopyWriteBuffer,
            (nint)offset, (nint)destination, (nuint)stride);
        return destination;
    }

    void DeleteScratch()
    {
        if (_pushScratch == 0)
        {
            return;
        }
        // GlState is told to forget the name first, so a later buffer reusing it is not wrongly
        // treated as already bound.
        _state.ForgetBuffer(_pushScratch);
        _gl.DeleteBuffer(_pushScratch);
        _pushScratch = 0;
    }

    // ------------------------------------------------------------------ transfers

    void ExecuteTransfer(in GlCommand c)
    {
        // A copy out of a buffer an earlier dispatch wrote is the common case, and it does not
        // go through BindGroups, so the barrier has to be asked for rather than arrive with it.
        Barrier();

        switch (c.Op)
        {
            case GlOp.CopyBufferToBuffer:
                _gl.BindBuffer(GLEnum.CopyReadBuffer, ((GlBuffer)c.A!).Name);
                _gl.BindBuffer(GLEnum.CopyWriteBuffer, ((GlBuffer)c.B!).Name);
                _gl.CopyBufferSubData(GLEnum.CopyReadBuffer, GLEnum.CopyWriteBuffer,
                    (nint)c.I0, (nint)c.I1, (nuint)c.I2);
                break;
            case GlOp.CopyBufferToTexture:
                CopyBufferToTexture((GlTextureCopy)c.A!);
                break;
            case GlOp.CopyTextureToBuffer:
                CopyTextureToBuffer((GlTextureCopy)c.A!);
                break;
            case GlOp.CopyTextureToTexture:
                CopyTextureToTexture((GlTextureCopy)c.A!);
                break;
            case GlOp.ClearBuffer:
                ClearBuffer((GlBuffer)c.A!, c.I0, c.I1);
                break;
            case GlOp.ResolveQuerySet:
                ResolveQuerySet((GlQuerySet)c.A!, (int)c.I0, (int)c.I1, (GlBuffer)c.B!, c.I2);
                break;
            default:
                throw new InvalidOperationException($"{c.Op} is not a command the OpenGL executor knows.");
        }
    }

    unsafe void CopyBufferToTexture(GlTextureCopy copy)
    {
        RhiBufferTextureCopy buffer = copy.Buffer!.Value;
        RhiTextureRegion destination = copy.Destination!.Value;
        GlTexture texture = (GlTexture)destination.Texture;
        _gl.BindBuffer(GLEnum.PixelUnpackBuffer, ((GlBuffer)buffer.Buffer).Name);
        _device.BindForEdit(texture.Target, texture.Name);
        GlUpload.Upload(_gl, texture, destination, buffer.BytesPerRow, buffer.RowsPerImage, copy.Size,
            (void*)(nuint)buffer.Offset);
        _gl.BindBuffer(GLEnum.PixelUnpackBuffer, 0);
    }

    unsafe void CopyTextureToBuffer(GlTextureCopy copy)
    {
        RhiTextureRegion source = copy.Source!.Value;
        RhiBufferTextureCopy destination = copy.Buffer!.Value;
        GlTexture texture = (GlTexture)source.Texture;
        GlFormat format = texture.Gl;
        int texel = texture.Format.BytesPerTexel();
        var buffer = (GlBuffer)destination.Buffer;
        _gl.BindBuffer(GLEnum.PixelPackBuffer, buffer.Name);
        _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        // Row length is in texels, not bytes. For example, 1024 bytes per row of a 4-byte format
        // gives 256, and zero means tightly packed.
        _gl.PixelStore(PixelStoreParameter.PackRowLength, texel > 0 ? destination.BytesPerRow / texel : 0);
        // A zero RowsPerImage means the slices are packed at the copy height.
        int rows = destination.RowsPerImage > 0 ? destination.RowsPerImage : copy.Size.Height;
        _gl.PixelStore(PixelStoreParameter.PackImageHeight, rows);

        if (_device.Caps.TextureSubImage)
        {
            // Only 2D targets ignore Z. Arrays, cubes and 3D textures take Origin.Z as the first
            // layer and read one layer per depth step.
            bool volume = texture.Target is not (GLEnum.Texture2D or GLEnum.Texture2DMultisample);
            _gl.GetTextureSubImage(texture.Name, source.MipLevel,
                source.Origin.X, source.Origin.Y, volume ? source.Origin.Z : 0,
                (uint)copy.Size.Width, (uint)copy.Size.Height, (uint)(volume ? copy.Size.DepthOrArrayLayers : 1),
                format.Format, format.Type, (uint)(buffer.SizeInBytes - destination.Offset),
                (void*)(nint)destination.Offset);
        }
        else
        {
            ReadThroughFramebuffer(copy, texture, format, rows);
        }

        // Pack state is reset afterwards because it is global and would skew any later ReadPixels.
        _gl.PixelStore(PixelStoreParameter.PackImageHeight, 0);
        _gl.PixelStore(PixelStoreParameter.PackRowLength, 0);
        _gl.BindBuffer(GLEnum.PixelPackBuffer, 0);
    }

    unsafe void ReadThroughFramebuffer(GlTextureCopy copy, GlTexture texture, GlFormat format, int rowsPerImage)
    {
        RhiTextureRegion source = copy.Source!.Value;
        RhiBufferTextureCopy destination = copy.Buffer!.Value;
        // Each slice is attached to a scratch read framebuffer and read back with ReadPixels.
        _gl.Disable(EnableCap.ScissorTest);

        if (_readFramebuffer == 0)
        {
            _readFramebuffer = _gl.GenFramebuffer();
        }
        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, _readFramebuffer);
        GLEnum attachment = !texture.Format.IsDepth() ? GLEnum.ColorAttachment0
            : texture.Format.HasStencil() ? GLEnum.DepthStencilAttachment : GLEnum.DepthAttachment;
        for (int slice = 0; slice < copy.Size.DepthOrArrayLayers; slice++)
        {
            int layer = source.Origin.Z + slice;
            if (texture.Target is GLEnum.Texture2D or GLEnum.Texture2DMultisample)
            {
                _gl.FramebufferTexture(GLEnum.ReadFramebuffer, attachment, texture.Name, source.MipLevel);
            }
            else
            {
                _gl.FramebufferTextureLayer(GLEnum.ReadFramebuffer, attachment, texture.Name, source.MipLevel, layer);
            }
            // Depth is read without a color read buffer, because ReadPixels takes depth from the
            // depth attachment.
            _gl.ReadBuffer(texture.Format.IsDepth() ? GLEnum.None : GLEnum.ColorAttachment0);
            // Slices are laid out at rowsPerImage * BytesPerRow apart. For example, 256-byte rows
            // and 64 rows place slice 2 at offset + 32768.
            long offset = (long)destination.Offset + (long)slice * rowsPerImage * destination.BytesPerRow;
            _gl.ReadPixels(source.Origin.X, source.Origin.Y, (uint)copy.Size.Width, (uint)copy.Size.Height,
                format.Format, format.Type, (void*)(nuint)offset);
        }
        // The texture is detached so the scratch framebuffer holds no reference to it between
        // copies.
        _gl.FramebufferTexture(GLEnum.ReadFramebuffer, attachment, 0, 0);
        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, 0);
    }

    void CopyTextureToTexture(GlTextureCopy copy)
    {
        RhiTextureRegion source = copy.Source!.Value;
        RhiTextureRegion destination = copy.Destination!.Value;
        GlTexture from = (GlTexture)source.Texture;
        GlTexture to = (GlTexture)destination.Texture;
        _gl.CopyImageSubData(
            from.Name, from.Target, source.MipLevel, source.Origin.X, source.Origin.Y, source.Origin.Z,
            to.Name, to.Target, destination.MipLevel, destination.Origin.X, destination.Origin.Y, destination.Origin.Z,
            (uint)copy.Size.Width, (uint)copy.Size.Height, (uint)copy.Size.DepthOrArrayLayers);
    }

    unsafe void ClearBuffer(GlBuffer buffer, long offset, long size)
    {
        // A zero or negative size does nothing, because glClearBufferSubData with a null value
        // would still bind and validate.
        if (size <= 0)
        {
            return;
        }
        _gl.BindBuffer(GLEnum.CopyWriteBuffer, buffer.Name);
        // The null data pointer clears the range to zero, and the range is read as 32-bit units,
        // so offset and size are expected to be multiples of 4.
        _gl.ClearBufferSubData(GLEnum.CopyWriteBuffer, GLEnum.R32ui,
            (nint)offset, (nuint)size, GLEnum.RedInteger, GLEnum.UnsignedInt, null);
    }

    // ------------------------------------------------------------------ queries

    void Timestamp(GlQuerySet set, int index)
    {
        // An index outside the set is ignored, so no timestamp is written and its result resolves
        // as zero.
        if ((uint)index >= (uint)set.Count)
        {
            return;
        }
        _gl.QueryCounter(set.Names[index], GLEnum.Timestamp);
        set.Written[index] = true;
    }

    uint BeginOcclusion(GlQuerySet? set, int index)
    {
        if (set is null || (uint)index >= (uint)set.Count)
        {
            return 0;
        }
        uint name = set.Names[index];
        _gl.BeginQuery(GLEnum.SamplesPassed, name);
        set.Written[index] = true;
        return name;
    }

    unsafe void ResolveQuerySet(GlQuerySet set, int first, int count, GlBuffer destination, long offset)
    {
        if (_device.Caps.QueryBuffer)
        {
            _gl.BindBuffer(GLEnum.QueryBuffer, destination.Name);
            for (int i = 0; i < count; i++)
            {
                long at = offset + (long)i * QueryResultBytes;
                // With a buffer bound to QueryBuffer, the pointer argument is a byte offset into
                // that buffer, so the result lands in the destination buffer and never passes
                // through the CPU.
                if (set.Written[first + i])
                {
                    _gl.GetQueryObject(set.Names[first + i], GLEnum.QueryResult, (ulong*)(nuint)at);
                }
                else
                {
                    // A query that was never issued has no result, so its slot is zeroed instead.
                    ClearBuffer(destination, at, QueryResultBytes);
                    // ClearBuffer leaves CopyWriteBuffer bound to the destination, and the
                    // QueryBuffer binding is restored before the next result is written through
                    // it.
                    _gl.BindBuffer(GLEnum.QueryBuffer, destination.Name);
                }
            }
            _gl.BindBuffer(GLEnum.QueryBuffer, 0);
            return;
        }

        // Without query buffer objects the results are read to the CPU and uploaded in one call;
        // slots for queries that were never issued stay zero.
        var staged = new ulong[count];
        for (int i = 0; i < count; i++)
        {
            if (set.Written[first + i])
            {
                _gl.GetQueryObject(set.Names[first + i], GLEnum.QueryResult, out staged[i]);
            }
        }
        _gl.BindBuffer(GLEnum.CopyWriteBuffer, destination.Name);
        fixed (ulong* data = staged)
        {
            // All results go out in a single upload of count * 8 bytes. For example, 4 queries
            // write 32 bytes from the given offset.
            _gl.BufferSubData(GLEnum.CopyWriteBuffer, (nint)offset, (nuint)(count * QueryResultBytes), data);
        }
    }
}
