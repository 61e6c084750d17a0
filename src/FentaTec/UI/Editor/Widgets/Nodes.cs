/*
 * Init-only records describing a node canvas: nodes hold input and output pins, wires join a pin
 * on one node to a pin on another by string ids, and frames are titled, coloured rectangles.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;

using System;
using System.Collections.Generic;

namespace FentaTec.UI.Editor.Widgets;

public sealed record CanvasPin(string Id, string Label, Bgra32 Colour, bool IsExec = false)
{
	public bool IsConnected { get; init; }
	public string? Value { get; init; }
	public bool IsToggle { get; init; }
	public bool IsOn { get; init; }
	public string? Tooltip { get; init; }
}


public sealed record CanvasNode
(
	string Id,
	string Title,
	UiVec2 Position,
	Bgra32 Header,
	IReadOnlyList<CanvasPin> Inputs,
	IReadOnlyList<CanvasPin> Outputs
)
{
	public string? Subtitle { get; init; }
	public string? Problem { get; init; }
	public bool IsError { get; init; }
	public bool Collapsed { get; init; }
	public bool IsEvent { get; init; }
	public IReadOnlyList<CanvasDetail> Details { get; init; } = Array.Empty<CanvasDetail>();
	public string? Tooltip { get; init; }
}

/// <summary>
/// The node and pin ids are plain strings; the record does not check that they name an existing
/// node or pin.
/// </summary>
public sealed record CanvasWire
(
	string FromNode, string FromPin,
	string ToNode, string ToPin,
	Bgra32 Colour
)
{
	/// <summary>
	/// Defaults to an empty array, so a wire made without points can be enumerated without a null
	/// check.
	/// </summary>
	public IReadOnlyList<UiVec2> Via { get; init; } = Array.Empty<UiVec2>();
	public bool IsExec { get; init; }
}

public sealed record CanvasFrame
(
	string Id, string Title, UiRect Bounds, Bgra32 Colour
)
{
	public bool IsComment { get; init; }
}
