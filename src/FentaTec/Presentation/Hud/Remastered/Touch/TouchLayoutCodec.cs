using System;
using System.Globalization;
using System.Linq;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>The mode-aware HUD's in-game touch layout, carried as one compact string so an explore save can hold it without a schema bump, for controls and readouts alike.</summary>
/// <remarks>
/// A saved layout is encoded rather than stored as the raw struct, so the save layer only copies a string and the UI decodes it. The format is deliberately plain
/// text, versioned so a later build can read an older save: segments separated by <c>/</c>, the first being the version.
/// </remarks>
public static class TouchLayoutCodec
{
    /// <summary>The format's version segment; decoding refuses anything it does not recognise, which leaves the defaults in place.</summary>
    private const string Version = "v1";

    /// <summary>Encodes <paramref name="layout"/>; an all-defaults one encodes to the empty string, so a save with untouched layouts stays byte-for-byte unchanged.</summary>
    /// <remarks>
    /// Readouts come <i>after</i> every control, and each segment is recognised by its <c>c.</c>/<c>x.</c>/<c>h.</c> prefix rather than by position, so a
    /// build that does not know a segment reads past it.
    /// </remarks>
    public static string Encode(TouchLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (layout.IsDefault)
        {
            return string.Empty;
        }
        var builder = new System.Text.StringBuilder(Version);
        if (layout.StickMode == TouchStickMode.Fixed)
        {
            builder.Append("/stick=fixed");
        }
        foreach (TouchControlId control in TouchLayout.AllControls)
        {
            if (layout.Controls.TryGetValue(control, out TouchPlacement placement))
            {
                builder.Append("/c.").Append(control).Append('=')
                    .Append(EdgeLetter(placement.EdgeX)).Append(Whole(placement.X)).Append(',')
                    .Append(EdgeLetter(placement.EdgeY)).Append(Whole(placement.Y)).Append(',')
                    .Append('s').Append(Percent(placement.Scale)).Append(',')
                    .Append('o').Append(Percent(placement.Opacity)).Append(',')
                    .Append('v').Append(placement.Visible ? '1' : '0');
            }
        }
        foreach (TouchExtra extra in layout.Extras)
        {
            TouchPlacement placement = extra.Placement;
            builder.Append("/x.").Append(extra.Kind).Append('=')
                .Append(EdgeLetter(placement.EdgeX)).Append(Whole(placement.X)).Append(',')
                .Append(EdgeLetter(placement.EdgeY)).Append(Whole(placement.Y)).Append(',')
                .Append('s').Append(Percent(placement.Scale)).Append(',')
                .Append('o').Append(Percent(placement.Opacity)).Append(',')
                .Append('v').Append(placement.Visible ? '1' : '0');
        }
        foreach (HudElement readout in TouchLayout.Readouts)
        {
            if (layout.Hud.TryGetValue(readout, out HudPlacement placement))
            {
                builder.Append("/h.").Append(readout).Append('=')
                    .Append('x').Append(Whole(placement.Dx)).Append(',')
                    .Append('y').Append(Whole(placement.Dy)).Append(',')
                    .Append('s').Append(Percent(placement.Scale)).Append(',')
                    .Append('o').Append(Percent(placement.Opacity)).Append(',')
                    .Append('v').Append(placement.Visible ? '1' : '0');
            }
        }
        return builder.ToString();
    }

