namespace FentaTec.Editor.Core.Configs;

/// <summary>What an entity's field holds, which decides if and how the editor edits it.</summary>
public enum ConfigFieldKind
{
    /// <summary>
    /// Whole numbers; fields such as ids, calibres, counts and animation numbers use this kind.
    /// </summary>
    Integer,

    Number,

    Text,

    TextKey,

    Choice,

    /// <summary>
    /// Free text the editor keeps as written, optionally with constants that share ConstantPrefix.
    /// </summary>
    Expression,
}

public sealed record ConfigField(
    string Name,

    string Section,

    ConfigFieldKind Kind,

    string? Tip = null
)
{
    /// <summary>
    /// Only meaningful for a Choice field; every other kind leaves it empty.
    /// </summary>
    public IReadOnlyList<string> Choices { get; init; } = [];

    /// <summary>
    /// Set only on Text fields that name a model or sound file, so the editor can offer those
    /// resources.
    /// </summary>
    public ConfigValues Values { get; init; } = ConfigValues.None;

    /// <summary>
    /// The prefix of the constants the field's value is written with
    /// (HUMANAI_DETECTIONEVENT_)
    /// </summary>
    public string? ConstantPrefix { get; init; }
}
