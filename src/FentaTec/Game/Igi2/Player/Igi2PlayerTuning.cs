using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The player's script-driven tuning, read from <c>LOCAL:humanplayer/humanplayer.qvm</c>:
/// the weapon cycle and ammo limits its generated init builds, and the general values
/// of the level's <c>HumanPlayerConfigItem</c>.
/// </summary>
/// <remarks>
/// <para>
/// The reads are the ordinary analysed-qvm path: the script's session init runs, and
/// the two recording natives capture what the config item's line scripts define.
/// </para>
/// </remarks>
public sealed class Igi2PlayerTuning
{
    /// <summary>humanplayer.qvm's logical resource name.</summary>
    public const string ScriptResource = "LOCAL:humanplayer/humanplayer.qvm";

    /// <summary>The native that records the weapon cycle.</summary>
    public const string DefineWeaponCycleNative = "DefineHumanPlayerWeaponCycle";

    /// <summary>The native that records the ammo limits.</summary>
    public const string DefineAmmoLimitNative = "DefineHumanPlayerAmmoLimit";

    private const string LogCategory = "Player";

    private readonly IFentaTecLogger _logger;

    /// <summary>The script's weapon cycle, or empty when it declared none.</summary>
    private readonly List<int> _weaponCycle = new();

    /// <summary>The script's ammo limits, keyed by weapon type.</summary>
    private readonly List<Igi2AmmoLimit> _ammoLimits = new();

    /// <summary>
    /// The general values the player action machinery reads through
    /// <c>Igi2HumanPlayerGeneral</c>, or unset when no config item has been read.
    /// </summary>
    public Igi2HumanPlayerGeneral General { get; private set; } = Igi2HumanPlayerGeneral.Unset;

    /// <summary>
    /// Creates the tuning with an optional logger. The logger may be null (no logging).
    /// </summary>
    /// <param name="logger">Receives the load notes, or null.</param>
    public Igi2PlayerTuning(IFentaTecLogger? logger = null)
    {
        // A null logger becomes the shared no-op logger, so later calls never need a null check.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// The weapon categories the script selected, in selection order, as one-based slot
    /// numbers. Empty when the script has not been run.
    /// </summary>
    public IReadOnlyList<int> WeaponCycle => _weaponCycle;

    /// <summary>
    /// The script's named max-ammo overrides, keyed by weapon type.
    /// Empty when the script has not been run.
    /// </summary>
    public IReadOnlyList<Igi2AmmoLimit> AmmoLimits => _ammoLimits;

    /// <summary>
    /// Registers the two recording natives into <paramref name="natives"/>.
    /// </summary>
    /// <param name="natives">The natives the script's init can call.</param>
    /// <param name="functions">The native-call convention.</param>
    /// <exception cref="ArgumentNullException"><paramref name="natives"/> or <paramref name="functions"/> is null.</exception>
    public void RegisterNatives(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);

        // Both natives report into this instance's lists, so they must be registered before Load
        // runs the script that calls them.
        functions.Register(natives, DefineWeaponCycleNative, DefineWeaponCycle, Igi2Frame.None);
        functions.Register(natives, DefineAmmoLimitNative, DefineAmmoLimit, Igi2Frame.None);
    }

    /// <summary>
    /// Runs humanplayer.qvm's init and reads the level's player config item.
    /// </summary>
    /// <param name="resources">The resource registry.</param>
    /// <param name="natives">The game's native registrations.</param>
    /// <param name="tree">The level tree, searched for the config item.</param>
    /// <param name="functions">The native-call convention; its line scripts are evaluated with it.</param>
    /// <returns>True when the level holds a config item; false otherwise.</returns>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public bool Load(ResourceRegistry resources, NativeRegistry natives, TaskTree tree, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(functions);

        // The session init runs before the config item is looked up.
        Igi2SessionScript.Run(resources, natives, ScriptResource);

        // The search is depth-first and returns the first config item found; any further ones are
        // ignored.
        HumanPlayerConfigItemTask? config = Find(tree.Root);
        if (config is null)
        {
            // Without the config item there is no target to drive.
            _logger.Warning(LogCategory, ScriptResource + " declared no HumanPlayerConfigItem; the player is untuned.");
            // Returning early leaves WeaponCycle, AmmoLimits and General as they were.
            return false;
        }

        // The weapon cycle script runs before the ammo limit script; each calls its recording
        // native, which fills the matching list.
        Igi2LineScript.Evaluate(config.WeaponCycleScript, natives, functions);
        Igi2LineScript.Evaluate(config.AmmoLimitScript, natives, functions);
        // General is set only when a config item was found, so it stays Unset otherwise.
        General = Igi2HumanPlayerGeneral.From(config);

        _logger.Information(LogCategory, "Player tuning read from " + ScriptResource + ".");
        return true;
    }

    private QvmValue DefineWeaponCycle(Igi2ScriptCall call)
    {
        // Each call replaces the previous cycle rather than appending, so running the script again
        // does not duplicate entries.
        _weaponCycle.Clear();
        for (int index = 0; index < call.Count; index++)
        {
            _weaponCycle.Add(call.GetInt32(index));
        }

        // The native returns 1 to the script.
        return QvmValue.FromInt32(1);
    }

    private QvmValue DefineAmmoLimit(Igi2ScriptCall call)
    {
        // Like the cycle, the limits are replaced whole on each call.
        _ammoLimits.Clear();
        // Arguments are read as type, limit pairs: arguments 7, 120, 9, 40 give two limits, 7 to
        // 120 and 9 to 40.
        for (int index = 0; index < call.Count; index += 2)
        {
            int type = call.GetInt32(index);
            // An odd trailing type with no limit after it is recorded with a limit of 0 rather
            // than being dropped.
            int limit = index + 1 < call.Count ? call.GetInt32(index + 1) : 0;
            _ammoLimits.Add(new Igi2AmmoLimit(type, limit));
        }

        return QvmValue.FromInt32(1);
    }

    private static HumanPlayerConfigItemTask? Find(GameTask task)
    {
        if (task is HumanPlayerConfigItemTask config)
        {
            return config;
        }

        foreach (GameTask child in task.Children)
        {
            HumanPlayerConfigItemTask? found = Find(child);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
