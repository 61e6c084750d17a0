using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// Presents the game's generic mission AI under the names I.G.I. 2 would have carried them.
/// </summary>
/// <remarks>
/// The two scripts are identical across every level, holding no mission flow but <c>AI_mission_init</c>
/// and the derived kind each role runs per tick (measured): a soldier's killed-but-can-interrupt,
/// primary-for-squad and person-to-protect kinds with their victim, saliency, animation, memory and
/// evasion upkeep, the squad leaders' probe, reaction, exposure and group-relation handling. So a
/// mission shipping no script of its own gets the role's generic body in its place.
/// </remarks>
public sealed class Igi2HostMissionDevice : AiScriptDevice
{
    private readonly Igi2GenericScripts _scripts;

    /// <summary>Serves the host's generic scripts.</summary>
    public Igi2HostMissionDevice(string missionDirectory, Igi2GenericScripts scripts)
        : base(missionDirectory)
    {
        _scripts = scripts ?? throw new ArgumentNullException(nameof(scripts));
    }

    /// <summary>
    /// Only stems that are a bare number, or squad_ followed by a number, get a generic body; any
    /// other name gets null.
    /// </summary>
    protected override byte[]? Fallback(ReadOnlySpan<char> stem)
    {
        if (stem.StartsWith("squad_", StringComparison.OrdinalIgnoreCase))
        {
            // Six is the length of "squad_", so "squad_12" parses "12" here.
            return int.TryParse(stem[6..], out _) ? _scripts.Squad : null;
        }

        // int.TryParse accepts a sign and surrounding whitespace, so stems like "-3" also map to
        // the soldier script.
        return int.TryParse(stem, out _) ? _scripts.Soldier : null;
    }
}
