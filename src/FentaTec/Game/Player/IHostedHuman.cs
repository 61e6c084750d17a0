using FentaTec.Core.Titles;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Player;

/// <summary>
/// A human of the host's level that another title's level may drive: while
/// <see cref="Driver"/> is set, <see cref="StandIn"/> stands for it in that title's world.
/// </summary>
public interface IHostedHuman
{
    /// <summary>The human's task id.</summary>
    int Id { get; }

    /// <summary>The title whose level drives the human, or null while its own level does.</summary>
    GameTitle? Driver { get; set; }

    /// <summary>What stands for the human in the driving title's world.</summary>
    IAiHuman? StandIn { get; set; }
}
