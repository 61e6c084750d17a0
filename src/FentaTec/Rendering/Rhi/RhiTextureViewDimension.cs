/*
 * Shapes a texture view can take: 2D, 2D array, cube or 3D.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiTextureViewDimension
{
    Texture2D,
    Texture2DArray,
    Cube,
    Texture3D
}
