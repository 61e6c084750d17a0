namespace FentaTec.Engine.Resources;

/// <summary>
/// The asset kinds the resource store holds.
/// </summary>
public enum ResourceKind {
    /// <summary>
    /// Names one family of assets held in the resource store.
    /// </summary>
    Level,
    Texture,
    String,
    Font,
    Sprite,
    Model,
    Sound,
    Effect,
    Executable,
}
