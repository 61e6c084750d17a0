namespace FentaTec.Game.Igi1.Ai;

/// <summary>Record-pool entry (sound2.cpp:343).</summary>
public readonly record struct AiEventRecord(
    Game.Ai.AiEvent Type,
    int Side,
    AiEventFilter Filter,
    float Radius,
    Core.Numerics.Vector3d Position,
    int Source,
    int Subject)
{
    /// <summary>The 28-byte record (sound2.cpp:343).</summary>
    public const int Size = 28;

    /// <summary>The side -1 empty-subject record the free events post.</summary>
    public static AiEventRecord Simple(Game.Ai.AiEvent type) =>
        new(type, -1, AiEventFilter.None, 0.0f, default, 0, 0);
}
