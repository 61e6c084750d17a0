/*
 * Models an editor dock layout as a tree of tab groups and weighted splits, and converts it to and
 * from a compact text form. Write walks the tree recursively, emitting T(...) for tab groups and
 * H(...) or V(...) with ratio:child pairs for splits. Read parses that text back with a shared
 * cursor, resolving panel ids through the supplied dictionary. Prune then tidies the result by
 * dropping empty groups, collapsing one-child splits and renormalizing ratios.
 */
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Docking;

/// <summary>Group of tabbed native panels sharing a content rectangle.</summary>
public sealed class DockTabs : DockNode
{
    private int activeIndex;
    public List<DockPanel> Panels { get; } = new();
    public int Active
    {
        // The stored index is clamped on read, so a stale value stays usable after panels are
        // removed: with 3 panels, a stored 5 reads as 2, and an empty group reads as -1.
        get => Panels.Count == 0 ? -1 : Math.Clamp(activeIndex, 0, Panels.Count - 1);
        set => activeIndex = value;
    }
    public DockPanel? ActivePanel => Active < 0 ? null : Panels[Active];
}

/// <summary>Native weighted split between dock nodes.</summary>
public sealed class DockSplit : DockNode
{
    public DockSplit(Orientation orientation) { Orientation = orientation; Children = new(); Ratios = new(); }
    public Orientation Orientation { get; }
    public List<DockNode> Children { get; }
    public List<float> Ratios { get; }
    public void Insert(DockNode child, float ratio, int index = -1)
    {
        ArgumentNullException.ThrowIfNull(child);
        // A negative index appends the child at the end.
        index = index < 0 ? Children.Count : index;
        Children.Insert(index, child); Ratios.Insert(index, ratio); child.Parent = this;
    }
    public void Normalize()
    {
        var sum = Ratios.Sum();
        // Rescales the ratios to sum to 1; for example, 1 and 3 become 0.25 and 0.75. If they sum
        // to zero or less, each child gets an equal share of 1/n.
        for (var i = 0; i < Ratios.Count; i++) Ratios[i] = sum > 0 ? Ratios[i] / sum : 1f / Ratios.Count;
    }
}

/// <summary>Portable text for editor’s native dock graph.</summary>
public static class DockLayoutText
{
    public static string Write(DockNode node)
    {
        ArgumentNullException.ThrowIfNull(node); var text = new System.Text.StringBuilder(); Write(text, node); return text.ToString();
    }
    public static DockNode? Read(string text, IReadOnlyDictionary<string, DockPanel> panels)
    {
        ArgumentNullException.ThrowIfNull(text); ArgumentNullException.ThrowIfNull(panels);
        var position = 0;
        // Text left over after one complete node makes the whole read fail with null, as does any
        // FormatException thrown while parsing.
        try { DockNode? node = ReadNode(text, ref position, panels); return position == text.Length ? Prune(node) : null; }
        catch (FormatException) { return null; }
    }
    public static DockNode? Prune(DockNode? node)
    {
        if (node is DockTabs tabs) return tabs.Panels.Count > 0 ? tabs : null;
        // Null and any node that is neither a tab group nor a split are treated as empty and
        // removed by the caller.
        if (node is not DockSplit split) return null;
        // Iterating backwards lets RemoveAt run without shifting the children still to be visited.
        for (var i = split.Children.Count - 1; i >= 0; i--)
        {
            var child = Prune(split.Children[i]);
            if (child is null)
            {
                var removedRatio = split.Ratios[i];
                split.Children.RemoveAt(i); split.Ratios.RemoveAt(i);
                // The removed share goes to the previous sibling, or to the new first child when
                // index 0 is removed: ratios 0.2, 0.5, 0.3 losing index 1 become 0.7, 0.3.
                if (split.Ratios.Count > 0) split.Ratios[Math.Max(0, i - 1)] += removedRatio;
            }
            else if (child != split.Children[i]) { split.Children[i] = child; child.Parent = split; }
        }
        split.Normalize();
        // A split with one child is replaced by that child; the parent call re-parents it at the
        // assignment above.
        if (split.Children.Count == 1) { var only = split.Children[0]; only.Parent = null; return only; }
        return split.Children.Count == 0 ? null : split;
    }
    private static void Write(System.Text.StringBuilder text, DockNode node)
    {
        if (node is DockTabs tabs)
        {
            text.Append("T(");
            // The active panel's id is followed by '*'.
            for (var i = 0; i < tabs.Panels.Count; i++) text.Append(i > 0 ? "|" : string.Empty).Append(tabs.Panels[i].Id).Append(i == tabs.Active ? "*" : string.Empty);
            text.Append(')'); return;
        }
        var split = (DockSplit)node; text.Append(split.Orientation == Orientation.Horizontal ? "H(" : "V(");
        // Ratios use the invariant culture with at most three decimals, so 0.33333 is written as
        // 0.333.
        for (var i = 0; i < split.Children.Count; i++) { if (i > 0) text.Append(','); text.Append(split.Ratios[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(':'); Write(text, split.Children[i]); }
        text.Append(')');
    }
    private static DockNode? ReadNode(string text, ref int position, IReadOnlyDictionary<string, DockPanel> panels)
    {
        var kind = Next(text, ref position); Expect(text, ref position, '(');
        if (kind == 'T')
        {
            // Each token runs up to '|' or ')'. Ids missing from the dictionary, or panels already
            // in the group, are skipped silently, so T() or all-unknown ids yield an empty group
            // that Prune later removes.
            var tabs = new DockTabs(); do { var start = position; while (position < text.Length && text[position] is not ')' and not '|') position++; var token = text[start..position]; var active = token.EndsWith('*'); token = token.TrimEnd('*'); if (panels.TryGetValue(token, out var panel) && !tabs.Panels.Contains(panel)) { tabs.Panels.Add(panel); if (active) tabs.Active = tabs.Panels.Count - 1; } } while (Next(text, ref position) != ')'); return tabs;
        }
        if (kind is not ('H' or 'V')) throw new FormatException();
        var split = new DockSplit(kind == 'H' ? Orientation.Horizontal : Orientation.Vertical);
        do
        {
            var start = position; while (position < text.Length && text[position] != ':') position++;
            // A malformed number makes float.Parse throw FormatException, which Read turns into
            // null.
            var ratio = float.Parse(text.AsSpan(start, position - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            Expect(text, ref position, ':'); var child = ReadNode(text, ref position, panels); if (child is not null) split.Insert(child, ratio);
        } while (Next(text, ref position) != ')');
        return split;
    }
    /// <summary>
    /// Running past the end of the text throws, so truncated input also makes Read return null.
    /// </summary>
    private static char Next(string text, ref int position) { if (position >= text.Length) throw new FormatException(); return text[position++]; }
    private static void Expect(string text, ref int position, char expected) { if (Next(text, ref position) != expected) throw new FormatException(); }
}

/// <summary>Resolved drop target. A null Side docks into the tab stack.</summary>
public readonly record struct DockDrop(DockTabs Target, DockSide? Side, int TabIndex);
