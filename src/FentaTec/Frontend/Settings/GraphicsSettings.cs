using System.Collections.Generic;

namespace FentaTec.Frontend.Settings;

/// <summary>One graphics row: a cvar variable with its editor caption and tooltip, optional choice captions, and optional slider step.</summary>
public sealed record GraphicsSetting(
    string Variable,
    string Caption,
    string Help,
    IReadOnlyDictionary<string, string> Choices = null!,
    float? Step = null);

/// <summary>A top-level graphics category: one or more titled groups and their rows.</summary>
public sealed record GraphicsSection(
    string Title,
    IReadOnlyList<QualityGroup> Groups,
    IReadOnlyList<GraphicsSetting> Settings);
