namespace FentaTec.Game.World;

/// <summary>
/// Damage dealt by an explosion, before the level's EXPLOSON_ variables apply.
/// A level may restate every one of these, so the blast always reads
/// <see cref="WorldScene.Explosion"/> rather than these constants; they are
/// what an unauthored parameter falls back to.
/// </summary>
public static class ExplosionDamageDefaults
{
    /// <summary>A metre in the engine's world units: the mesh builder scales
    /// geometry by 1/4096, which is the scale every blast figure in the
    /// game data is stated against.</summary>
    public const float UnitsPerMetre = 4096f;

    /// <summary>EXPLOSIUS_DefaultDamageFactor.</summary>
    public const float DamageFactor = 1f;

    /// <summary>EXPLOSIUS_DefaultRadius, five metres in world units.</summary>
    public const float RadiusUnits = 20480f;

    /// <summary>EXPLOSIUS_DefaultFireBallScale.</summary>
    public const float FireballScale = 1f;

    /// <summary>EXPLOSIUS_DefaultNumberOfFragment.</summary>
    public const int FragmentCount = 6;

    /// <summary>EXPLOSIUS_DamageThreshold: the falloff's floor share of DamageFactor.</summary>
    public const float DamageThreshold = 1f;

    /// <summary>Metres as the mesh carries them, for an authored radius.</summary>
    public static float ToUnits(float metres) => metres * UnitsPerMetre;
}
