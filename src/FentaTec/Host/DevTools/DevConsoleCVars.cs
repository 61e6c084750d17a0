using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>The developer console's own CVars, kept in FentaTec.Host because the engine Core holds nothing presentational. The panel placement behind the layout command - a layout the user dragged into shape - is written back by the console and saved with the rest of them, so it survives a restart without a JSON file of its own to go wrong.</summary>
[CVarContainer]
public static class DevConsoleCVars
{
    /// <summary>How much the console draws everything, as a multiple of its pixel size at 1.0: panels, text, every button. 1 is what it has always drawn at, bigger reads better from a chair, so raising it is the whole point of having one.</summary>
    public static readonly NumericCVar<float> Scale = CVar.Float(
        "con_scale", 1f,
        minimum: 0.5f, maximum: 3f,
        help: "How large the developer console draws, as a multiple of its normal pixel size.");

    /// <summary>The console's text size in pixels, before con_scale is applied.</summary>
    public static readonly NumericCVar<float> FontSize = CVar.Float(
        "con_font_size", 17f, 9f, 40f,
        help: "The developer console's text size in pixels, before con_scale.");

    /// <summary>How opaque the console's panels are: 0.3 sees the world through them, 1 is solid.</summary>
    public static readonly NumericCVar<float> Opacity = CVar.Float(
        "con_opacity", 0.94f, minimum: 0.3f, maximum: 1f,
        help: "How opaque the developer console's panels are, 0.3 transparent to 1 solid.");

    /// <summary>Where the panels sit and which are open, written by the console itself. Text, because that is how the value travels anyway: hand-editing it is possible and also how to get a panel back when one ends up somewhere unreachable.</summary>
    public static readonly StringCVar Layout = CVar.Text(
        "con_layout", string.Empty,
        help: "Where the developer console's panels sit. Written by the console; edit with care.");

    /// <summary>The names pinned to the watch panel as a space-separated list. The panel's open state travels as its own CVar, below.</summary>
    public static readonly StringCVar Watch = CVar.Text(
        "con_watch", string.Empty,
        help: "Space-separated names pinned to the developer console's watch panel.");

    /// <summary>Prefix every logged line with its wall-clock time. Off by default: the clock earns its space only when you are chasing a sequence of things.</summary>
    public static readonly BoolCVar Timestamps = CVar.Bool(
        "con_timestamps", false,
        help: "Show the time each console line was written.");

    /// <summary>Label every logged line with the subsystem that wrote it.</summary>
    public static readonly BoolCVar Categories = CVar.Bool(
        "con_categories", true,
        help: "Show which subsystem wrote each console line.");

    /// <summary>How close a panel settles to a screen edge before snapping to it, in pixels. Zero turns it off.</summary>
    public static readonly NumericCVar<float> Snap = CVar.Float(
        "con_snap", 12f, 0f, 48f,
        help: "How near a screen edge a console panel snaps to it, in pixels. Zero disables snapping.");

    /// <summary>How many completions the suggestion list offers at once: the rest are reachable by typing more.</summary>
    public static readonly NumericCVar<int> MaxSuggestions = CVar.Int(
        "con_max_suggestions", 12, 1, 30,
        help: "How many completions the developer console offers at once.");

    /// <summary>The console's palette.</summary>
    public static readonly EnumCVar<ConsolePalette> Palette = CVar.Choice(
        "con_theme", ConsolePalette.Dark,
        help: "The developer console's palette: dark, dim or amber.");

    /// <summary>Whether the watch panel is on screen, independently of its items.</summary>
    public static readonly BoolCVar WatchVisible = CVar.Bool(
        "con_watch_visible", false,
        help: "Keep the watch panel on screen while the console is closed.");
}

/// <summary>Panel placement in the form con_layout stores it: six values per panel, named and joined with commas, the panels themselves joined with `|`. Text because a bug report that says `palette:483,64,540,460,0,1` reproduces on another machine where a picture of a window does not.</summary>
public readonly record struct PanelPlacement(UiRect Frame, bool IsOpen, bool IsCollapsed);

