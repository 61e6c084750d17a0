using FentaTec.Core.Diagnostics;

namespace FentaTec.Game.World;

/// <summary>Packs the mesh cards' surface-cache rectangles into one atlas, each with a gutter
/// so neighbouring rects do not share texels.</summary>
public sealed class SurfaceCacheLayout
{
    const string LogCategory = "SurfaceCache";

    /// <summary>Light from neighbouring rects must never be bilinearly filterable.</summary>
    public const int Gutter = 2;

    SurfaceCacheLayout(int width, int height, Page[] pages)
    {
        Width = width;
        Height = height;
        Pages = pages;
    }

    /// <summary>In texels.</summary>
    public int Width { get; }

    /// <summary>In texels.</summary>
    public int Height { get; }

    /// <summary>Index-aligned with the cards; <see cref="Page.IsAllocated"/> is false for a card the atlas could not take.</summary>
    public Page[] Pages { get; }

    /// <summary>Allocated texels over atlas texels.</summary>
    public float Occupancy
    {
        get
        {
            long used = 0;
            foreach (Page page in Pages)
            {
                used += (long)page.Width * page.Height;
            }

            // An empty atlas reads as zero rather than dividing by zero.
            return Width * Height <= 0 ? 0f : (float)(used / ((double)Width * Height));
        }
    }

    /// <summary>
    /// Decreasing-height shelf packing: the tallest rectangles first, each shelf as tall as the tallest
    /// rectangle it holds, which wastes little while staying deterministic. The atlas width doubles until the
    /// arrangement fits a height under <paramref name="maximumSize"/>; what still does not fit is left
    /// unallocated and reported in the log.
    /// </summary>
    public static SurfaceCacheLayout Pack(IReadOnlyList<MeshCard> cards, int maximumSize = 8192, IFentaTecLogger logger = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        IFentaTecLogger log = logger ?? NullLogger.Instance;
        if (cards.Count == 0)
        {
            return new SurfaceCacheLayout(0, 0, []);
        }

        int[] order = Enumerable.Range(0, cards.Count).ToArray();
        // Tallest first, so each shelf's height is set by its first rectangle.
        Array.Sort(order, (a, b) => cards[b].ResolutionV.CompareTo(cards[a].ResolutionV));

        // Starting estimate only: shelf waste makes the true height differ, and each doubling retries the whole arrangement.
        long area = 0L;
        foreach (MeshCard card in cards)
        {
            // The gutter is counted in the area as well as in the placement.
            area += (long)(card.ResolutionU + Gutter) * (card.ResolutionV + Gutter);
        }

        int width = 64;
        // Smallest power-of-two square whose area could hold every rectangle; e.g. 10,000 texels
        // of area give a width of 128.
        while ((long)width * width < area && width < maximumSize)
        {
            width *= 2;
        }

        while (true)
        {
            if (TryPack(cards, order, width, maximumSize, out Page[] pages, out int usedHeight, out int unplaced) && unplaced == 0)
            {
                // Height rounds up to a power of two no lower than 64.
                int height = 64;
                while (height < usedHeight)
                {
                    height *= 2;
                }

                SurfaceCacheLayout packed = new(width, Math.Min(height, maximumSize), pages);
                log.Information(LogCategory, $"Surface cache: {cards.Count} page(s) in a {packed.Width}x{packed.Height} atlas, {packed.Occupancy * 100f:0.#}% occupied.");
                return packed;
            }

            if (width >= maximumSize)
            {
                // Placed pages keep their rectangles; the rest stay at zero size and read as
                // unallocated.
                SurfaceCacheLayout truncated = new(width, maximumSize, pages);
                log.Warning(LogCategory, $"Surface cache: {unplaced} of {cards.Count} page(s) did not fit a {width}x{maximumSize} atlas and will read as nothing. Lower the card resolution.");
                return truncated;
            }

            width *= 2;
        }
    }

    static bool TryPack(IReadOnlyList<MeshCard> cards, int[] order, int width, int maximumHeight,
        out Page[] pages, out int usedHeight, out int unplaced)
    {
        pages = new Page[cards.Count];
        unplaced = 0;
        int top = 0;
        int shelfHeight = 0;
        int cursor = 0;
        foreach (int index in order)
        {
            MeshCard card = cards[index];
            int w = card.ResolutionU + Gutter;
            int h = card.ResolutionV + Gutter;
            // Too wide or too tall for any shelf, whatever else is placed.
            if (w > width || h > maximumHeight)
            {
                unplaced++;
                continue;
            }

            // The rectangle does not fit the remaining shelf width, so a new shelf opens below the
            // tallest one so far.
            if (cursor + w > width)
            {
                top += shelfHeight;
                shelfHeight = 0;
                cursor = 0;
            }

            // The page is skipped, but later, shorter rectangles may still fit.
            if (top + h > maximumHeight)
            {
                unplaced++;
                continue;
            }

            // The gutter lies right of and below the stored rectangle.
            pages[index] = new Page(cursor, top, card.ResolutionU, card.ResolutionV);
            cursor += w;
            shelfHeight = Math.Max(shelfHeight, h);
        }

        usedHeight = top + shelfHeight;
        return unplaced == 0;
    }

    /// <summary>A rectangle's home in the atlas, gutter excluded, for a page that found one.</summary>
    public readonly record struct Page(int X, int Y, int Width, int Height)
    {
        /// <summary>False for a page the atlas could not take; it lights as nothing rather than as its neighbour.</summary>
        public bool IsAllocated => Width > 0 && Height > 0;

        /// <summary>Exclusive.</summary>
        public int Right => X + Width;

        /// <summary>Exclusive.</summary>
        public int Bottom => Y + Height;

        /// <summary>Whether two allocated rectangles share any texel.</summary>
        public bool Overlaps(Page other)
        {
            return IsAllocated && other.IsAllocated
                && X < other.Right && other.X < Right
                && Y < other.Bottom && other.Y < Bottom;
        }
    }
}
