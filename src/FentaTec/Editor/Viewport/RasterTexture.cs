using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;

namespace FentaTec.Editor.Viewport;

/// <summary>One decoded texture, kept raw: its size, its pixels and whether it is drawn with an
/// alpha test.</summary>
internal sealed record RasterTexture(int Width, int Height, Bgra32[] Pixels, bool AlphaTest);
