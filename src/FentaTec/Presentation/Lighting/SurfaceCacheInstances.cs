using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Lighting;

/// <summary>
/// The placements of a world and the surface-cache atlas laid over their meshes.
/// </summary>
/// <remarks>
/// Each placement contributes its own copy of its model's cards to the layout. A placement
/// whose model has no captured pages is left out.
/// </remarks>
public sealed class SurfaceCacheInstances
{
    private const string LogCategory = "SurfaceCache";

    /// <summary>
    /// An instance of a mesh placed in the world.
    /// </summary>
    public readonly record struct Placed(
        int ModelIndex,
        Vector3d Position,
        Matrix3f Orientation,
        int FirstPage,
        int PageCount,
        WorldPlacement? Placement = null);

    /// <summary>
    /// The atlas layout computed for the placements.
    /// </summary>
    public SurfaceCacheLayout Layout { get; }

    /// <summary>
    /// The placements, in submission order.
    /// </summary>
    public Placed[] Instances { get; }

    /// <summary>
    /// For each card of the layout, the index of the captured page it was copied from.
    /// </summary>
    public int[] CardForPage { get; }

    private SurfaceCacheInstances(
        SurfaceCacheLayout layout,
        Placed[] instances,
        int[] cardForPage)
    {
        Layout = layout;
        Instances = instances;
        CardForPage = cardForPage;
    }

    /// <summary>
    /// Lays a surface-cache atlas over every placement the world submits.
    /// </summary>
    /// <param name="capture">The captured pages, with the model that owns each of them.</param>
    /// <param name="placements">
    /// The placements the world submits, each of which will receive the cache's direct lighting.
    /// </param>
    /// <param name="modelOf">
    /// Recovers the index of the captured model a placement submits, or a negative number for one
    /// that is not among them.
    /// </param>
    /// <param name="maximumSize">An upper bound, in texels, on either side of the atlas.</param>
    /// <param name="logger">Records how much of the cache was laid out.</param>
    public static SurfaceCacheInstances? Build(
        SurfaceCacheCapture.Result capture,
        IReadOnlyList<WorldPlacement> placements,
        Func<WorldPlacement, int> modelOf,
        int maximumSize = 8192,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(modelOf);

        IFentaTecLogger log = logger ?? NullLogger.Instance;

        // The pages of a captured model, from its first to its last.
        var pagesOf = new Dictionary<int, List<int>>();
        // Pages are visited in ascending index, so each model's list stays sorted and its cards
        // keep capture order.
        for (var i = 0; i < capture.Owners.Length; i++)
        {
            int owner = capture.Owners[i];
            if (!pagesOf.TryGetValue(owner, out List<int>? list))
            {
                list = new List<int>();
                pagesOf[owner] = list;
            }

            list.Add(i);
        }

        var instances = new List<Placed>();
        var cards = new List<MeshCard>();
        var pageOfCard = new List<int>();
        // A placement whose model is negative, unknown or pageless is skipped without a record, so
        // Instances can be shorter than placements and its indices do not match theirs.
        foreach (WorldPlacement placement in placements)
        {
            int model = modelOf(placement);
            if (model < 0 || !pagesOf.TryGetValue(model, out List<int>? pages) || pages.Count == 0)
            {
                continue;
            }

            instances.Add(new Placed(
                model,
                placement.Position,
                placement.Orientation,
                FirstPage: cards.Count,
                PageCount: pages.Count,
                Placement: placement));

            // Every placement appends its own copy of the model's cards, so a model placed twice
            // takes twice the atlas space.
            foreach (int page in pages)
            {
                cards.Add(capture.Cards[page]);
                // Kept parallel to cards, so the card at index k came from captured page
                // pageOfCard[k].
                pageOfCard.Add(page);
            }
        }

        // Returning null rather than an empty instance means Pack is never asked to lay out zero
        // cards.
        if (cards.Count == 0)
        {
            log.Information(LogCategory, "No placement has cards; there is nothing to light.");
            return null;
        }

        // Packing runs only once every placement has been gathered, since the atlas size depends
        // on the total card count.
        SurfaceCacheLayout layout = SurfaceCacheLayout.Pack(cards, maximumSize, log);
        log.Information(
            LogCategory,
            $"Surface cache lighting: {instances.Count} placement(s), {cards.Count} page(s) " +
            $"in a {layout.Width}x{layout.Height} atlas.");

        return new SurfaceCacheInstances(layout, instances.ToArray(), pageOfCard.ToArray());
    }
}
