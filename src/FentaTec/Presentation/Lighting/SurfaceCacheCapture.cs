using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

/// <summary>
/// Photographs imported building models into a surface cache's card atlas.
/// </summary>
/// <remarks>
/// Each card is one orthographic frame looking along its own direction, with the card's centre at the
/// frame's centre.
/// </remarks>
public static class SurfaceCacheCapture
{
    private const string LogCategory = "SurfaceCache";

    /// <summary>One captured model's geometry, its cards, and how its materials are found for a subset.</summary>
    public readonly record struct Subject(
        MeshGeometry Geometry,
        IReadOnlyList<MeshCard> Cards,
        Func<MeshSubset, (TextureHandle Base, TextureHandle Exposed, SurfaceMaterial Material)> TextureForSubset);

    /// <summary>What one capture produced: the packing, and the cards it was given.</summary>
    /// <remarks>
    /// <see cref="Cards"/> and <see cref="Owners"/> are parallel: every card of every subject with its
    /// subject's index, including cards that were not allocated a page.
    /// </remarks>
    public readonly record struct Result(SurfaceCacheLayout Layout, MeshCard[] Cards, int[] Owners);

    /// <summary>Photographs <paramref name="subjects"/> into one atlas, pages assigned in order.</summary>
    public static Result? Capture(
        IGraphicsDevice device,
        IReadOnlyList<Subject> subjects,
        IReadOnlyList<MeshHandle> meshes,
        int maximumSize = 8192,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(meshes);
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        var cards = new List<MeshCard>();
        var owners = new List<int>();
        // Cards are flattened in subject order, and owners records each card's subject index.
        // Layout.Pages is indexed by this same flat card index.
        for (int subject = 0; subject < subjects.Count; subject++)
        {
            foreach (MeshCard card in subjects[subject].Cards)
            {
                cards.Add(card);
                owners.Add(subject);
            }
        }

        // Packing is skipped when no subject has any cards, and the caller gets null rather than
        // an empty atlas.
        if (cards.Count == 0)
        {
            log.Information(LogCategory, "No cards to capture; the surface cache is empty.");
            return null;
        }

        SurfaceCacheLayout layout = SurfaceCacheLayout.Pack(cards, maximumSize, log);

        // Once the atlas fails to open, nothing is drawn and EndCardCapture is not called, since
        // the try block is never entered.
        if (!device.BeginCardCapture(layout.Width, layout.Height))
        {
            log.Warning(LogCategory, "The card atlas could not be opened; the surface cache is empty.");
            return null;
        }

        int captured = 0;

        try
        {
            for (int card = 0; card < cards.Count; card++)
            {
                SurfaceCacheLayout.Page page = layout.Pages[card];
                if (!page.IsAllocated)
                {
                    continue;
                }

                int owner = owners[card];
                // A subject with no matching mesh, or an invalid mesh, keeps its page in the
                // layout but is left undrawn and is not counted in captured.
                if (owner >= meshes.Count || !meshes[owner].IsValid)
                {
                    continue;
                }

                device.SetCardPage(page.X, page.Y, page.Width, page.Height);
                DrawCard(device, subjects[owner], meshes[owner], cards[card]);
                captured++;
            }
        }
        finally
        {
            // The capture is closed even if drawing a card throws, so the device is not left
            // rendering into the atlas.
            device.EndCardCapture();
        }

        log.Information(LogCategory,
            $"Captured {captured} of {cards.Count} card(s) from {subjects.Count} model(s) into a {layout.Width}x{layout.Height} atlas.");
        // Every card is returned, including ones that were skipped, so Cards and Owners stay
        // parallel to Layout.Pages.
        return new Result(layout, cards.ToArray(), owners.ToArray());
    }

    private static Vector3f Negate(Vector3f v)
    {
        return new Vector3f(-v.X, -v.Y, -v.Z);
    }

    private static void DrawCard(
        IGraphicsDevice device, in Subject subject, MeshHandle mesh, MeshCard card)
    {
        // The view basis: the card's right axis, its up axis negated and its direction negated.
        var cardMatrix = Matrix3f.FromRows(card.Right, Negate(card.Up), Negate(card.Direction));
        Vector3f centre = card.Centre;

        // The view translation places the card's centre at the frame's centre.
        Vector3f offset = cardMatrix.Transposed().Transform(new Vector3f(-centre.X, -centre.Y, -centre.Z));
        var view = Matrix4f.CreateRigid(cardMatrix, offset);
        // Depth is clamped to at least 0.01 so a flat card still gets a non-degenerate depth
        // range.
        var projection = Matrix4f.CreateOrthographic(card.Width, card.Height, 0.0f, MathF.Max(card.Depth, 0.01f));
        device.SetProjection(ref projection);
        // Culling is turned off because the card may see back faces of the model, and those still
        // have to land in the atlas.
        device.SetCullMode(CullMode.None);

        foreach (MeshSubset subset in subject.Geometry.Subsets)
        {
            // Subsets with no indices are skipped, so no empty draw is issued and TextureForSubset
            // is not called for them.
            if (subset.IndexCount == 0)
            {
                continue;
            }

            (TextureHandle baseTexture, TextureHandle emissive, SurfaceMaterial material) = subject.TextureForSubset(subset);
            device.SetMaterialOverride(ref material);
            device.DrawMesh(mesh, subset.IndexOffset, subset.IndexCount, ref view, baseTexture, emissive, BlendMode.Opaque);
        }
    }
}
