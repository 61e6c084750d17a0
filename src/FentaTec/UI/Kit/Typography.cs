using System.Collections.Generic;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit;

/// <summary>A backend-neutral font request. The host's loader turns it into a concrete <see cref="UiFont"/>.</summary>
public readonly record struct IgiFontRequest(string FileName, float PixelHeight, FontAtlasKind Kind);

/// <summary>
/// The IGI typeface set: Barlow for body copy, Barlow Condensed for headings and display text,
/// and JetBrains Mono for monospace text.
/// </summary>
public sealed class IgiTypography : System.IDisposable
{
    public const string BodyFile = "Barlow-Regular.ttf";
    public const string BodyStrongFile = "Barlow-Medium.ttf";
    public const string HeadingFile = "BarlowCondensed-SemiBold.ttf";
    public const string DisplayFile = "BarlowCondensed-Bold.ttf";
    public const string MonoFile = "JetBrainsMono-Regular.ttf";

    /// <summary>
    /// True only for sets built by Load; gates all disposal.
    /// </summary>
    private readonly bool _ownsFonts;

    private IgiTypography(UiFont body, UiFont heading, UiFont display, UiFont mono, UiFont bodyStrong, bool ownsFonts)
    {
        Body = body;
        BodyStrong = bodyStrong;
        Heading = heading;
        Display = display;
        Mono = mono;
        _ownsFonts = ownsFonts;
    }

    /// <summary>Every request the set loads, in load order.</summary>
    public static IReadOnlyList<IgiFontRequest> Requests { get; } =
    [
        BodyRequest, HeadingRequest, DisplayRequest, MonoRequest, BodyStrongRequest,
    ];

    /// <summary>The body-copy request.</summary>
    public static IgiFontRequest BodyRequest => new(BodyFile, 48f, FontAtlasKind.Ui);
    /// <summary>The body-strong request (Barlow Medium).</summary>
    public static IgiFontRequest BodyStrongRequest => new(BodyStrongFile, 48f, FontAtlasKind.Ui);
    /// <summary>
    /// Heading and Display share the 64px EditorialHeading atlas kind; body faces use 48px and Mono
    /// 32px, all on Ui atlases.
    /// </summary>
    public static IgiFontRequest HeadingRequest => new(HeadingFile, 64f, FontAtlasKind.EditorialHeading);
    public static IgiFontRequest DisplayRequest => new(DisplayFile, 64f, FontAtlasKind.EditorialHeading);
    public static IgiFontRequest MonoRequest => new(MonoFile, 32f, FontAtlasKind.Ui);

    public UiFont Body { get; }
    public UiFont BodyStrong { get; }
    public UiFont Heading { get; }
    /// <summary>The larger cut (Barlow Condensed Bold).</summary>
    public UiFont Display { get; }
    public UiFont Mono { get; }

    /// <summary>The host supplies a loader, the kit composes the set, and <see cref="CreateTheme"/>
    /// hands the fonts to the theme. The set owns the loaded fonts.</summary>
    public static IgiTypography Load(System.Func<IgiFontRequest, UiFont> load)
    {
        System.ArgumentNullException.ThrowIfNull(load);
        // Calls run in the same order as Requests; the constructor takes BodyStrong last, after
        // Mono.
        return new IgiTypography(
            load(BodyRequest),
            load(HeadingRequest),
            load(DisplayRequest),
            load(MonoRequest),
            load(BodyStrongRequest),
            ownsFonts: true);
    }

    /// <summary>Wraps fonts the host already loaded; the kit disposes nothing.</summary>
    public static IgiTypography From(UiFont body, UiFont? heading = null, UiFont? display = null, UiFont? mono = null)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        var heading_ = heading ?? body;
        // Each missing face falls back: display to heading, then to body; mono and BodyStrong to
        // body. From(b) alone makes all five properties the same b.
        return new IgiTypography(body, heading_, display ?? heading_, mono ?? body, body, ownsFonts: false);
    }

    /// <summary>
    /// UiTheme takes Mono before Display, unlike the constructor's order.
    /// </summary>
    public UiTheme CreateTheme() => new(Body, Heading, Mono, Display, BodyStrong);

    public void Dispose()
    {
        // Fonts wrapped by From belong to the host, so Dispose leaves them open.
        if (!_ownsFonts) return;
        Body.Dispose();
        // Load may return one instance for both requests, so BodyStrong is skipped when it is Body
        // to avoid disposing that font twice.
        if (!ReferenceEquals(BodyStrong, Body)) BodyStrong.Dispose();
        Heading.Dispose();
        Display.Dispose();
        Mono.Dispose();
    }
}
