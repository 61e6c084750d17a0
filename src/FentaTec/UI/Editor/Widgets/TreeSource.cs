using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.Input;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>What a hierarchy pane shows: its roots, each node's children and parent, a label, and optional decorations.</summary>
public sealed class TreeSource<T> where T : class
{
    /// <summary>The nodes that have no parent.</summary>
    public required Func<IEnumerable<T>> Roots { get; init; }

    /// <summary>A node's children.</summary>
    public required Func<T, IReadOnlyList<T>> Children { get; init; }

    /// <summary>The inverse of <see cref="Children"/>; null at the roots.</summary>
    public required Func<T, T?> Parent { get; init; }

    public required Func<T, string> Label { get; init; }

    /// <summary>
    /// Optional.
    /// </summary>
    public Func<T, bool>? HasChildren { get; init; }

    /// <summary>The row's icon.</summary>
    public Func<T, KitIcon>? Icon { get; init; }

    /// <summary>
    /// Text for a per-row button, given the node and a flag.
    /// </summary>
    public Func<T, bool, string>? RowButton { get; init; }

    /// <summary>
    /// Called with the node when its row button is clicked.
    /// </summary>
    public Action<T>? RowButtonClicked { get; init; }

    /// <summary>A node's own color.</summary>
    public Func<T, Bgra32?>? Tint { get; init; }

    /// <summary>
    /// Optional per-node test.
    /// </summary>
    public Func<T, bool>? Dimmed { get; init; }

    /// <summary>The row's icon tint.</summary>
    public Func<T, Bgra32?>? IconTint { get; init; }

    /// <summary>Secondary text for a node.</summary>
    public Func<T, string?>? Detail { get; init; }
}