/// <summary>Reads and writes that form, so the console can be told where its panels were.</summary>
public static class DevConsoleLayout
{
    /// <summary>The text for every panel, ordered by name so two machines that ended a session with the same layout produce the same variable: a diff of config files is how you tell what changed, and ordering by hash would make that a lottery.</summary>
    public static string Render(IReadOnlyDictionary<string, UiWindow> panels)
    {
        // Render only reads the windows, never changes them. A panel's name goes into the text as
        // it is, so a name holding ':' or '|' would not read back the same way.
        ArgumentNullException.ThrowIfNull(panels);

        var parts = new List<string>();
        foreach (var (name, window) in panels)
        {
            var frame = window.Frame;
            // Round to whole pixels: a panel that drifts by a fraction on every save produces a diff on every quit, and the setting is written out whether or not anyone asked.
            parts.Add(FormattableString.Invariant(
                $"{name}:{Round(frame.X)},{Round(frame.Y)},{Round(frame.Width)},{Round(frame.Height)},{(window.IsOpen ? 1 : 0)},{(window.IsCollapsed ? 1 : 0)}"));
        }

        // Sorting the finished strings orders them by name, because every string begins with its
        // name. Ordinal comparison makes the order the same whatever the machine's culture.
        parts.Sort(StringComparer.Ordinal);
        return string.Join('|', parts);
    }

    /// <summary>The inverse. Reads whatever is there rather than insisting on six values exactly: a malformed panel is dropped, and a layout missing the trailing flags - saved before the collapse flag existed, say - still applies its geometry instead of throwing the whole thing away.</summary>
    public static Dictionary<string, PanelPlacement> Parse(string? text)
    {
        // Names match regardless of case, the same as the Windows dictionary, so "Palette:" in a
        // hand-edited layout still finds the palette panel. If a name appears twice, the later
        // entry wins.
        var result = new Dictionary<string, PanelPlacement>(StringComparer.OrdinalIgnoreCase);

        // Null or empty text gives back an empty dictionary. Empty segments such as "a||b" or a
        // trailing '|' are skipped rather than counted as broken panels.
        foreach (var part in (text ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = part.IndexOf(':', StringComparison.Ordinal);
            // A part with no colon, or one that starts with a colon, has no name, so it is
            // dropped.
            if (colon <= 0)
            {
                continue;
            }

            var name = part[..colon];
            var fields = part[(colon + 1)..].Split(',', StringSplitOptions.TrimEntries);
            // Fewer than four numbers cannot make a rectangle. The numbers are read with the
            // invariant culture, so "483.5" parses the same on a German machine as it does
            // everywhere else.
            if (fields.Length < 4 || !TryFloat(fields[0], out var x) || !TryFloat(fields[1], out var y) || !TryFloat(fields[2], out var width) || !TryFloat(fields[3], out var height))
            {
                continue;
            }

            // Sane only: a panel needs more than a pixel each way and a finite position.
            if (width <= 1f || height <= 1f || !float.IsFinite(x) || !float.IsFinite(y))
            {
                // This check also catches NaN in width or height, because any comparison with NaN
                // is false and the "<=" test would let it through. A width of infinity gets past
                // here, but Apply's Min with the viewport cuts it down.
                continue;
            }

            // A missing fifth field means open, and only a literal "0" means closed. A missing
            // sixth field means not collapsed, and only a literal "1" means collapsed. So
            // "palette:483,64,540,460" comes back open and expanded.
            var open = fields.Length < 5 || fields[4] != "0";
            var collapsed = fields.Length >= 6 && fields[5] == "1";
            result[name] = new PanelPlacement(new UiRect(x, y, width, height), open, collapsed);
        }

        return result;
    }

    /// <summary>Applies one placement to a window, clamped to the viewport with the same rule that keeps it there afterwards, so a layout saved on a 2560-wide monitor does not put a panel off the edge of a laptop screen and leave the user unable to reach it.</summary>
    public static void Apply(UiWindow window, in PanelPlacement placement, UiVec2 viewport)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Width is capped at the viewport and then raised back to the minimum size. For example, a
        // saved width of 2400 on a 1366-wide viewport with a minimum of 420 becomes 1366. A saved
        // width of 100 becomes 420.
        var frame = placement.Frame;
        // Size first, then clamp: ClampIntoView protects the far edges but cannot conjure back a minimum a panel dropped below.
        window.Frame = new UiRect(
            frame.X, frame.Y,
            MathF.Max(window.MinSize.X, MathF.Min(frame.Width, viewport.X)),
            MathF.Max(window.MinSize.Y, MathF.Min(frame.Height, viewport.Y)));
        window.IsOpen = placement.IsOpen;
        window.IsCollapsed = placement.IsCollapsed;
        // Open and collapsed are set before the clamp, so the clamp runs against the state the
        // window will actually have.
        window.ClampIntoView(viewport);
    }

    private static bool TryFloat(string text, out float value)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// MathF.Round rounds a half to the nearest even number: 483.5 becomes 484 and 482.5 becomes
    /// 482. The invariant culture keeps a minus sign and the digits free of any locale formatting.
    /// </summary>
    private static string Round(float value)
        => MathF.Round(value).ToString(CultureInfo.InvariantCulture);
}
