namespace FentaTec.Core.Configuration;

/// <summary>
/// These are bit flags, so a variable can carry several options combined.
/// </summary>
[Flags]
public enum CVarOptions
{
    None     = 0,
    Archive  = 1 << 0,
    Cheat    = 1 << 1,
    ReadOnly = 1 << 2,
    RequiresRestart = 1 << 3,
    Hidden   = 1 << 4,
    Developer = 1 << 5,
    /// <summary>Another name for a variable listed under its own name; settings screens give only the target a row.</summary>
    Alias    = 1 << 6,
}
