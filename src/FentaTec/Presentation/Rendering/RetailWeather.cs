using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>Retail rain/snow drawn through the precipitation billboard renderer.</summary>
public sealed class RetailWeather : IWeatherPresenter, IDisposable
{
    /// <summary>The default <c>Rain Alpha</c>: <c>0x50</c> once scaled to a byte.</summary>
    public const float DefaultAlpha = 0.3125f;

    /// <summary>Bound on the simulation catch-up <see cref="IWeatherPresenter.Draw"/> advances per frame.</summary>
    private const int MaximumCatchUp = 120;

    private readonly IGraphicsDevice _device;
    private readonly RetailPrecipitationRenderer _renderer;
    private readonly Func<bool> _falling;

    /// <summary>The tick the bed has caught up to.</summary>
    private long? _tick;

    /// <summary>The texture this presenter releases when disposed.</summary>
    private readonly TextureHandle[] _owned;

    public RetailWeather(IGraphicsDevice device, PrecipitationStyle style, in RetailWeatherSettings settings, TextureHandle texture, IgiRandom? random = null, IReadOnlyList<Vector3f>? copies = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(settings.Falling);
        _device = device;
        _falling = settings.Falling;
        // An invalid handle is not kept, so Dispose never destroys TextureHandle.None.
        _owned = texture.IsValid ? new[] { texture } : Array.Empty<TextureHandle>();
        // The bed is built with the negated Rain flag, so a task without Is Rain set gets the snow
        // setting.
        Precipitation = new RetailPrecipitation(!settings.Rain, random);
        // Metres widen into world units: 4096 per metre.
        _renderer = new RetailPrecipitationRenderer(device, style)
        {
            Texture = texture,
            Colour = settings.Colour,
            HeightUnits = settings.StartMetres * 4096d,
            FallUnits = (settings.StartMetres + settings.EndMetres) * 4096d,
            Copies = copies ?? Array.Empty<Vector3f>(),
        };
    }

    /// <summary>The flake bed is exposed for tests.</summary>
    public RetailPrecipitation Precipitation { get; }

    /// <summary>Full white RGB with the alpha as a byte in A.</summary>
    public static Bgra32 WhiteAt(float alpha) =>
        new(255, 255, 255, (byte)MathF.Round(Math.Clamp(alpha, 0f, 1f) * 255f));

    /// <summary>The task's declared settings (<c>RAIN.TSK</c>/<c>SNOW.TSK</c>).</summary>
    public static RetailWeatherSettings ReadIgi1(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The value is read once here and captured, so the returned Falling delegate always
        // answers the same. A missing key or an unrecognised type counts as not falling.
        bool falling = task.TryGetScriptValue("Is Active", out var active) && active switch
        {
            bool flag => flag,
            int number => number != 0,
            float number => number != 0f,
            string text => RainRenderer.IsTrueText(text),
            _ => false,
        };
        // Defaults are 50 m start, 20 m end and alpha 0.3125, which WhiteAt scales to 80 (0x50).
        return new RetailWeatherSettings(
            Rain: RainRenderer.ReadFlag(task, "Is Rain"),
            StartMetres: RainRenderer.ReadFloat(task, "Traceline start", 50f),
            EndMetres: RainRenderer.ReadFloat(task, "Traceline end", 20f),
            Colour: WhiteAt(RainRenderer.ReadFloat(task, "Rain Alpha", DefaultAlpha)),
            Falling: () => falling);
    }

    /// <summary>Creates a texture from the first candidate name that loads as a loop asset.</summary>
    public static TextureHandle LoadTexture(IGraphicsDevice device, ResourceRegistry resources, params ReadOnlySpan<string> names)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        foreach (string name in names)
        {
            ReadOnlyMemory<byte> data = default;
            // A name that fails to load or is not a loop asset is skipped in favour of the next
            // candidate.
            if (!resources.TryLoad(name, out data) || !TexFile.IsLoopAsset(data.Span))
            {
                continue;
            }

            TextureImage image = TexFile.Load(data.Span);
            return device.CreateTexture(new TextureDescription(
                image.Width,
                image.Height,
                image.MipLevels,
                TextureFilter.Linear,
                TextureAddressMode.Repeat), image.Pixels);
        }

        // When no candidate qualifies, including an empty list, the caller receives an invalid
        // handle.
        return TextureHandle.None;
    }

    public void Draw(in WeatherFrame frame)
    {
        // Catch up from the last drawn tick; on the first frame or after a long gap advance a single tick.
        long current = frame.Tick;
        // With no previous tick, or a gap over MaximumCatchUp, the loop starts at current - 1 and
        // runs once; otherwise it runs current - last times, e.g. last 100, current 103 gives
        // three ticks.
        for (long threshold = _tick is { } last && current - last <= MaximumCatchUp ? last : current - 1;
            threshold < current;
            threshold++)
        {
            // The falling flag is re-read before every tick, so a change mid catch-up applies to
            // the remaining ticks.
            Precipitation.IsFalling = _falling();
            Precipitation.Tick();
        }

        // Stored even when the gap was too long, so the next frame catches up from here rather
        // than from the stale tick.
        _tick = current;
        _renderer.Draw(Precipitation, frame.Camera, frame.Projection, frame.ViewportHeight, frame.Ground, frame.Blend);
    }

    /// <remarks>The renderer does not own the texture: the presenter releases it here.</remarks>
    public void Dispose()
    {
        // The renderer goes first, before the texture it draws with is destroyed.
        _renderer.Dispose();
        foreach (TextureHandle texture in _owned)
        {
            _device.DestroyTexture(texture);
        }
    }

    void IWeatherPresenter.Draw(in WeatherFrame frame) => Draw(frame);
}
