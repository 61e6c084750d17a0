namespace FentaTec.Game.Menus;

/// <summary>
/// One cell of a window border: the eight tiles a window frame is made of,
/// corners, straight runs along the top and bottom, and a run down each
/// side, so the frame fits whatever size the window ends up.
/// </summary>
public enum MenuBorderPiece
{
    /// <summary>
    /// The order is the index into the sizes list in MenuBorderLayout.Compute, so entries must not
    /// be reordered.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    Left,
    Bottom,
    Right,
    BottomLeft,
    BottomRight,
}

/// <summary>One cell's position once a frame has been fitted to a window.</summary>
public readonly record struct MenuBorderPlacement(MenuBorderPiece Piece, int X, int Y);

/// <summary>
/// Places a window's border cells from the sizes of its eight pieces.
/// The corners keep their own size; each run is repeated by whole
/// pieces until it covers the space between them, and the remainder is
/// left as a gap rather than stretched or cut.
/// </summary>
public static class MenuBorderLayout
{
    /// <param name="sizes">Exactly eight sizes, indexed by <see cref="MenuBorderPiece"/>.</param>
    /// <returns>One placement per cell that has a size.</returns>
    public static IReadOnlyList<MenuBorderPlacement> Compute(
        int width, int height, IReadOnlyList<(int Width, int Height)> sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        const int expected = 8;
        // Every piece is looked up by index, so a list of any other length is rejected up front.
        if (sizes.Count != expected)
        {
            throw new ArgumentException(
                $"A border needs {expected} piece sizes, got {sizes.Count}.", nameof(sizes));
        }

        var placed = new List<MenuBorderPlacement>();

        // Top and bottom first, at the window's exact edges; the sides then
        // fill between them.
        int top = AddHorizontal(
            placed, sizes, 0, 0, width,
            MenuBorderPiece.TopLeft, MenuBorderPiece.Top, MenuBorderPiece.TopRight,
            alignBottom: false);
        // The bottom run is placed so its lower edge sits at height.
        int bottom = AddHorizontal(
            placed, sizes, 0, height, width,
            MenuBorderPiece.BottomLeft, MenuBorderPiece.Bottom, MenuBorderPiece.BottomRight,
            alignBottom: true);

        int sideTop = top;
        // The sides cover only what is left between the two runs. For example height 100 with runs
        // 8 high gives sides 84 long.
        int sideLength = height - (top + bottom);

        AddVertical(placed, sizes, 0, sideTop, sideLength, MenuBorderPiece.Left, alignRight: false);
        AddVertical(placed, sizes, width, sideTop, sideLength, MenuBorderPiece.Right, alignRight: true);

        return placed;
    }

    private static int AddHorizontal(
        List<MenuBorderPlacement> into, IReadOnlyList<(int Width, int Height)> sizes,
        int x, int y, int width,
        MenuBorderPiece firstCell, MenuBorderPiece middleCell, MenuBorderPiece lastCell,
        bool alignBottom)
    {
        int firstWidth = sizes[(int)firstCell].Width;
        int middleWidth = sizes[(int)middleCell].Width;
        int lastWidth = sizes[(int)lastCell].Width;
        int height = Math.Max(
            sizes[(int)firstCell].Height,
            Math.Max(sizes[(int)middleCell].Height, sizes[(int)lastCell].Height));

        if (alignBottom)
        {
            y -= height;
        }

        if (firstWidth > 0)
        {
            into.Add(new MenuBorderPlacement(firstCell, x, y));
            x += firstWidth;
            width -= firstWidth;
        }

        if (middleWidth > 0)
        {
            // Whole repeats only. For example width 100, corners 8, middle 16: 92 px remain after
            // the first corner, (92-8)/16 = 5 repeats fill 80 px, and the far corner lands at x
            // 88, which leaves 4 px free at the right edge.
            int repeats = (width - lastWidth) / middleWidth;
            for (int i = 0; i < repeats; i++)
            {
                into.Add(new MenuBorderPlacement(middleCell, x, y));
                x += middleWidth;
            }
        }
        else
        {
            // No middle piece: the end piece goes straight to the far edge.
            x += width - lastWidth;
        }

        if (lastWidth > 0)
        {
            into.Add(new MenuBorderPlacement(lastCell, x, y));
        }

        return height;
    }

    private static void AddVertical(
        List<MenuBorderPlacement> into, IReadOnlyList<(int Width, int Height)> sizes,
        int x, int y, int height, MenuBorderPiece cell, bool alignRight)
    {
        (int width, int pieceHeight) = sizes[(int)cell];
        if (pieceHeight <= 0)
        {
            // No side pieces, so no sides: only the top and bottom runs.
            return;
        }

        if (alignRight)
        {
            // The right side is placed so its outer edge touches x = width.
            x -= width;
        }

        // Whole pieces only. For example 84/16 gives 5 pieces and a 4 px gap at the bottom.
        int repeats = height / pieceHeight;
        for (int i = 0; i < repeats; i++)
        {
            into.Add(new MenuBorderPlacement(cell, x, y));
            y += pieceHeight;
        }
    }
}
