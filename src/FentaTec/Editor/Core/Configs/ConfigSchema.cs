namespace FentaTec.Editor.Core.Configs;

/// <summary>What a config entity's fields mean, for the editor that shows and edits them.</summary>
public sealed record ConfigSchema(string Native, string Title, IReadOnlyList<ConfigField> Fields);
