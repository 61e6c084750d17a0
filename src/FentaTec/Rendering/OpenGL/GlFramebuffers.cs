namespace FentaTec.Rendering.OpenGL;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Rhi;

using Silk.NET.OpenGL;

using GL = Silk.NET.OpenGL.GL;

/// <summary>The framebuffers the device creates around attachment sets, one per set.</summary>
/// <remarks>
/// GL wants the targets of a pass bound to a framebuffer before it can draw into them,
/// so the device makes one per distinct set of colours plus depth, keyed by the views
/// themselves. Bindings leave the object bound.
///
/// Forgetting a target that is being dropped is the device's part, because only it knows
/// targets die: a framebuffer that referred to a colour attachment that no longer
/// exists would render into space, or worse into the storage the driver reuses for the
/// next texture.
/// </remarks>
internal sealed class GlFramebuffers
{
    private readonly GL _gl;
    private readonly Dictionary<Key, uint> _framebuffers;
    private readonly Dictionary<GlTextureView, List<Key>> _byView;

    /// <summary>
    /// Views are compared and hashed by reference, never by value, so two separate views of one
    /// texture are different keys.
    /// </summary>
    private sealed class Key : IEquatable<Key>
    {
        private readonly GlTextureView[] _colors;
        private readonly GlTextureView? _depth;

        public Key(GlTextureView[] colors, GlTextureView? depth)
        {
            _colors = colors;
            _depth = depth;
        }

        /// <summary>Every target this key keeps a framebuffer for.</summary>
        public IEnumerable<GlTextureView> Views()
        {
            if (_depth == null)
            {
                return _colors;
            }

            return _colors.Append(_depth);
        }

        public bool Equals(Key? other)
        {
            // Depth and colour count are compared first, a cheap way to turn down most mismatches
            // before the element walk.
            if (other == null || !ReferenceEquals(_depth, other._depth)
                || _colors.Length != other._colors.Length)
            {
                return false;
            }

            return new ReadOnlySpan<object>(_colors).SequenceEqual(new ReadOnlySpan<object>(other._colors), ReferenceEqualityComparer.Instance);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as Key);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            // The depth slot is always hashed, even when empty, so a key with depth differs from
            // the same colours without it.
            hash.Add(_depth == null ? 0 : RuntimeHelpers.GetHashCode(_depth));
            foreach (var color in _colors)
            {
                hash.Add(RuntimeHelpers.GetHashCode(color));
            }

            return hash.ToHashCode();
        }
    }

    public GlFramebuffers(GL gl)
    {
        _gl = gl;
        _framebuffers = new Dictionary<Key, uint>();
        _byView = new Dictionary<GlTextureView, List<Key>>();
    }

    /// <summary>The framebuffer for the given attachments, created on first use.</summary>
    public uint Bind(IReadOnlyList<GlTextureView> colors, GlTextureView? depth)
    {
        // The colours are copied so the key stays the same even if the caller later changes its
        // list.
        var key = new Key(colors.ToArray(), depth);
        if (_framebuffers.TryGetValue(key, out var name))
        {
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, name);
            return name;
        }

        name = Make(colors, depth);
        _framebuffers[key] = name;
        // Each view records every key that uses it, so Forget can delete all framebuffers holding
        // a view; a view named twice in one key is recorded twice.
        foreach (var view in key.Views())
        {
            if (!_byView.TryGetValue(view, out var keys))
            {
                _byView[view] = keys = new List<Key>();
            }

            keys.Add(key);
        }

        return name;
    }

    /// <summary>The framebuffer with a single attachment - the usual case off a back buffer or a previous pass - and none bound afterwards.</summary>
    public uint Single(GlTextureView view)
    {
        // A depth view goes in the depth slot with no colours, so it shares a key with a
        // depth-only Bind of the same view.
        var colors = view.Format.IsDepth() ? Array.Empty<GlTextureView>() : new GlTextureView[] { view };
        var depth = view.Format.IsDepth() ? view : null;
        var name = Bind(colors, depth);
        // Unbound afterwards, unlike Bind, so callers that only need the name leave no framebuffer
        // bound.
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        return name;
    }

    /// <summary>Discards every framebuffer built around a view that is going away.</summary>
    public void Forget(GlTextureView view)
    {
        // A view never used in a framebuffer has no entry and nothing to delete.
        if (!_byView.Remove(view, out var keys))
        {
            return;
        }

        foreach (var key in keys)
        {
            // A key can already be gone through another of its views being forgotten, so the
            // lookup may find nothing.
            if (_framebuffers.Remove(key, out var name))
            {
                _gl.DeleteFramebuffer(name);
            }
        }
    }

    /// <summary>Attaches a view the way it was created to be attached: layer-bearing views by a layer.</summary>
    internal static void Attach(GL gl, GLEnum target, GLEnum attachment, GlTextureView view)
    {
        if (view.Target == GLEnum.Texture2D || view.Target == GLEnum.Texture2DMultisample)
        {
            gl.FramebufferTexture(target, attachment, view.Name, 0);
            return;
        }

        // Array, cube and cube array targets: the view's first layer is attached.
        gl.FramebufferTextureLayer(target, attachment, view.Name, 0, 0);
    }

    private uint Make(IReadOnlyList<GlTextureView> colors, GlTextureView? depth)
    {
        var name = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, name);
        var buffers = new GLEnum[colors.Count];
        for (var i = 0; i < colors.Count; i++)
        {
            // Colour slot i maps to ColorAttachment0 + i, so slot 2 is ColorAttachment2 and draw
            // buffers follow list order.
            var attachment = GLEnum.ColorAttachment0 + i;
            Attach(_gl, GLEnum.Framebuffer, attachment, colors[i]);
            buffers[i] = attachment;
        }

        if (depth != null)
        {
            Attach(_gl, GLEnum.Framebuffer, depth.Format.HasStencil()
                ? GLEnum.DepthStencilAttachment
                : GLEnum.DepthAttachment, depth);
        }

        // Desktop GL with no colour reads and writes nothing, which is what a depth-only
        // target wants - and needs, since the default draw buffer does not name one of
        // these attachments.
        if (buffers.Length == 0)
        {
            _gl.DrawBuffer(DrawBufferMode.None);
        }
        else
        {
            _gl.DrawBuffers(new ReadOnlySpan<GLEnum>(buffers));
        }

        var status = _gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
        {
            // Unbound before deletion so no incomplete object stays bound, and nothing is cached
            // for a failed set.
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            _gl.DeleteFramebuffer(name);
            throw new InvalidOperationException(
                $"The attachments {string.Join(", ", colors.Select(c => $"'{c.Label}' ({c.Format})"))}"
                + $"{(depth == null ? string.Empty : $" with depth '{depth.Label}' ({depth.Format})")}"
                + $" do not make a complete framebuffer: {status}.");
        }

        return name;
    }
}
