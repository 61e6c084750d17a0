/*
 * The registry uses levels 0 to 3 as indexes into its value tables; Custom means no level matches.
 */
namespace FentaTec.Core.Configuration.Presets;

public enum GraphicsPreset
{
    Vanilla,
    Enhanced,
    High,
    Ultra,
    Custom,
}
