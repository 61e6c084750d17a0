namespace FentaTec.UI.Text;

/// <summary>
/// Packs rectangles into a fixed-width texture with the simplest packing that is good enough:
/// sort by height, place left to right, start a new shelf when a rectangle does not fit.
/// </summary>
public static class ShelfPacker
{
  public readonly record struct Placement(int X, int Y);
  public readonly record struct Result(IReadOnlyList<Placement> Placements, int Height);

  public static Result Pack(IReadOnlyList<(int Width, int Height)> sizes, int atlasWidth, int padding = 1)
  {
    ArgumentNullException.ThrowIfNull(sizes);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(atlasWidth);
    ArgumentOutOfRangeException.ThrowIfNegative(padding);

    var placements = new Placement[sizes.Count];

    // Indices sorted by height, tallest first.  Ties keep the caller's order.
    var order = new int[sizes.Count];
    for (int i = 0; i < order.Length; i++) order[i] = i;
    // The index tie-break keeps the sort stable, because Array.Sort alone is not.
    Array.Sort(order, (a, b) =>
    {
      int byHeight = sizes[b].Height.CompareTo(sizes[a].Height);
      return byHeight != 0 ? byHeight : a.CompareTo(b);
    });

    int cursorX = padding, cursorY = padding, shelfHeight = 0;

    foreach (int index in order)
    {
      var (width, height) = sizes[index];

      // An empty rectangle takes no room and does not advance the cursor.
      if (width == 0 || height == 0)
      {
        // Nothing to place but we still record a position so the caller can index by glyph.
        placements[index] = new Placement(padding, cursorY);
        continue;
      }

      // Checked per rectangle, since one that cannot fit even on an empty shelf would loop onto
      // new shelves without ever fitting.
      if (width + padding * 2 > atlasWidth)
        throw new ArgumentException(
          $"Rectangle {index} is {width} texels wide, wider than the {atlasWidth}-texel atlas can hold.",
          nameof(sizes));

      // Padding counts on both sides: with width 8 and padding 1, a 64-wide atlas holds a shelf
      // that starts at x=1 and ends by x=63.
      if (cursorX + width + padding > atlasWidth)
      {
        // The shelf is full.  Start the next one underneath it.
        cursorY += shelfHeight + padding;
        shelfHeight = 0;
        cursorX = padding;
      }

      placements[index] = new Placement(cursorX, cursorY);
      cursorX += width + padding;
      shelfHeight = Math.Max(shelfHeight, height);
    }

    // The final shelf's height plus bottom padding; with no rectangles this comes to twice the
    // padding.
    return new Result(placements, cursorY + shelfHeight + padding);
  }
}
