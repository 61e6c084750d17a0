/*
 * Implements ILoadGate by always reporting the mission ready, with nothing to wait for, through
 * one shared instance.
 */
using FentaTec.Game.World;

namespace FentaTec.Host.Infrastructure;

public sealed class AlwaysReadyLoadGate : ILoadGate
{
    public static AlwaysReadyLoadGate Instance { get; } = new();

    public bool IsReady(MissionDescriptor mission, out string? waitingFor)
    {
        waitingFor = null;
        return true;
    }
}
