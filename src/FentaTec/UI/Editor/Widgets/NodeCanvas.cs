using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// A graph of nodes, wires and frames on a canvas that pans and zooms: what an
/// <see cref="INodeCanvasSource"/> holds, drawn. Every gesture that would change the graph — a
/// move, a wire, a delete, a comment — is handed back as a request, since the source is a
/// picture of a model this canvas does not own; the owner edits the model and hands over a new
/// source.
/// </summary>
/// <remarks>
/// <para>Positions are in graph units, the units a layout stores; <see cref="Zoom"/> is the
/// screen pixels per graph unit, the theme's scale at 100%. A node's size is fixed in graph units
/// (<see cref="SizeOf"/>), so where its pins are can be worked out without the canvas
/// (<see cref="PinAt"/>).</para>
/// <para>The left button selects, drags nodes, wires pins (Alt-click unwires one) and draws a
/// selection box over empty canvas; the middle or right button pans, and a right click that did
/// not pan asks for a context menu. The wheel zooms about the pointer.</para>
/// </remarks>
public sealed class NodeCanvas : EditorElement
{
    /// <summary>A node's width, in graph units.</summary>
    private const float NodeWidth = 220f;
    private const float TitleHeight = 24f;
    private const float SubtitleHeight = 14f;
    private const float PinRow = 22f;
    private const float DetailRow = 18f;
    private const float NodePadding = 6f;
    private const float FrameTitle = 24f;
    private const float Grip = 12f;
    private const float GridStep = 32f;
    /// <summary>How near, in pixels, a press must come to a pin or a reroute point to take it.</summary>
    private const float Reach = 8f;
    /// <summary>How far, in pixels, the pointer must travel before a press becomes a drag.</summary>
    private const float DragSlop = 3f;

    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    private INodeCanvasSource _source;
    private UiVec2 _pan;
    private float _zoom;
    private IReadOnlyCollection<string>? _pendingFrame;
    private bool _framePending;

    private Gesture _gesture;
    private MouseButton _button;
    private UiVec2 _pressAt;
    private UiVec2 _pointer;
    private bool _moved;
    private string? _target;
    private (string Node, string Pin, bool Output)? _linkFrom;
    private (CanvasWire Wire, int Index)? _reroute;
    private HashSet<string>? _marqueeBase;

    public NodeCanvas(EditorTheme theme, INodeCanvasSource source)
        : base(theme)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    private enum Gesture
    {
        None,
        Pan,
        Marquee,
        MoveNodes,
        Link,
        MoveFrame,
        ResizeFrame,
        MoveReroute,
    }

    /// <summary>Raised after a click or a box changed which nodes are selected; <see cref="Select"/> does not raise it.</summary>
    public event Action? SelectionChanged;

    /// <summary>The nodes dragged, and how far in graph units.</summary>
    public event Action<IReadOnlyCollection<string>, UiVec2>? MoveRequested;

    /// <summary>A frame dragged by its title, and how far in graph units.</summary>
    public event Action<string, UiVec2>? FrameMoveRequested;

    /// <summary>A frame's corner dragged: the frame and its new size in graph units.</summary>
    public event Action<string, UiVec2>? FrameResizeRequested;

    /// <summary>A right click on a frame: the frame and where, in graph units.</summary>
    public event Action<string, UiVec2>? FrameContextRequested;

    /// <summary>A wire drawn: from an output (node, pin) to an input (node, pin).</summary>
    public event Action<string, string, string, string>? LinkRequested;

    /// <summary>Alt-click on a pin: its node and pin.</summary>
    public event Action<string, string>? UnlinkRequested;

    /// <summary>A wire dragged from a pin and let go over nothing: the pin, whether it is an
    /// output, and where in graph units.</summary>
    public event Action<string, string, bool, UiVec2>? LinkDroppedOnEmpty;

    /// <summary>Delete with nodes selected.</summary>
    public event Action<IReadOnlyCollection<string>>? DeleteRequested;

    /// <summary>C pressed: a comment round the selection.</summary>
    public event Action? CommentRequested;

    /// <summary>A click on an input's value: its node and pin.</summary>
    public event Action<string, string>? ValueClicked;

    /// <summary>Ctrl+F.</summary>
    public event Action? FindRequested;

    /// <summary>Ctrl+C with nodes selected.</summary>
    public event Action<IReadOnlyCollection<string>>? CopyRequested;

    /// <summary>Ctrl+V: where the pointer is, in graph units.</summary>
    public event Action<UiVec2>? PasteRequested;

    /// <summary>Ctrl+D with nodes selected.</summary>
    public event Action<IReadOnlyCollection<string>>? DuplicateRequested;

    /// <summary>Alt+Left.</summary>
    public event Action? BackRequested;

    /// <summary>Alt+Right.</summary>
    public event Action? ForwardRequested;

    /// <summary>A double click on a wire: the wire, where among its points the new one goes, and
    /// where in graph units.</summary>
    public event Action<CanvasWire, int, UiVec2>? RerouteAddRequested;

