namespace FentaTec.Editor.Core.Configs;

/// <summary>The kind of resource a text field names, if any.</summary>
public enum ConfigValues
{
    None,

    /// <summary>
    /// The field names a model resource, as the weapon gun and casing fields and the ammo pickup
    /// field do.
    /// </summary>
    Model,

    Sound,
}
