using FentaTec.Core.Graphics;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Host.Editor;
using FentaTec.UI.Drawing;
using FentaTec.UI.Rhi;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The Content browser's picture thumbnails: a <c>.tex</c>/<c>.tga</c>/
/// <c>.jpg</c>/<c>.spr</c>/<c>.pic</c>/<c>.mef</c> node decoded to a small
/// on-GPU image once, remembered, and recycled least-recently-shown past a
/// fixed capacity. Everything else - a sound, a script - has no image and
/// keeps the panel's glyph, so the cost lands only where a picture earns it.
/// </summary>
internal sealed class ContentThumbnails
{
    /// <summary>The longest edge of every thumbnail - one size, so a grid lines up.</summary>
    private const int Edge = 128;

    /// <summary>Most thumbnails held; the least recently shown leaves when full.</summary>
    private const int Capacity = 400;

    /// <summary>Thumbnails made per frame, so a fresh grid of pictures fills in gradually.</summary>
    private const int DecodesPerFrame = 4;

    /// <summary>
    /// Keyed by reference, so two nodes with the same path are separate thumbnails and a node
    /// compares cheaply.
    /// </summary>
    private readonly Dictionary<ContentNode, Entry> _made;
    /// <summary>
    /// A node that failed once is never queued again, so a broken file costs one decode and not one
    /// per frame.
    /// </summary>
    private readonly HashSet<ContentNode> _failed;
    private readonly Queue<ContentNode> _wanted;

    // The host that files are read and models are posed through.
    private readonly IEditorHost _host;
    private readonly RhiImageFactory _images;
    /// <summary>
    /// Bumped once per Pump; LastShown is stamped with it, so a smaller value means shown longer
    /// ago.
    /// </summary>
    private long _clock;

    public ContentThumbnails(IEditorHost host, RhiImageFactory images)
    {
        _host = host;
        _images = images;
        _made = new Dictionary<ContentNode, Entry>(ReferenceEqualityComparer.Instance);
        _failed = new HashSet<ContentNode>(ReferenceEqualityComparer.Instance);
        _wanted = [];
    }

    /// <summary>True where a node is a file whose picture the browser can make.</summary>
    public static bool IsPicture(ContentNode node)
        => !node.IsFolder && (ContentPictures.Extensions.Contains(node.Extension) || node.Extension == ".mef");

    /// <summary>
    /// The node's thumbnail with its pixel size, starting its decode on a
    /// first ask - <c>null</c> while that decode is still pending (or it has
    /// failed), so a caller keeps the glyph it would have drawn anyway.
    /// </summary>
    public (UiImage Image, int Width, int Height)? Get(ContentNode node)
    {
        if (_made.TryGetValue(node, out var entry))
        {
            entry.LastShown = _clock;
            return (entry.Image, entry.Width, entry.Height);
        }

        // The Contains check keeps a node asked for several times in one frame from being queued
        // twice.
        if (IsPicture(node) && !_failed.Contains(node) && !_wanted.Contains(node))
            _wanted.Enqueue(node);

        return null;
    }

    /// <summary>
    /// Once per frame: decode the next few thumbnails asked for since the
    /// last frame, then let the least recently shown leave for any held
    /// past <see cref="Capacity"/>.
    /// </summary>
    public void Pump()
    {
        _clock++;
        var made = 0;
        while (made < DecodesPerFrame && _wanted.TryDequeue(out var node))
        {
            // A node queued before its thumbnail was made in an earlier frame is skipped without
            // spending the budget.
            if (_made.ContainsKey(node))
                continue;

            // Only successes count toward the budget, so a frame of failures can decode more than
            // four nodes.
            if (Make(node))
                made++;
            else
                _failed.Add(node);
        }

        // Whatever is past the budget is dropped; a node still on screen
        // simply asks again next frame.
        _wanted.Clear();

        // Eviction runs after making, so the count can briefly reach 400 plus the frame's four
        // before trimming.
        while (_made.Count > Capacity)
        {
            // MinBy scans every entry, so each eviction is linear in the number held.
            var least = _made.MinBy(pair => pair.Value.LastShown).Key;
            _images.DestroyImage(_made[least].Image);
            _made.Remove(least);
        }
    }

