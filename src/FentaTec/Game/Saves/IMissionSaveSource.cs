using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Saves;

/// <summary>
/// What a mission datum saves from its host: its root task, the total mission time, and the
/// shared used/loaded totals.
/// </summary>
public interface IMissionSaveSource
{
    GameTask Root { get; }
    int MissionTime { get; }
    /// <summary>
    /// Settable so save and load can update the shared totals on the host.
    /// </summary>
    int SavesUsed { get; set; }
    int GameLoads { get; set; }

    /// <summary>Shared prerequisites of load and asset inheritance.</summary>
    SaveContext Context { get; }

    /// <summary>Called before a load; does nothing by default.</summary>
    public void BeforeLoad() { }
}
