/*
 * Texture and vertex-attribute formats as OpenGL enum values, held in records that compare by
 * value.
 */
using Silk.NET.OpenGL;

namespace FentaTec.Rendering.OpenGL;

internal readonly record struct GlFormat(
    GLEnum Internal,
    GLEnum Format,
    GLEnum Type,
    bool Compressed = false);

internal readonly record struct GlVertexFormat(
    int Components,
    GLEnum Type,
    bool Normalized,
    bool Integer);
