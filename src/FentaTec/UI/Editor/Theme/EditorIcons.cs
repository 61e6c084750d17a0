using FentaTec.Core.Graphics;
using FentaTec.UI.Kit;

namespace FentaTec.UI.Editor.Theme;

/// <summary>
/// Glyph names the editor's shell draws through the text pipeline as Material codepoints. A name that is not yet
/// wired draws no glyph but still reserves its space, so a chrome control never reflows while its glyph is pending.
/// </summary>
public static class EditorIcons
{
    /// <summary>
    /// Outlier icons beyond the kit — the historic editor's assortment — addressable by name so retained
    /// chrome can name them directly. A codepoint the bundled font lacks draws a blank, never a tofu box.
    /// </summary>
    public static IReadOnlyList<string> Extra { get; } =
    [
        "visibility_off", "content_cut", "content_paste", "edit", "add_box", "create_new_folder", "folder_open",
        "inventory_2", "star", "star_border", "filter_list", "view_module", "view_list", "refresh", "more_vert",
        "more_horiz", "info", "warning", "error", "check_circle", "notifications", "keyboard", "tune", "palette",
        "fullscreen", "fullscreen_exit", "lock", "lock_open", "link", "place", "flag", "directions_car", "flight",
        "person_pin", "security", "sensor_door", "lightbulb_outline", "landscape", "category", "label", "schedule",
        "timeline", "route", "polyline", "push_pin", "zoom_in", "zoom_out", "center_focus_strong", "3d_rotation",
        "straighten", "photo_camera", "music_note", "movie", "texture", "layers", "travel_explore", "terminal",
        "data_object", "help_outline", "close_fullscreen", "open_in_new", "arrow_drop_down", "arrow_right",
        "expand_more", "expand_less", "chevron_left", "drag_indicator", "space_dashboard"
    ];

    /// <summary>
    /// Every kit icon with a mapped name, then the extra names, with duplicates dropped by ordinal
    /// comparison. Unmapped kit icons map to an empty name and are filtered out, so no empty string
    /// ever reaches a codepoint lookup. Names that appear in both sets, such as "star", are listed
    /// once, at the kit icon's position.
    /// </summary>
    public static IEnumerable<string> All
        => Enum.GetValues<KitIcon>().Select(NameOf).Where(name => name.Length > 0).Concat(Extra).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// The fixed colour each of the project hierarchy's node kinds draws its glyph in — the reference
    /// hierarchy's per-kind palette, a universal kind mark rather than a theme token. <see langword="null"/> for an
    /// icon that colours with the theme like the rest of the chrome.
    /// </summary>
    public static Bgra32? KindColour(KitIcon icon) => icon switch
    {
        KitIcon.Account_tree or KitIcon.Folder or KitIcon.Star => Bgra32.FromRgb(230, 219, 116),
        KitIcon.Content_copy => Bgra32.FromRgb(224, 164, 92),
        KitIcon.View_in_ar => Bgra32.FromRgb(108, 156, 240),
        KitIcon.Image => Bgra32.FromRgb(176, 226, 77),
        KitIcon.Volume_up => Bgra32.FromRgb(223, 145, 148),
        KitIcon.Code => Bgra32.FromRgb(192, 156, 240),
        KitIcon.Terrain => Bgra32.FromRgb(143, 201, 138),
        KitIcon.Person => Bgra32.FromRgb(240, 176, 112),
        KitIcon.Lightbulb => Bgra32.FromRgb(255, 216, 106),
        KitIcon.Hub => Bgra32.FromRgb(127, 214, 208),
        _ => null,
    };

    /// <summary>
    /// The ligature name a kit icon draws through, or an empty string for any icon without a case
    /// here. Callers treat an empty name as "no glyph", so adding an enum member without a case
    /// here leaves it blank rather than failing. Names are lower snake case to match the Material
    /// ligature keys that the extra list uses too.
    /// </summary>
    public static string NameOf(KitIcon icon) => icon switch
    {
        KitIcon.Check => "check",
        KitIcon.Folder => "folder",
        KitIcon.Settings => "settings",
        KitIcon.Close => "close",
        KitIcon.Remove => "remove",
        KitIcon.Crop_square => "crop_square",
        KitIcon.Search => "search",
        KitIcon.Add => "add",
        KitIcon.Arrow_upward => "arrow_upward",
        KitIcon.Arrow_downward => "arrow_downward",
        KitIcon.Arrow_forward => "arrow_forward",
        KitIcon.Arrow_back => "arrow_back",
        KitIcon.Star => "star",
        KitIcon.Chevron_right => "chevron_right",
        KitIcon.Mic => "mic",
        KitIcon.Undo => "undo",
        KitIcon.Redo => "redo",
        KitIcon.Save => "save",
        KitIcon.Play_arrow => "play_arrow",
        KitIcon.Pause => "pause",
        KitIcon.Stop => "stop",
        KitIcon.Near_me => "near_me",
        KitIcon.Open_with => "open_with",
        KitIcon.Rotate_right => "rotate_right",
        KitIcon.Open_in_full => "open_in_full",
        KitIcon.View_in_ar => "view_in_ar",
        KitIcon.Delete => "delete",
        KitIcon.Content_copy => "content_copy",
        KitIcon.Visibility => "visibility",
        KitIcon.Code => "code",
        KitIcon.Image => "image",
        KitIcon.Volume_up => "volume_up",
        KitIcon.Person => "person",
        KitIcon.Lightbulb => "lightbulb",
        KitIcon.Videocam => "videocam",
        KitIcon.Grid_on => "grid_on",
        KitIcon.Public => "public",
        KitIcon.Description => "description",
        KitIcon.Account_tree => "account_tree",
        KitIcon.History => "history",
        KitIcon.Terrain => "terrain",
        KitIcon.Hub => "hub",
        _ => string.Empty,
    };
}
