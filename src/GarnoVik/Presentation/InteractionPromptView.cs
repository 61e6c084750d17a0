using GarnoVik.Core.Numerics;

namespace GarnoVik.Presentation;

/// <summary>
/// One appearance prompt for the nearest ready interaction. It carries only
/// displayable, immutable facts: the world anchor, fade, pop, key, and text.
/// The Presentation floating-prompt renderer receives its SpriteBatch and
/// Viewport separately.
/// </summary>
public readonly record struct InteractionPromptView(
    Vector3d AnchorMetres,
    float Opacity,
    float Pop,
    string KeyLabel,
    string Title,
    string Detail,
    float? Progress);
