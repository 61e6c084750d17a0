/*
 * Bit flags marking a console command as cheat, developer or hidden, which may be combined.
 */
namespace FentaTec.Core.Configuration;

[Flags]
public enum CommandOptions
{
    None = 0,
    Cheat = 1 << 0,
    Developer = 1 << 1,
    Hidden = 1 << 2,
}
