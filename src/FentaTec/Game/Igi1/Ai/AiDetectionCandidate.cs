namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Candidate input for line-of-sight scanning.
/// </summary>
public readonly record struct AiDetectionCandidate(
    int Id,
    bool OtherSide,
    bool Alive,
    Core.Numerics.Vector3d Mark,
    Core.Numerics.Vector3d Feet,
    bool Crouching,
    AiCombatTarget Record,
    Core.Numerics.Vector3d? Origin = null)
{
    /// <summary>
    /// Gets the identifier used for the player muzzle.
    /// </summary>
    public const int PlayerId = -1;

    /// <summary>
    /// Gets the eye-origin for the pair-pass and AWARE-node query.
    /// </summary>
    public Core.Numerics.Vector3d NodeQueryPoint
    {
        get
        {
            // Without an explicit origin, the eye point is built from the feet plus the human
            // origin height for the current stance.
            Core.Numerics.Vector3d origin = Origin ?? new Core.Numerics.Vector3d(
                Feet.X,
                Feet.Y,
                Feet.Z + Igi1HumanAi.HumanOriginAboveFeet(Crouching));

            // The query point sits a further 1024 units above the origin when crouching and 2048
            // when standing, so a crouched candidate is tested lower.
            return new Core.Numerics.Vector3d(
                origin.X,
                origin.Y,
                origin.Z + (Crouching ? 1024.0 : 2048.0));
        }
    }

    /// <summary>
    /// Gets whether the candidate is the player.
    /// </summary>
    public bool IsPlayer => Id == PlayerId;
}
