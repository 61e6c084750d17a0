/*
 * Lists the type filters a content browser can apply, including All.
 */
using FentaTec.Host.Editor;

namespace FentaTec.Editor.Panels;

/// <summary>Content-browser type filter.</summary>
internal enum ContentFilter
{
    All,
    Textures,
    Models,
    Sounds,
    Scripts,
}
