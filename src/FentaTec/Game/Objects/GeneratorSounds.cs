namespace FentaTec.Game.Objects;

/// <summary>The generator sounds to start or stop once a tick has settled (<see cref="GeneratorPower.SettleSounds"/>).</summary>
[Flags]
public enum GeneratorSounds
{
    None = 0,
    /// <summary>The run sound starts.</summary>
    StartRun = 1 << 0,
    /// <summary>The run sound stops.</summary>
    StopRun = 1 << 1,
    /// <summary>The supply went from on to off this tick.</summary>
    Shutdown = 1 << 2,
}
