/*
 * A scene conditional that applies ConditionalContainerTask logic only under an Igi2LevelRun, and
 * otherwise just runs its children.
 */
using GarnoVik.Game.Igi2.Saves;
using GarnoVik.Game.Level;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi2.Flow;

/// <summary>
/// IGI 2 scene conditional.
/// </summary>
public sealed class Igi2ConditionalContainerTask : ConditionalContainerTask, IIgi2Serialized
{
    /// <summary>
    /// Starts with the run byte at 0.
    /// </summary>
    public Igi2ConditionalContainerTask() => SetRunByte(0);
    public override bool SettlesOutsideTheTick => false;
    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (level is Igi2LevelRun) base.Run(level); else level.RunChildren(this);
    }

    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Bool(IsActive);
        // Saves two bools, IsActive then the run flag, and ReadState reads them back in that
        // order.
        writer.Bool(RunByte != 0);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        IsActive = reader.Bool();
        // Any nonzero run byte that was saved comes back as 1.
        SetRunByte(reader.Bool() ? (byte)1 : (byte)0);
    }
}
