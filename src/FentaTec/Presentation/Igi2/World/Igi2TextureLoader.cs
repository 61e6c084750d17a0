namespace FentaTec.Presentation.Igi2.World;

using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Game.Igi2.World;
using FentaTec.Rendering;

/// <summary>
/// Turns model textures into device handles, once each.
/// </summary>
public sealed partial class Igi2TextureLoader
{
    /// <summary>Where upload failures are reported.</summary>
    public const string LogCategory = "igi2.textures";

    /// <summary>
    /// Names compare without regard to case, so two spellings that differ only in case share one
    /// upload and one handle.
    /// </summary>
    private readonly Dictionary<string,TextureHandle> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly ResourceRegistry _resources;

    /// <summary>Binds a loader to a device and the registry it reads from.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="device"/> or <paramref name="resources"/> is null.</exception>
    public Igi2TextureLoader(IGraphicsDevice device,ResourceRegistry resources,IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        _device = device;
        _resources = resources;
        _logger = logger ?? NullLogger.Instance;
    }


    /// <summary>How many textures are on the device.</summary>
    public int Count => _byName.Values.Count(h => h != TextureHandle.None);

    /// <summary>
    /// Uploads the texture a name refers to, once, and returns its handle.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A blank name yields no handle, and a name seen before returns the
    /// handle it got then, whether or not its upload succeeded.
    /// </para>
    /// </remarks>
    public TextureHandle Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return TextureHandle.None;

        // A failed upload is cached too, so a bad name is tried once and answers with the same
        // handle on every later call.
        if (_byName.TryGetValue(name,out var cached)) return cached;

        var handle = Upload(name);
        _byName[name] = handle;
        return handle;
    }

    /// <summary>
    /// Reads the texture a name refers to, decodes it and puts it on the device, repeating across
    /// its edges. No handle when the registry does not hold it, it is no image this loader reads,
    /// or it will not decode or upload; each is reported under <see cref="LogCategory"/>.
    /// </summary>
    private TextureHandle Upload(string name)
    {
        var resource = ResourceNameFor(name);
        if (!_resources.TryLoad(resource, out var data))
        {
            _logger.Warning(LogCategory, $"Texture '{resource}' is not among the loaded resources.");
            return TextureHandle.None;
        }

        try
        {
            if (!ImageSniffer.TryDecode(data.Span, out var image))
            {
                _logger.Warning(LogCategory, $"Texture '{resource}' is not an image this loader reads.");
                return TextureHandle.None;
            }

            return _device.CreateTexture(
                new TextureDescription(image.Width, image.Height, image.MipLevels, TextureFilter.Linear, TextureAddressMode.Repeat),
                image.Pixels);
        }
        catch (Exception exception) when (exception is TextureFormatException or InvalidDataException or ArgumentException or GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"Texture '{resource}' did not upload: {exception.Message}");
            return TextureHandle.None;
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"I.G.I. 2 textures, {Count} uploaded";

    /// <summary>
    /// Makes a texture name readable, resolving what carries no kind.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A name that already carries a kind is left alone. One that carries
    /// no kind is resolved through
    /// <see cref="Igi2ModelTable.TextureResourceName"/>.
    /// </para>
    /// </remarks>
    public static string ResourceNameFor(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // A colon marks a name that already carries a kind; only names without one go through the
        // model table.
        return name.Contains(':',StringComparison.Ordinal) ? name : Igi2ModelTable.TextureResourceName(name);
    }

}