    /// <summary>A wire's reroute point dragged: the wire, which point and where to, in graph units.</summary>
    public event Action<CanvasWire, int, UiVec2>? RerouteMoveRequested;

    /// <summary>A double click on a reroute point: the wire and which point.</summary>
    public event Action<CanvasWire, int>? RerouteRemoveRequested;

    /// <summary>A double click: the node under it (null over empty canvas) and where, in graph units.</summary>
    public event Action<string?, UiVec2>? DoubleClicked;

    /// <summary>A right click that did not pan: the node under it (null over empty canvas) and
    /// where, in graph units.</summary>
    public event Action<string?, UiVec2>? ContextRequested;

    /// <summary>What is drawn. A new source keeps the selection of the nodes it still has.</summary>
    public INodeCanvasSource Source
    {
        get => _source;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _source = value;
            _selected.IntersectWith(value.Nodes.Select(n => n.Id));
        }
    }

    /// <summary>The ids of the selected nodes.</summary>
    public IReadOnlyCollection<string> Selected => _selected;

    /// <summary>Screen pixels per graph unit; the theme's scale at 100%.</summary>
    public float Zoom => _zoom > 0f ? _zoom : Theme.Scale;

    public override bool Focusable => true;

    public override EditorCursor Cursor => _gesture == Gesture.Pan ? EditorCursor.Move : EditorCursor.Arrow;

    /// <summary>The box a node takes, in graph units: its header, a row per pin pair, its details
    /// and its problem; only the header when it is collapsed.</summary>
    public static UiRect SizeOf(CanvasNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var height = HeaderOf(node);
        if (!node.Collapsed)
        {
            height += Math.Max(node.Inputs.Count, node.Outputs.Count) * PinRow
                + node.Details.Count * DetailRow
                + (node.Problem is null ? 0f : DetailRow);
        }

        return new UiRect(node.Position.X, node.Position.Y, NodeWidth, height + NodePadding);
    }

    /// <summary>Where a node's pin sits, in graph units: on its left edge for an input, its right
    /// for an output, in the pin's row; on the header of a collapsed node or for a pin it lacks.</summary>
    public static UiVec2 PinAt(CanvasNode node, string pinId, bool output)
    {
        ArgumentNullException.ThrowIfNull(node);
        var pins = output ? node.Outputs : node.Inputs;
        var index = -1;
        for (var i = 0; i < pins.Count; i++)
        {
            if (pins[i].Id == pinId)
            {
                index = i;
                break;
            }
        }

        var x = node.Position.X + (output ? NodeWidth : 0f);
        var y = node.Collapsed || index < 0
            ? node.Position.Y + TitleHeight * 0.5f
            : node.Position.Y + HeaderOf(node) + index * PinRow + PinRow * 0.5f;
        return new UiVec2(x, y);
    }

    /// <summary>Selects exactly <paramref name="ids"/>, those the source has, without raising
    /// <see cref="SelectionChanged"/>.</summary>
    public void Select(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        _selected.Clear();
        var present = _source.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (present.Contains(id))
            {
                _selected.Add(id);
            }
        }
    }

    /// <summary>
    /// Fits <paramref name="ids"/> in view — every node and frame for null — zoomed in no further
    /// than 100%. Asked before the canvas has a size, it happens once it has one.
    /// </summary>
    public void Frame(IEnumerable<string>? ids)
    {
        IReadOnlyCollection<string>? wanted = ids is null ? null : ids.ToHashSet(StringComparer.Ordinal);
        if (Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            _pendingFrame = wanted;
            _framePending = true;
            return;
        }

        _framePending = false;
        var boxes = _source.Nodes.Where(n => wanted is null || wanted.Contains(n.Id)).Select(SizeOf).ToList();
        if (wanted is null)
        {
            boxes.AddRange(_source.Frames.Select(f => f.Bounds));
        }

        if (boxes.Count == 0)
        {
            return;
        }

        var left = boxes.Min(b => b.X) - 40f;
        var top = boxes.Min(b => b.Y) - 40f;
        var right = boxes.Max(b => b.Right) + 40f;
        var bottom = boxes.Max(b => b.Bottom) + 40f;
        var fit = MathF.Min(Bounds.Width / MathF.Max(1f, right - left), Bounds.Height / MathF.Max(1f, bottom - top));
        _zoom = Math.Clamp(fit, MinimumZoom, Theme.Scale);
        // Centred: the middle of the boxes lands on the middle of the view.
        _pan = new UiVec2(
            (left + right) * 0.5f - Bounds.Width * 0.5f / _zoom,
            (top + bottom) * 0.5f - Bounds.Height * 0.5f / _zoom);
    }

    private float MinimumZoom => Theme.Scale * 0.1f;

    private float MaximumZoom => Theme.Scale * 2.5f;

    private static float HeaderOf(CanvasNode node) =>
        TitleHeight + (node.Subtitle is null ? 0f : SubtitleHeight);

    private UiVec2 ToScreen(UiVec2 graph) =>
        new(Bounds.X + (graph.X - _pan.X) * Zoom, Bounds.Y + (graph.Y - _pan.Y) * Zoom);

    private UiVec2 ToGraph(UiVec2 screen) =>
        new(_pan.X + (screen.X - Bounds.X) / Zoom, _pan.Y + (screen.Y - Bounds.Y) / Zoom);

    private UiRect ToScreen(UiRect graph)
    {
        var at = ToScreen(new UiVec2(graph.X, graph.Y));
        return new UiRect(at.X, at.Y, graph.Width * Zoom, graph.Height * Zoom);
    }

    /// <summary>How far a drag has carried things, in graph units.</summary>
    private UiVec2 DragDelta => (_pointer - _pressAt) * (1f / Zoom);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        if (_framePending && contentRect.Width > 0f && contentRect.Height > 0f)
        {
            Frame(_pendingFrame);
        }
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        _button = e.Button;
        _pressAt = e.Position;
        _pointer = e.Position;
        _moved = false;
        _target = null;

        if (e.Button is MouseButton.Middle or MouseButton.Right)
        {
            _gesture = Gesture.Pan;
            return true;
        }

        if (e.Button != PointerButton.Primary)
        {
            return false;
        }

        var graph = ToGraph(e.Position);
        if (e.ClickCount == 2)
        {
            DoubleClick(e.Position, graph);
            _gesture = Gesture.None;
            return true;
        }

        if (PinUnder(e.Position) is { } pin)
        {
            if (e.Alt)
            {
                UnlinkRequested?.Invoke(pin.Node, pin.Pin);
                _gesture = Gesture.None;
                return true;
            }

            _linkFrom = pin;
            _gesture = Gesture.Link;
            return true;
        }

        if (ValueUnder(e.Position) is { } value)
        {
            ValueClicked?.Invoke(value.Node, value.Pin);
            _gesture = Gesture.None;
            return true;
        }

        if (NodeUnder(e.Position) is { } node)
        {
            var changed = false;
            if (e.Control)
            {
                changed = _selected.Remove(node.Id) || _selected.Add(node.Id);
            }
            else if (e.Shift)
            {
                changed = _selected.Add(node.Id);
            }
            else if (!_selected.Contains(node.Id))
            {
                _selected.Clear();
                _selected.Add(node.Id);
                changed = true;
            }

            if (changed)
            {
                SelectionChanged?.Invoke();
            }

            // Only what is still selected moves; a ctrl-click that dropped the node moves nothing.
            _gesture = _selected.Contains(node.Id) ? Gesture.MoveNodes : Gesture.None;
            return true;
        }

        if (RerouteUnder(e.Position) is { } reroute)
        {
            _reroute = reroute;
            _gesture = Gesture.MoveReroute;
            return true;
        }

        if (FrameUnder(e.Position) is { } frame)
        {
            _target = frame.Frame.Id;
            _gesture = frame.Grip ? Gesture.ResizeFrame : Gesture.MoveFrame;
            return true;
        }

        // Over empty canvas a box selects; with Ctrl or Shift it adds to what is selected.
        _marqueeBase = e.Control || e.Shift ? new HashSet<string>(_selected, StringComparer.Ordinal) : [];
        if (!e.Control && !e.Shift && _selected.Count > 0)
        {
            _selected.Clear();
            SelectionChanged?.Invoke();
        }

        _gesture = Gesture.Marquee;
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        var previous = _pointer;
        _pointer = e.Position;
        if (!_moved && UiVec2.Distance(_pressAt, e.Position) > DragSlop)
        {
            _moved = true;
        }

        if (!IsCapturing)
        {
            UpdateTooltip(e.Position);
            return;
        }

        if (_gesture == Gesture.Pan)
        {
            _pan -= (e.Position - previous) * (1f / Zoom);
        }
    }

    protected internal override void OnPointerUp(in PointerEvent e)
    {
        _pointer = e.Position;
        var gesture = _gesture;
        _gesture = Gesture.None;
        var graph = ToGraph(e.Position);
        switch (gesture)
        {
            case Gesture.Pan when _button == MouseButton.Right && !_moved:
                if (NodeUnder(e.Position) is { } node)
                {
                    ContextRequested?.Invoke(node.Id, graph);
                }
                else if (FrameUnder(e.Position) is { } frame)
                {
                    FrameContextRequested?.Invoke(frame.Frame.Id, graph);
                }
                else
                {
                    ContextRequested?.Invoke(null, graph);
                }

                break;

            case Gesture.MoveNodes when _moved && _selected.Count > 0:
                MoveRequested?.Invoke(_selected.ToArray(), DragDelta);
                break;

            case Gesture.Link when _moved && _linkFrom is { } from:
                if (PinUnder(e.Position) is { } to && to.Output != from.Output && to.Node != from.Node)
                {
                    if (from.Output)
                    {
                        LinkRequested?.Invoke(from.Node, from.Pin, to.Node, to.Pin);
                    }
                    else
                    {
                        LinkRequested?.Invoke(to.Node, to.Pin, from.Node, from.Pin);
                    }
                }
                else if (NodeUnder(e.Position) is null)
                {
                    LinkDroppedOnEmpty?.Invoke(from.Node, from.Pin, from.Output, graph);
                }

                break;

            case Gesture.Marquee:
                SelectInBox();
                break;

            case Gesture.MoveFrame when _moved && _target is { } moved:
                FrameMoveRequested?.Invoke(moved, DragDelta);
                break;

            case Gesture.ResizeFrame when _moved && _target is { } resized
                && _source.Frames.FirstOrDefault(f => f.Id == resized) is { } sized:
                FrameResizeRequested?.Invoke(resized, ResizedFrame(sized));
                break;

            case Gesture.MoveReroute when _moved && _reroute is { } point:
                RerouteMoveRequested?.Invoke(point.Wire, point.Index, graph);
                break;
        }

        _linkFrom = null;
        _reroute = null;
        _marqueeBase = null;
        _target = null;
    }

    protected internal override void OnCaptureLost()
    {
        _gesture = Gesture.None;
        _linkFrom = null;
        _reroute = null;
        _marqueeBase = null;
        _target = null;
    }

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        // The point under the pointer stays under it.
        var anchor = ToGraph(position);
        _zoom = Math.Clamp(Zoom * MathF.Pow(1.15f, notches), MinimumZoom, MaximumZoom);
        _pan = new UiVec2(anchor.X - (position.X - Bounds.X) / _zoom, anchor.Y - (position.Y - Bounds.Y) / _zoom);
        return true;
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        if (e.Alt)
        {
            switch (e.Key)
            {
                case KeyCode.LeftArrow:
                    BackRequested?.Invoke();
                    return true;
                case KeyCode.RightArrow:
                    ForwardRequested?.Invoke();
                    return true;
            }

            return false;
        }

        if (e.Control)
        {
            switch (e.Key)
            {
                case KeyCode.A:
                    _selected.Clear();
                    _selected.UnionWith(_source.Nodes.Select(n => n.Id));
                    SelectionChanged?.Invoke();
                    return true;
                case KeyCode.C when _selected.Count > 0:
                    CopyRequested?.Invoke(_selected.ToArray());
                    return true;
                case KeyCode.V:
                    PasteRequested?.Invoke(ToGraph(Bounds.Contains(_pointer) ? _pointer : Bounds.Center));
                    return true;
                case KeyCode.D when _selected.Count > 0:
                    DuplicateRequested?.Invoke(_selected.ToArray());
                    return true;
                case KeyCode.F:
                    FindRequested?.Invoke();
                    return true;
            }

            return false;
        }

        switch (e.Key)
        {
            case KeyCode.Delete or KeyCode.Backspace when _selected.Count > 0:
                DeleteRequested?.Invoke(_selected.ToArray());
                return true;
            case KeyCode.Home:
                Frame(null);
                return true;
            case KeyCode.F:
                Frame(_selected.Count > 0 ? _selected.ToArray() : null);
                return true;
            case KeyCode.C when e.Modifiers == KeyModifiers.None:
                CommentRequested?.Invoke();
                return true;
            case KeyCode.Escape when _gesture != Gesture.None || _selected.Count > 0:
                _gesture = Gesture.None;
                _selected.Clear();
                SelectionChanged?.Invoke();
                return true;
        }

        return false;
    }

    protected override void OnDraw(UiPainter painter)
    {
        if (Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            return;
        }

        painter.FillRect(Bounds, Theme.Input);
        painter.PushClip(Bounds);
        DrawGrid(painter);

        var nodes = _source.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        foreach (var frame in _source.Frames)
        {
            DrawFrame(painter, frame);
        }

        foreach (var wire in _source.Wires)
        {
            if (nodes.TryGetValue(wire.FromNode, out var from) && nodes.TryGetValue(wire.ToNode, out var to))
            {
                DrawWire(painter, wire, from, to);
            }
        }

        if (_gesture == Gesture.Link && _moved && _linkFrom is { } link && nodes.TryGetValue(link.Node, out var linked))
        {
            var start = ToScreen(PinAt(linked, link.Pin, link.Output));
            var colour = PinOf(linked, link.Pin, link.Output)?.Colour ?? Theme.Accent;
            if (link.Output)
            {
                DrawCurve(painter, start, _pointer, colour, Theme.Px(2f));
            }
            else
            {
                DrawCurve(painter, _pointer, start, colour, Theme.Px(2f));
            }
        }

        foreach (var node in _source.Nodes)
        {
            DrawNode(painter, node);
        }

        if (_gesture == Gesture.Marquee && _moved)
        {
            var box = UiRect.FromEdges(MathF.Min(_pressAt.X, _pointer.X), MathF.Min(_pressAt.Y, _pointer.Y),
                MathF.Max(_pressAt.X, _pointer.X), MathF.Max(_pressAt.Y, _pointer.Y));
            painter.FillRect(box, Theme.Accent.WithAlpha(40));
            painter.StrokeRect(box, Theme.Hairline, Theme.Accent);
        }

        painter.PopClip();
    }

    private void DrawGrid(UiPainter painter)
    {
        var step = GridStep * Zoom;
        // A grid finer than a few pixels would only be a grey wash.
        if (step < 8f)
        {
            return;
        }

        var line = Theme.Border.WithAlpha(70);
        var x = Bounds.X - (_pan.X * Zoom % step + step) % step;
        for (; x < Bounds.Right; x += step)
        {
            painter.FillRect(new UiRect(MathF.Round(x), Bounds.Y, 1f, Bounds.Height), line);
        }

        var y = Bounds.Y - (_pan.Y * Zoom % step + step) % step;
        for (; y < Bounds.Bottom; y += step)
        {
            painter.FillRect(new UiRect(Bounds.X, MathF.Round(y), Bounds.Width, 1f), line);
        }
    }

    private void DrawFrame(UiPainter painter, CanvasFrame frame)
    {
        var bounds = frame.Bounds;
        if (_target == frame.Id && _moved)
        {
            if (_gesture == Gesture.MoveFrame)
            {
                bounds = bounds with { X = bounds.X + DragDelta.X, Y = bounds.Y + DragDelta.Y };
            }
            else if (_gesture == Gesture.ResizeFrame)
            {
                var size = ResizedFrame(frame);
                bounds = bounds with { Width = size.X, Height = size.Y };
            }
        }

        var rect = ToScreen(bounds);
        painter.FillRect(rect, frame.Colour.WithAlpha(frame.IsComment ? (byte)48 : (byte)28));
        painter.StrokeRect(rect, Theme.Hairline, frame.Colour.WithAlpha(170));
        var title = new UiRect(rect.X, rect.Y, rect.Width, MathF.Min(rect.Height, FrameTitle * Zoom));
        painter.FillRect(title, frame.Colour.WithAlpha(110));
        var titleSize = TextSize(Theme.TextSize);
        if (titleSize > 4f)
        {
            painter.DrawText(Theme.StrongFont, Fit(Theme.StrongFont, frame.Title, titleSize, title.Width - 8f * Zoom).AsSpan(),
                new UiVec2(MathF.Round(title.X + 6f * Zoom), MathF.Round(title.Y + (title.Height - Theme.StrongFont.LineHeight(titleSize)) * 0.5f)),
                titleSize, Theme.Text);
        }

        // The corner grip.
        var grip = Grip * Zoom;
        painter.FillTriangle(new UiVec2(rect.Right, rect.Bottom - grip), new UiVec2(rect.Right, rect.Bottom),
            new UiVec2(rect.Right - grip, rect.Bottom), frame.Colour.WithAlpha(170));
    }

    private void DrawWire(UiPainter painter, CanvasWire wire, CanvasNode from, CanvasNode to)
    {
        var points = WirePoints(wire, from, to);
        var thickness = Theme.Px(wire.IsExec ? 2.5f : 1.8f) * MathF.Max(0.6f, Zoom / Theme.Scale);
        for (var i = 0; i + 1 < points.Count; i++)
        {
            DrawCurve(painter, points[i], points[i + 1], wire.Colour, thickness);
        }

        for (var i = 0; i < wire.Via.Count; i++)
        {
            painter.FillDot(points[i + 1], Theme.Px(4f), wire.Colour);
        }
    }

    /// <summary>The screen points a wire runs through: its output pin, each reroute point, its input
    /// pin, with what a drag in progress is moving.</summary>
    private List<UiVec2> WirePoints(CanvasWire wire, CanvasNode from, CanvasNode to)
    {
        var offsetFrom = IsMoving(from.Id) ? DragDelta : UiVec2.Zero;
        var offsetTo = IsMoving(to.Id) ? DragDelta : UiVec2.Zero;
        var points = new List<UiVec2>(wire.Via.Count + 2) { ToScreen(PinAt(from, wire.FromPin, true) + offsetFrom) };
        for (var i = 0; i < wire.Via.Count; i++)
        {
            var via = wire.Via[i];
            if (_gesture == Gesture.MoveReroute && _moved && _reroute is { } held && ReferenceEquals(held.Wire, wire) && held.Index == i)
            {
                points.Add(_pointer);
                continue;
            }

            points.Add(ToScreen(via));
        }

        points.Add(ToScreen(PinAt(to, wire.ToPin, false) + offsetTo));
        return points;
    }

    private bool IsMoving(string id) => _gesture == Gesture.MoveNodes && _moved && _selected.Contains(id);

    /// <summary>A wire's curve: leaving to the right and arriving from the left, as pins face.</summary>
    private static void DrawCurve(UiPainter painter, UiVec2 from, UiVec2 to, Bgra32 colour, float thickness)
    {
        var reach = MathF.Max(30f, MathF.Abs(to.X - from.X) * 0.5f);
        var c1 = new UiVec2(from.X + reach, from.Y);
        var c2 = new UiVec2(to.X - reach, to.Y);
        var previous = from;
        const int Steps = 20;
        for (var i = 1; i <= Steps; i++)
        {
            var next = Bezier(from, c1, c2, to, i / (float)Steps);
            painter.StrokeLine(previous, next, thickness, colour);
            previous = next;
        }
    }

    private static UiVec2 Bezier(UiVec2 a, UiVec2 b, UiVec2 c, UiVec2 d, float t)
    {
        var u = 1f - t;
        return a * (u * u * u) + b * (3f * u * u * t) + c * (3f * u * t * t) + d * (t * t * t);
    }

    private void DrawNode(UiPainter painter, CanvasNode node)
    {
        var box = SizeOf(node);
        if (IsMoving(node.Id))
        {
            box = box with { X = box.X + DragDelta.X, Y = box.Y + DragDelta.Y };
        }

        var rect = ToScreen(box);
        if (rect.Right < Bounds.X || rect.X > Bounds.Right || rect.Bottom < Bounds.Y || rect.Y > Bounds.Bottom)
        {
            return;
        }

        var selected = _selected.Contains(node.Id);
        var border = selected ? Theme.Accent
            : node.IsError ? Theme.Error
            : node.Problem is not null ? Theme.Warning
            : Theme.BorderStrong;
        EditorDraw.Shadow(painter, Theme, rect);
        EditorDraw.Frame(painter, Theme, rect, Theme.Popup, border);
        if (selected)
        {
            painter.StrokeRect(rect, Theme.Px(2f), Theme.Accent);
        }

        var header = new UiRect(rect.X + Theme.Hairline, rect.Y + Theme.Hairline, rect.Width - Theme.Hairline * 2, HeaderOf(node) * Zoom - Theme.Hairline);
        painter.FillRect(header, node.IsEvent ? node.Header : node.Header.WithAlpha(220));
        if (node.IsEvent)
        {
            // An event starts its chain: its header carries a bar on the left.
            painter.FillRect(new UiRect(header.X, header.Y, Theme.Px(3f), header.Height), Theme.Accent);
        }

        var size = TextSize(Theme.TextSize);
        var small = TextSize(Theme.SmallTextSize);
        var pad = 8f * Zoom;
        // Below a readable size the node is drawn as a card without text.
        var readable = size > 5f;
        if (readable)
        {
            var strong = Theme.StrongFont;
            painter.DrawText(strong, Fit(strong, node.Title, size, header.Width - pad * 2).AsSpan(),
                new UiVec2(MathF.Round(rect.X + pad), MathF.Round(rect.Y + (TitleHeight * Zoom - strong.LineHeight(size)) * 0.5f)), size, Theme.Text);
            if (node.Subtitle is { } subtitle)
            {
                painter.DrawText(Theme.SmallFont, Fit(Theme.SmallFont, subtitle, small, header.Width - pad * 2).AsSpan(),
                    new UiVec2(MathF.Round(rect.X + pad), MathF.Round(rect.Y + TitleHeight * Zoom - 3f * Zoom)), small, Theme.TextMuted);
            }
        }

        if (node.Collapsed)
        {
            return;
        }

        var rowTop = rect.Y + HeaderOf(node) * Zoom;
        for (var i = 0; i < node.Inputs.Count; i++)
        {
            DrawPin(painter, node.Inputs[i], new UiVec2(rect.X, rowTop + (i + 0.5f) * PinRow * Zoom), output: false, rect, readable, size);
        }

        for (var i = 0; i < node.Outputs.Count; i++)
        {
            DrawPin(painter, node.Outputs[i], new UiVec2(rect.Right, rowTop + (i + 0.5f) * PinRow * Zoom), output: true, rect, readable, size);
        }

        if (!readable)
        {
            return;
        }

        var y = rowTop + Math.Max(node.Inputs.Count, node.Outputs.Count) * PinRow * Zoom;
        foreach (var detail in node.Details)
        {
            var label = Fit(Theme.SmallFont, detail.Label, small, rect.Width * 0.4f);
            painter.DrawText(Theme.SmallFont, label.AsSpan(), new UiVec2(MathF.Round(rect.X + pad), MathF.Round(y + 2f * Zoom)), small, Theme.TextMuted);
            var valueX = rect.X + pad + rect.Width * 0.42f;
            painter.DrawText(Theme.SmallFont, Fit(Theme.SmallFont, detail.Value, small, rect.Right - pad - valueX).AsSpan(),
                new UiVec2(MathF.Round(valueX), MathF.Round(y + 2f * Zoom)), small, Theme.Text);
            y += DetailRow * Zoom;
        }

        if (node.Problem is { } problem)
        {
            painter.DrawText(Theme.SmallFont, Fit(Theme.SmallFont, problem, small, rect.Width - pad * 2).AsSpan(),
                new UiVec2(MathF.Round(rect.X + pad), MathF.Round(y + 2f * Zoom)), small, node.IsError ? Theme.Error : Theme.Warning);
        }
    }

    private void DrawPin(UiPainter painter, CanvasPin pin, UiVec2 at, bool output, UiRect node, bool readable, float size)
    {
        var radius = MathF.Max(2f, 5f * Zoom);
        if (pin.IsExec)
        {
            // An exec pin is an arrowhead pointing the way the chain runs.
            var a = new UiVec2(at.X - radius, at.Y - radius);
            var b = new UiVec2(at.X + radius, at.Y);
            var c = new UiVec2(at.X - radius, at.Y + radius);
            painter.FillTriangle(a, b, c, pin.Colour);
            if (!pin.IsConnected)
            {
                var inset = radius * 0.45f;
                painter.FillTriangle(new UiVec2(a.X + inset, a.Y + inset * 1.6f), new UiVec2(b.X - inset * 1.6f, b.Y),
                    new UiVec2(c.X + inset, c.Y - inset * 1.6f), Theme.Popup);
            }
        }
        else
        {
            painter.FillDot(at, radius, pin.Colour);
            if (!pin.IsConnected)
            {
                painter.FillDot(at, radius * 0.55f, Theme.Popup);
            }
        }

        if (!readable)
        {
            return;
        }

        var font = Theme.Font;
        var pad = 10f * Zoom;
        var top = MathF.Round(at.Y - font.LineHeight(size) * 0.5f);
        var half = node.Width * 0.5f - pad;
        if (output)
        {
            var label = Fit(font, pin.Label, size, half);
            var width = font.MeasureWidth(label.AsSpan(), size);
            painter.DrawText(font, label.AsSpan(), new UiVec2(MathF.Round(at.X - pad - width), top), size, Theme.TextMuted);
            return;
        }

        var text = Fit(font, pin.Label, size, half);
        painter.DrawText(font, text.AsSpan(), new UiVec2(MathF.Round(at.X + pad), top), size, Theme.TextMuted);
        if (ValueBox(pin, at, node) is { } box)
        {
            EditorDraw.Frame(painter, Theme, box, Theme.Input, Theme.Border);
            var shown = pin.IsToggle ? (pin.IsOn ? "On" : "Off") : pin.Value ?? string.Empty;
            painter.DrawText(font, Fit(font, shown, size, box.Width - 6f * Zoom).AsSpan(),
                new UiVec2(MathF.Round(box.X + 3f * Zoom), top), size, pin.IsToggle && pin.IsOn ? Theme.Accent : Theme.Text);
        }
    }

    /// <summary>Where an input's value is shown, on the right half of its row, in screen pixels;
    /// null for a pin with no value to show or edit.</summary>
    private UiRect? ValueBox(CanvasPin pin, UiVec2 at, UiRect node)
    {
        if (pin.IsExec || (pin.Value is null && !pin.IsToggle))
        {
            return null;
        }

        var height = (PinRow - 6f) * Zoom;
        var left = node.X + node.Width * 0.5f;
        return new UiRect(left, at.Y - height * 0.5f, node.Right - 8f * Zoom - left, height);
    }

    /// <summary>A text size as the zoom draws it.</summary>
    private float TextSize(float size) => size * Zoom / Theme.Scale;

    private static string Fit(UiFont font, string text, float size, float width) =>
        width <= 0f ? string.Empty : EditorDraw.Fit(font, text, size, width);

    private static CanvasPin? PinOf(CanvasNode node, string pinId, bool output) =>
        (output ? node.Outputs : node.Inputs).FirstOrDefault(p => p.Id == pinId);

    /// <summary>The topmost node under a screen point: the last drawn wins.</summary>
    private CanvasNode? NodeUnder(UiVec2 point)
    {
        for (var i = _source.Nodes.Count - 1; i >= 0; i--)
        {
            if (ToScreen(SizeOf(_source.Nodes[i])).Contains(point))
            {
                return _source.Nodes[i];
            }
        }

        return null;
    }

    /// <summary>The pin within reach of a screen point, on the topmost node that has one there.</summary>
    private (string Node, string Pin, bool Output)? PinUnder(UiVec2 point)
    {
        var reach = Theme.Px(Reach);
        for (var i = _source.Nodes.Count - 1; i >= 0; i--)
        {
            var node = _source.Nodes[i];
            if (node.Collapsed)
            {
                continue;
            }

            foreach (var (pins, output) in new[] { (node.Inputs, false), (node.Outputs, true) })
            {
                foreach (var pin in pins)
                {
                    if (UiVec2.Distance(ToScreen(PinAt(node, pin.Id, output)), point) <= reach)
                    {
                        return (node.Id, pin.Id, output);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>The input whose value box is under a screen point.</summary>
    private (string Node, string Pin)? ValueUnder(UiVec2 point)
    {
        for (var i = _source.Nodes.Count - 1; i >= 0; i--)
        {
            var node = _source.Nodes[i];
            var rect = ToScreen(SizeOf(node));
            if (node.Collapsed || !rect.Contains(point))
            {
                continue;
            }

            foreach (var pin in node.Inputs)
            {
                if (ValueBox(pin, ToScreen(PinAt(node, pin.Id, false)), rect) is { } box && box.Contains(point))
                {
                    return (node.Id, pin.Id);
                }
            }

            return null;
        }

        return null;
    }

    /// <summary>The frame whose title bar or corner grip is under a screen point, the last drawn first.</summary>
    private (CanvasFrame Frame, bool Grip)? FrameUnder(UiVec2 point)
    {
        var frames = _source.Frames;
        for (var i = frames.Count - 1; i >= 0; i--)
        {
            var rect = ToScreen(frames[i].Bounds);
            var grip = Grip * Zoom;
            if (new UiRect(rect.Right - grip, rect.Bottom - grip, grip, grip).Contains(point))
            {
                return (frames[i], true);
            }

            if (new UiRect(rect.X, rect.Y, rect.Width, MathF.Min(rect.Height, FrameTitle * Zoom)).Contains(point))
            {
                return (frames[i], false);
            }
        }

        return null;
    }

    /// <summary>The reroute point within reach of a screen point.</summary>
    private (CanvasWire Wire, int Index)? RerouteUnder(UiVec2 point)
    {
        var reach = Theme.Px(Reach);
        foreach (var wire in _source.Wires)
        {
            for (var i = 0; i < wire.Via.Count; i++)
            {
                if (UiVec2.Distance(ToScreen(wire.Via[i]), point) <= reach)
                {
                    return (wire, i);
                }
            }
        }

        return null;
    }

    private void DoubleClick(UiVec2 screen, UiVec2 graph)
    {
        if (RerouteUnder(screen) is { } reroute)
        {
            RerouteRemoveRequested?.Invoke(reroute.Wire, reroute.Index);
            return;
        }

        if (NodeUnder(screen) is { } node)
        {
            DoubleClicked?.Invoke(node.Id, graph);
            return;
        }

        // A double click on a wire bends it there; anywhere else is empty canvas.
        var nodes = _source.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        var reach = Theme.Px(Reach);
        foreach (var wire in _source.Wires)
        {
            if (!nodes.TryGetValue(wire.FromNode, out var from) || !nodes.TryGetValue(wire.ToNode, out var to))
            {
                continue;
            }

            var points = WirePoints(wire, from, to);
            for (var segment = 0; segment + 1 < points.Count; segment++)
            {
                if (NearCurve(points[segment], points[segment + 1], screen, reach))
                {
                    RerouteAddRequested?.Invoke(wire, segment, graph);
                    return;
                }
            }
        }

        DoubleClicked?.Invoke(null, graph);
    }

    private static bool NearCurve(UiVec2 from, UiVec2 to, UiVec2 point, float reach)
    {
        var span = MathF.Max(30f, MathF.Abs(to.X - from.X) * 0.5f);
        var c1 = new UiVec2(from.X + span, from.Y);
        var c2 = new UiVec2(to.X - span, to.Y);
        var previous = from;
        const int Steps = 20;
        for (var i = 1; i <= Steps; i++)
        {
            var next = Bezier(from, c1, c2, to, i / (float)Steps);
            if (UiVec2.DistanceToSegment(point, previous, next) <= reach)
            {
                return true;
            }

            previous = next;
        }

        return false;
    }

    /// <summary>The box drawn selects every node it touches, on top of what Ctrl or Shift kept.</summary>
    private void SelectInBox()
    {
        if (!_moved)
        {
            return;
        }

        var box = UiRect.FromEdges(MathF.Min(_pressAt.X, _pointer.X), MathF.Min(_pressAt.Y, _pointer.Y),
            MathF.Max(_pressAt.X, _pointer.X), MathF.Max(_pressAt.Y, _pointer.Y));
        _selected.Clear();
        if (_marqueeBase is { } kept)
        {
            _selected.UnionWith(kept);
        }

        foreach (var node in _source.Nodes)
        {
            var rect = ToScreen(SizeOf(node));
            if (rect.X < box.Right && rect.Right > box.X && rect.Y < box.Bottom && rect.Bottom > box.Y)
            {
                _selected.Add(node.Id);
            }
        }

        SelectionChanged?.Invoke();
    }

    /// <summary>A frame's size as the corner drag leaves it, never under a title's worth.</summary>
    private UiVec2 ResizedFrame(CanvasFrame frame) =>
        new(MathF.Max(FrameTitle * 2f, frame.Bounds.Width + DragDelta.X),
            MathF.Max(FrameTitle * 2f, frame.Bounds.Height + DragDelta.Y));

    /// <summary>The hovered pin's or node's own words, as the tooltip.</summary>
    private void UpdateTooltip(UiVec2 point)
    {
        if (PinUnder(point) is { } pin
            && _source.Nodes.FirstOrDefault(n => n.Id == pin.Node) is { } owner
            && PinOf(owner, pin.Pin, pin.Output) is { } found)
        {
            Tooltip = found.Tooltip;
            return;
        }

        Tooltip = NodeUnder(point)?.Tooltip;
    }
}
