namespace GarnoVik.Engine.Time;

public enum FrameAction
{
    /// <summary>Nothing is pending; render from the current world state.</summary>
    Idle,

    /// <summary>Advance the world one tick, then render it.</summary>
    Tick,

    /// <summary>Only render.</summary>
    Render
}
