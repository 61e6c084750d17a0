using System;
using System.Collections.Generic;
using FentaTec.Formats.Ilff;
namespace FentaTec.Editor.Panels;

/// <summary>One entry of the tree: a directory on a device, or a file inside one.</summary>
internal sealed class ContentNode(string name, string path, ContentNode? parent, bool isFolder, IresEntry? entry = null)
{
    public string Name { get; } = name;
    public string Path { get; } = path;
    public ContentNode? Parent { get; } = parent;
    public bool IsFolder { get; } = isFolder;

    /// <summary>The archive's own entry, or <c>null</c> for a file on a device.</summary>
    public IresEntry? Entry { get; } = entry;
    /// <summary>
    /// An archive is a file with a .res extension on a device, not an entry inside another archive.
    /// Only folders and archives can be expanded.
    /// </summary>
    public bool IsArchive => !IsFolder && Entry is null && Name.EndsWith(".res", StringComparison.OrdinalIgnoreCase);
    public bool IsContainer => IsFolder || IsArchive;

    public string Extension => System.IO.Path.GetExtension(Name).ToLowerInvariant();

    public void Forget() => _children = null;

    private List<ContentNode>? _children;

    /// <summary>
    /// Children are built once by the given lister and cached until Forget is called. Forget makes
    /// the next call list them again.
    /// </summary>
    public IReadOnlyList<ContentNode> Children(Func<ContentNode, List<ContentNode>> list)
        => _children ??= list(this);
}
