using FentaTec.Rendering.Rhi;
using Silk.NET.OpenGL;
using GL = Silk.NET.OpenGL.GL;
using GLEnum = Silk.NET.OpenGL.GLEnum;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
///     What this OpenGL device is and can do, read once when the device is created. The game demands OpenGL 4.3 —
///     earlier contexts are refused outright — and the capabilities that engine design relies on are read here so a
///     feature the context lacks is discovered where the device is built rather than as a cryptic GL error later.
///     <para>
///         Extension and version queries are made once here, when the device is built, rather than in the render loop.
///     </para>
/// </summary>
internal sealed record GlCapabilities(
    // The context version, major*10 + minor, e.g. 43, 44, 45, 46.
    int Version,
    // The implementation strings, kept for diagnostics.
    string Renderer,
    string Vendor,
    // GL features — queried once. Clip control (GL_ARB_clip_control, core in 4.5) is required: the game runs its depth
    // range one way for every renderer, and the projection and every viewport depend on it.
    bool ClipControl,
    bool Anisotropy,
    float MaxAnisotropy,
    bool S3tc,
    bool TimerQuery,
    bool Debug,
    bool QueryBuffer,
    bool TextureSubImage,
    // Alignments GL actually requires for buffer offsets, not the device's advertised 256-byte ceiling.
    int UniformOffsetAlignment,
    int StorageOffsetAlignment,
    RhiLimits Limits)
{
    /// <summary>
    ///     The lowest OpenGL context the renderer accepts. The engine's designed-for core — persistent-mapped
    ///     buffers, shader storage, compute dispatch, direct state access, multi-draw-indirect with a folded
    ///     vertex shader — is OpenGL 4.3, the first context that carries them together. Anything older fails
    ///     at startup rather than misrendering or falling back to a renderer with a smaller surface.
    /// </summary>
    public const int MinimumVersion = 43;

    /// <summary>
    ///     The features this device offers, in the RHI's vocabulary, so a path that asks what a device can do never
    ///     has to ask who it is.
    /// </summary>
    public RhiFeatures Features => new(
        false,
        TimerQuery,
        true,
        true,
        true,
        // Compressed-image support is read once from the extension list.
        S3tc,
        false,
        true);

    /// <summary>
    ///     Reads the context's identity, its version, the extensions its design relies on, and the resource limits
    ///     every budget is sized against. Called once when the device is built; a context below
    ///     <see cref="MinimumVersion" /> is refused here, the one place every device passes through.
    /// </summary>
    public static GlCapabilities Read(GL gl)
    {
        ArgumentNullException.ThrowIfNull(gl);

        var renderer = gl.GetStringS(GLEnum.Renderer) ?? "OpenGL";
        var vendor = gl.GetStringS(GLEnum.Vendor) ?? "";
        var versionString = gl.GetStringS(GLEnum.Version) ?? "";

        gl.GetInteger(GLEnum.MajorVersion, out var major);
        gl.GetInteger(GLEnum.MinorVersion, out var minor);
        var version = (major * 10) + minor;

        // Older contexts are refused before the backend tries to populate the RHI.
        if (version < MinimumVersion)
        {
            throw new OpenGLUnavailableException(
                $"{renderer} offers OpenGL {major}.{minor} ({versionString}); the game needs OpenGL 4.3. " +
                "Updating the graphics driver may raise it; older adapters cannot run the game.");
        }

        // One extension scan, then the queries below test memberships instead of re-walking the list with one GL call
        // per extension.
        var extensions = new HashSet<string>(StringComparer.Ordinal);
        gl.GetInteger(GLEnum.NumExtensions, out var extensionCount);
        for (uint i = 0; i < (uint)extensionCount; i++)
        {
            extensions.Add(gl.GetStringS(GLEnum.Extensions, i) ?? "");
        }

        // GL_ARB_clip_control is core from OpenGL 4.5, so its presence is the version. The game maps GL client-space
        // depth (-1..1) onto the 0..1 depth range this way, and every viewport it sets depends on it; without it the
        // renderer is refused rather than quietly drawing against a reversed depth range.
        var clipControl = version >= 45 || extensions.Contains("GL_ARB_clip_control");
        if (!clipControl)
        {
            throw new OpenGLUnavailableException(
                $"{renderer}'s OpenGL {major}.{minor} has no clip control (GL_ARB_clip_control), which the game needs " +
                "to draw with the depth range every other renderer uses. Updating the graphics driver usually adds it.");
        }

        var anisotropy = version >= 46 ||
                         extensions.Contains("GL_ARB_texture_filter_anisotropic") ||
                         extensions.Contains("GL_EXT_texture_filter_anisotropic");
        var maxAniso = 1f;
        if (anisotropy)
        {
            gl.GetFloat(GLEnum.MaxTextureMaxAnisotropy, out maxAniso);
        }

        gl.GetInteger(GetPName.UniformBufferOffsetAlignment, out var uniformOffsetAlignment);
        gl.GetInteger(GetPName.ShaderStorageBufferOffsetAlignment, out var storageOffsetAlignment);

        var limits = ReadLimits(gl);

        var hasQueryBuffer = version >= 44 || extensions.Contains("GL_ARB_query_buffer_object");
        var hasTextureSubImage = version >= 45 || extensions.Contains("GL_ARB_get_texture_sub_image");

        return new GlCapabilities(
            Version: version,
            Renderer: renderer,
            Vendor: vendor,
            ClipControl: clipControl,
            Anisotropy: anisotropy,
            MaxAnisotropy: Math.Max(1f, maxAniso),
            S3tc: extensions.Contains("GL_EXT_texture_compression_s3tc"),
            TimerQuery: true,
            // Debug output is guaranteed by GL 4.3 core.
            Debug: true,
            QueryBuffer: hasQueryBuffer,
            TextureSubImage: hasTextureSubImage,
            UniformOffsetAlignment: Math.Max(1, uniformOffsetAlignment),
            StorageOffsetAlignment: Math.Max(1, storageOffsetAlignment),
            Limits: limits);
    }

    private static RhiLimits ReadLimits(GL gl)
    {
        int Get(GLEnum name)
        {
            gl.GetInteger(name, out int value);
            return value;
        }

        int Indexed(GLEnum name, uint index)
        {
            gl.GetInteger(name, index, out int value);
            return value;
        }

        long Get64(GLEnum name)
        {
            gl.GetInteger64(name, out long value);
            return value;
        }

        var textureUnits = Math.Min(
            Get(GLEnum.MaxTextureImageUnits),
            Get(GLEnum.MaxComputeTextureImageUnits));
        var storageBlocks = Math.Min(
            Math.Min(
                Get(GLEnum.MaxVertexShaderStorageBlocks),
                Get(GLEnum.MaxFragmentShaderStorageBlocks)),
            Get(GLEnum.MaxComputeShaderStorageBlocks));
        var imageUnits = Math.Min(
            Get(GLEnum.MaxImageUnits),
            Math.Min(
                Get(GLEnum.MaxFragmentImageUniforms),
                Get(GLEnum.MaxComputeImageUniforms)));
        var computeWorkGroups = Math.Min(
            Indexed(GLEnum.MaxComputeWorkGroupCount, 0),
            Math.Min(
                Indexed(GLEnum.MaxComputeWorkGroupCount, 1),
                Indexed(GLEnum.MaxComputeWorkGroupCount, 2)));

        return new RhiLimits(
            Get(GLEnum.MaxTextureSize),
            Get(GLEnum.Max3DTextureSize),
            Get(GLEnum.MaxArrayTextureLayers),
            4,
            textureUnits,
            textureUnits,
            storageBlocks,
            imageUnits,
            (ulong)Math.Max(0, Get64(GLEnum.MaxUniformBlockSize)),
            (ulong)Math.Max(0, Get64(GLEnum.MaxShaderStorageBlockSize)),
            256,
            Get(GLEnum.MaxComputeSharedMemorySize),
            Get(GLEnum.MaxComputeWorkGroupInvocations),
            computeWorkGroups,
            Math.Min(8, Get(GLEnum.MaxColorAttachments)),
            Math.Min(Get(GLEnum.MaxColorTextureSamples), Get(GLEnum.MaxDepthTextureSamples)));
    }
}