    /// <summary>Decodes <paramref name="text"/>; anything the codec does not understand leaves that control or readout default, so an old or damaged save cannot refuse to apply.</summary>
    public static TouchLayout Decode(string? text)
    {
        var layout = new TouchLayout();
        if (string.IsNullOrWhiteSpace(text))
        {
            return layout;
        }
        // Empty pieces are dropped, so a doubled or trailing slash does no harm; the version must
        // still be the first piece left.
        string[] segments = text.Trim().Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments[0] != Version)
        {
            return layout;
        }
        for (int segment = 1; segment < segments.Length; segment++)
        {
            // A segment with no '=' or with nothing before it has no id, so it is skipped rather
            // than failing the whole string.
            int separator = segments[segment].IndexOf('=', StringComparison.Ordinal);
            if (separator <= 0)
            {
                continue;
            }
            string id = segments[segment][..separator];
            string[] fields = segments[segment][(separator + 1)..].Split(',');
            if (id == "stick")
            {
                // Any value other than "fixed" reads as floating, so a damaged stick segment falls
                // back to the floating mode.
                layout.StickMode = fields[0] == "fixed" ? TouchStickMode.Fixed : TouchStickMode.Floating;
            }
            // An extra's segment is re-added as a new control of its kind, so the instance number it had does not have to survive the round trip —
            // `Add` at capacity quietly drops one, and an unknown kind is skipped.
            else if (id.StartsWith("c.", StringComparison.Ordinal) && Enum.TryParse(id[2..], out TouchControlId control) && Enum.IsDefined(control)
                     && ReadControl(fields) is { } placement)
            {
                layout.Set(control, placement);
            }
            else if (id.StartsWith("x.", StringComparison.Ordinal) && Enum.TryParse(id[2..], out TouchControlId kind) && Enum.IsDefined(kind)
                     && ReadControl(fields) is { } extra && layout.Add(kind, extra) is var number && number >= 0)
            {
                layout.SetExtra(number, extra);
            }
            else if (id.StartsWith("h.", StringComparison.Ordinal) && Enum.TryParse(id[2..], out HudElement readout)
                     && TouchLayout.Readouts.Contains(readout) && ReadReadout(fields) is { } value)
            {
                layout.Set(readout, value);
            }
        }
        return layout;
    }

    /// <summary>Reads a control's five fields; <c>null</c> when any is malformed, which leaves the whole segment at its default.</summary>
    private static TouchPlacement? ReadControl(string[] fields)
    {
        // Each edge field needs a letter plus at least one digit; any wrong count or shape rejects
        // the whole control instead of applying part of it.
        if (fields.Length != 5 || fields[0].Length < 2 || fields[1].Length < 2
            || !Number(fields[0][1..], out float x) || !Number(fields[1][1..], out float y)
            || !Tagged(fields[2], 's', out float scale) || !Tagged(fields[3], 'o', out float opacity) || !Tagged(fields[4], 'v', out float visible))
        {
            return null;
        }
        HudEdgeX? edgeX = fields[0][0] switch { 'l' => HudEdgeX.Left, 'c' => HudEdgeX.Centre, 'r' => HudEdgeX.Right, _ => null };
        HudEdgeY? edgeY = fields[1][0] switch { 't' => HudEdgeY.Top, 'm' => HudEdgeY.Middle, 'b' => HudEdgeY.Bottom, _ => null };
        // An unknown edge letter yields null as well, so a placement is built only when both
        // anchors parse.
        return edgeX is { } left && edgeY is { } vertical
            ? new TouchPlacement(left, x, vertical, y, scale / 100f, opacity / 100f, visible != 0f)
            : null;
    }

    /// <summary>Reads a readout's two nudges alongside its three shared fields; <c>null</c> when any is malformed, which leaves the readout where it anchors.</summary>
    private static HudPlacement? ReadReadout(string[] fields)
    {
        // Readout nudges carry no edge letter and are always tagged x and y, so the field order is
        // fixed as well as the tags.
        return fields.Length != 5 || !Tagged(fields[0], 'x', out float dx) || !Tagged(fields[1], 'y', out float dy)
            || !Tagged(fields[2], 's', out float scale) || !Tagged(fields[3], 'o', out float opacity) || !Tagged(fields[4], 'v', out float visible)
            ? null : new HudPlacement(dx, dy, scale / 100f, opacity / 100f, visible != 0f);
    }

    /// <summary>Reads a field that is a single tag character then a number, returning <c>false</c> when the field is the wrong shape or the number is not valid.</summary>
    private static bool Tagged(string field, char tag, out float value)
    {
        value = 0f;
        return field.Length >= 2 && field[0] == tag && Number(field[1..], out value);
    }

    /// <summary>Parses a number, accepting <paramref name="text"/> only when it is valid — a direction or scale that cannot be read is not half-applied.</summary>
    private static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);

    /// <summary>
    /// Any edge other than Left or Centre is written as 'r', which ReadControl reads back as Right.
    /// </summary>
    private static char EdgeLetter(HudEdgeX edge) => edge switch { HudEdgeX.Left => 'l', HudEdgeX.Centre => 'c', _ => 'r' };

    private static char EdgeLetter(HudEdgeY edge) => edge switch { HudEdgeY.Top => 't', HudEdgeY.Middle => 'm', _ => 'b' };

    /// <summary>An offset rounds to whole points, which is finer than a fingertip and keeps the save free of long floats.</summary>
    private static string Whole(float value) => ((int)MathF.Round(value)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A fraction becomes a whole percent, so 0.456f is written as 46 and decodes to 0.46f; finer
    /// detail is lost on the round trip.
    /// </summary>
    private static string Percent(float value) => ((int)MathF.Round(value * 100f)).ToString(CultureInfo.InvariantCulture);
}
