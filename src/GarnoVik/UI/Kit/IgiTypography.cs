using System.Diagnostics.CodeAnalysis;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit;

/// <summary>
/// The §6.1 font ramp — body, heading, display, mono — and the theme it feeds.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Load"/> takes the loader as a callback and this type reads no file itself — the file is <em>named</em>
/// here, the reading stays with the host. A host with its own font-loading convention uses <see cref="From"/> over
/// fonts it already opened.
/// </para>
/// </remarks>
public sealed class IgiTypography : IDisposable
{
    /// <summary>Bundled body face.</summary>
    public const string BodyFile = "Barlow-Regular.ttf";

    /// <summary>Bundled heading face.</summary>
    public const string HeadingFile = "BarlowCondensed-SemiBold.ttf";

    /// <summary>Bundled display family.</summary>
    public const string DisplayFile = "BarlowCondensed-Bold.ttf";

    /// <summary>Bundled mono face.</summary>
    public const string MonoFile = "JetBrainsMono-Regular.ttf";

    /// <summary>
    /// The four ramp atlases in <see cref="Load"/>'s order — body, heading, display, mono.
    /// </summary>
    public static IReadOnlyList<IgiFontRequest> Requests { get; } =
    [
        BodyRequest,
        HeadingRequest,
        DisplayRequest,
        MonoRequest,
    ];

    /// <summary>The request for the body family.</summary>
    public static IgiFontRequest BodyRequest => new(BodyFile, 48f, FontAtlasKind.Coverage);

    /// <summary>The request for the heading face.</summary>
    public static IgiFontRequest HeadingRequest => new(HeadingFile, 64f, FontAtlasKind.SignedDistance);

    /// <summary>The request for the display family.</summary>
    public static IgiFontRequest DisplayRequest => new(DisplayFile, 64f, FontAtlasKind.SignedDistance);

    /// <summary>The request for the mono face.</summary>
    public static IgiFontRequest MonoRequest => new(MonoFile, 32f, FontAtlasKind.Coverage);

    /// <summary>
    /// Decides whether Dispose releases the fonts. Only Load sets it, because only Load opened
    /// them; From leaves them with the host.
    /// </summary>
    private readonly bool _ownsFonts;

    private IgiTypography(UiFont body, UiFont heading, UiFont display, UiFont mono, bool ownsFonts)
    {
        Body = body;
        Heading = heading;
        Display = display;
        Mono = mono;
        _ownsFonts = ownsFonts;
    }

    /// <summary>The body face — long-form, captions.</summary>
    [SuppressMessage("Design", "CA1720", Justification = "'body' names the type-scale role directly.")]
    public UiFont Body { get; }

    /// <summary>The heading face — condensed semibold.</summary>
    public UiFont Heading { get; }

    /// <summary>
    /// The display family — the menu wordmark and the hero numerals.
    /// </summary>
    public UiFont Display { get; }

    /// <summary>The mono face — eyebrows, key caps, the progress label.</summary>
    public UiFont Mono { get; }

    /// <summary>
    /// Opens the four bundled faces over <paramref name="load"/> and owns the single Dispose that releases them.
    /// </summary>
    /// <param name="load">Called once per family, in order, with its request.</param>
    /// <returns>A ramp that releases every loaded font on <see cref="Dispose"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="load"/> is <see langword="null"/>.</exception>
    public static IgiTypography Load(Func<IgiFontRequest, UiFont> load)
    {
        // Arguments run left to right, so load sees body, heading, display, mono, matching the
        // order of Requests.
        ArgumentNullException.ThrowIfNull(load);
        return new IgiTypography(
            load(BodyRequest),
            load(HeadingRequest),
            load(DisplayRequest),
            load(MonoRequest),
            ownsFonts: true);
    }

    /// <summary>
    /// Assembles a ramp over fonts the host already opened — heading and mono fall back to the body face, display
    /// falls back to the heading face.
    /// </summary>
    /// <param name="body">The body face.</param>
    /// <param name="heading">The heading face, or <paramref name="body"/>.</param>
    /// <param name="display">The display family, or the heading face.</param>
    /// <param name="mono">The mono face, or <paramref name="body"/>.</param>
    /// <returns>
    /// A ramp that does <em>not</em> own the fonts — the host disposes them.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="body"/> is <see langword="null"/>.</exception>
    public static IgiTypography From(UiFont body, UiFont? heading = null, UiFont? display = null, UiFont? mono = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Display falls back to this resolved heading, not the raw argument. If only body is
        // given, all four roles share the body font.
        var head = heading ?? body;
        return new IgiTypography(body, head, display ?? head, mono ?? body, ownsFonts: false);
    }

    /// <summary>
    /// Builds the IGI theme over this ramp.
    /// </summary>
    /// <returns>The theme, sharing this ramp's font references.</returns>
    public UiTheme CreateTheme() => new(Body, Heading, Mono, Display);

    /// <inheritdoc/>
    public void Dispose()
    {
        // From ramps can hold one font in several roles and do not own any of them, so disposing
        // here would release the host's fonts, possibly more than once.
        if (!_ownsFonts)
        {
            return;
        }

        // Only Load ramps reach this point, and each of their four fonts came from its own load
        // call.
        Body.Dispose();
        Heading.Dispose();
        Display.Dispose();
        Mono.Dispose();
    }
}
