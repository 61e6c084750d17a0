using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Terrain;
using FentaTec.Editor.Viewport;
using FentaTec.UI.Editor;
using FentaTec.UI.Kit;

namespace FentaTec.Editor;

/// <summary>
/// The kind of value one row of the inspector grid can carry.
/// </summary>
internal enum ValueKind
{
    /// <summary>
    /// Default value: the row carries no typed asset or text reference.
    /// </summary>
    None,
    Model,
    Sound,
    Texture,
    /// <summary>
    /// Kept apart from TextKey so bracketed keys can be told from plain ones.
    /// </summary>
    BracketedTextKey,
    TextKey,
    Constant,
}
