using FentaTec.Core.Configuration;

namespace FentaTec.Host;

/// <summary>The team panel of a running match.</summary>
[CVarContainer]
public static class TeamMenuCVars
{
    /// <summary>The key that opens and closes the team panel.</summary>
    public static readonly StringCVar Key = CVar.Text(
        "hud_team_key", "m", CVarOptions.Archive,
        help: "The key that opens and closes a match's team panel.");
}
