using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Saves;

/// <summary>I.G.I. 2's saving: the version, the per-class dynamic-object states, and the glass.</summary>
public static class Igi2SaveFormat
{
    /// <summary>The one version the engine reads and writes.</summary>
    public const int Version = 63;

    /// <summary>The game's saving wired onto the engine's method-by-method drivers.</summary>
    /// <param name="glass">The mission's glass container, its one custom record.</param>
    /// <param name="pickups">The mission's physical pickups, the pickups class's other custom record.</param>
    /// <param name="root">The mission's task tree, to count its dynamic objects.</param>
    /// <param name="mines">The minefield the player lays, its records ahead of the glass as <c>IGI2IP</c> writes them.</param>
    public static SaveContext Context(Igi2GlassContainer? glass = null, Igi2PickupList? pickups = null, Engine.Tasks.GameTask? root = null, Igi2LevelMines? mines = null) =>
        new()
        {
            Version = Version,
            States = new Igi2SaveStates(pickups, root == null ? null : Igi2SaveStates.DynamicOf(root), mines),
            Sections = glass is null ? [] : [new GlassSection(glass)],
        };

    /// <summary>The information record a slot carries, always multiplayer-capable as I.G.I. 2's files have been.</summary>
    public static SaveInfo Info(int missionId, int ticks) => new(Version, missionId, ticks, IsValid: true);

    /// <summary>
    /// The glass container's one record: the saved panes, verbatim, applied to the container the
    /// save bound once its morph tasks have restored.
    /// </summary>
    private sealed class GlassSection : ISaveSection
    {
        private readonly Igi2GlassContainer _glass;
        private readonly Dictionary<string, int> _panes = new(StringComparer.Ordinal);

        public GlassSection(Igi2GlassContainer glass) => _glass = glass;

        public string CallName => "GlassContainer";

        public string Write() => _glass.SaveLines();

        public void Read(ISaveArguments arguments)
        {
            ArgumentNullException.ThrowIfNull(arguments);
            // Calls with any other argument count are dropped; each kept call maps one pane name
            // to its integer, and a repeat name overwrites.
            if (arguments.Count == 2)
            {
                _panes[arguments.GetText(0)] = arguments.GetInt32(1);
            }
        }

        /// <summary>
        /// Panes are held until loading ends and then applied together; clearing afterwards keeps
        /// one load's panes out of the next.
        /// </summary>
        public void LoadDone()
        {
            _glass.Restore(_panes);
            _panes.Clear();
        }
    }
}