    /// <summary>Drops every thumbnail.</summary>
    public void Release()
    {
        foreach (var entry in _made.Values)
            _images.DestroyImage(entry.Image);
        // Failed nodes are kept, so a file that would not decode stays skipped after a release.
        _made.Clear();
        _wanted.Clear();
    }

    private bool Make(ContentNode node)
    {
        // An indexed entry reads out of its pack; a loose file is read directly.
        ReadOnlyMemory<byte> data = default;
        // A node with a pack entry is never read from disk, even when a loose file of that path
        // exists.
        if (node.Entry is { } entry)
            data = entry.Data;
        else if (!_host.TryReadFile(node.Path, out data))
            return false;

        try
        {
            if (node.Extension == ".mef")
            {
                // A model is rendered to an Edge-square picture, textured and
                // posed by the host.
                var model = MefModel.Read(data, AssetFormatProfile.Permissive);
                var name = Path.GetFileNameWithoutExtension(node.Name);
                // Textures are loaded at Edge as well, so the model's materials are no larger than
                // the picture they land in.
                var rendered = ModelThumbnail.Render(model,
                    Edge,
                    record => ModelTextures.Read(_host, name, record, Edge),
                    _host.AnimateModel(model, name));
                if (rendered is null)
                {
                    return false;
                }

                _made[node] = new Entry(_images.CreateImage(Edge, Edge, rendered), Edge, Edge)
                {
                    LastShown = _clock,
                };
                return true;
            }

            // The smallest mip whose longer edge still reaches Edge, so the
            // picture stays sharp at Edge; a picture smaller than Edge is
            // never upscaled.
            if (!ContentPictures.TryDecode(node.Extension, data, out var picture, out _) || picture is null)
                return false;

            // Example: a 1024 by 512 texture with mips 512, 256, 128, 64 stops at level 3, whose
            // longer edge 128 is the last to reach Edge.
            var level = 0;
            while (level + 1 < picture.MipLevels
                   && Math.Max(picture.GetLevelSize(level + 1).Width, picture.GetLevelSize(level + 1).Height) >= Edge)
            {
                level++;
            }

            var (width, height) = picture.GetLevelSize(level);
            var pixels = picture.GetLevel(level).ToArray();
            // A picture with no suitable mip, such as a 600 by 400 image with one level, is shrunk
            // here; one at 256 or under stays at its own size.
            if (Math.Max(width, height) > 256)
            {
                var (small, w, h) = Shrink(pixels, width, height);
                pixels = small;
                width = w;
                height = h;
            }

            _made[node] = new Entry(_images.CreateImage(width, height, pixels), width, height)
            {
                LastShown = _clock,
            };
            return true;
        }
        catch (Exception exception)
            when (exception is TextureFormatException or BitmapFormatException or IlffFormatException
                  or ArgumentException or PackFormatException or InvalidDataException)
        {
            // Only decode errors are caught; anything else, such as a GPU failure, still
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>Nearest-neighbour shrink to fit <see cref="Edge"/>.</summary>
    private static (Bgra32[] Pixels, int Width, int Height) Shrink(Bgra32[] pixels, int width, int height)
    {
        // Example: 600 by 400 gives scale 128/600, so 128 by 85 pixels.
        var scale = Edge / (double)Math.Max(width, height);
        var w = Math.Max(1, (int)(width * scale));
        var h = Math.Max(1, (int)(height * scale));
        var small = new Bgra32[w * h];
        for (var y = 0; y < h; y++)
        {
            // Sampling at the pixel centre and clamping keeps the source index inside the image
            // when rounding lands on the far edge.
            var sy = Math.Min(height - 1, (int)((y + 0.5) / scale));
            for (var x = 0; x < w; x++)
                small[y * w + x] = pixels[sy * width + Math.Min(width - 1, (int)((x + 0.5) / scale))];
        }

        return (small, w, h);
    }

    private sealed record Entry(UiImage Image, int Width, int Height)
    {
        public long LastShown { get; set; }
    }
}
