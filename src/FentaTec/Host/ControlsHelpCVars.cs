using FentaTec.Core.Configuration;

namespace FentaTec.Host;

/// <summary>The controls help a match shows while its key is held, and the hint that names the key.</summary>
[CVarContainer]
public static class ControlsHelpCVars
{
    /// <summary>The key held to show the controls.</summary>
    public static readonly StringCVar Key = CVar.Text(
        "hud_controls_key", "h", CVarOptions.Archive,
        help: "The key held in a match to show the controls.");

    /// <summary>Whether the hint naming <see cref="Key"/> is shown while the help is not.</summary>
    public static readonly BoolCVar Hint = CVar.Bool(
        "hud_controls_hint", true, CVarOptions.Archive,
        help: "Whether a match shows the hint of the key that brings up the controls.");
}
