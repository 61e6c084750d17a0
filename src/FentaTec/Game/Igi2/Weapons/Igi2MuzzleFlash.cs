using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>One muzzle flash: the two textures the weapon's <c>.mef</c> names (foreground and
/// side), their size, and its fade (the intensity subtracted every frame, starting at 1, the size
/// grown by 0.02), drawn at the weapon slot's muzzle.</summary>
public sealed class Igi2MuzzleFlash
{
    /// <summary>The amount subtracted from the <see cref="Intensity"/> every frame.</summary>
    public const double Fade = 0.3f;
    /// <summary>The flash's growth each frame.</summary>
    public const float Growth = 0.02f;

    public Igi2MuzzleFlash(int weaponObject, string? front, string? side, float size)
    {
        WeaponObject = weaponObject;
        Front = front;
        Side = side;
        Size = size;
    }

    /// <summary>The slot whose muzzle the flash is drawn at.</summary>
    public int WeaponObject { get; }

    /// <summary>The foreground texture file name, as named in the <c>.mef</c>.</summary>
    public string? Front { get; }

    /// <summary>The side texture file name, as named in the <c>.mef</c>.</summary>
    public string? Side { get; }

    /// <summary>The flash's current size.</summary>
    public float Size { get; private set; }

    /// <summary>The flash's current intensity, the fraction the consumer draws it at.</summary>
    public float Intensity { get; private set; } = 1f;

    /// <summary>Whether the flash has been presented since it was added; it fades only then.</summary>
    public bool IsDrawn { get; private set; }

    /// <summary>One fade step, the world's loop; false once the flash has faded out.</summary>
    public bool Run()
    {
        // Flashes that have not been shown yet are kept at full intensity, so none vanishes
        // unseen.
        if (!IsDrawn)
        {
            return true;
        }

        // The flash fades by 0.3 per frame, so it ends after four drawn frames: 1, 0.7, 0.4, 0.1,
        // and then gone.
        double intensity = Intensity - Fade;
        Intensity = (float)intensity;
        Size += Growth;

        return intensity > 0d;
    }

    /// <summary>The HUD presentation; texture names without an archive prefix are looked up under
    /// <c>LOCAL:common/textures/</c>.</summary>
    public TitleMuzzleFlash? Present()
    {
        // Calling Present is what starts the fade, even when no texture is returned.
        IsDrawn = true;
        return Front == null ? null : new TitleMuzzleFlash(TextureName(Front), Side == null ? null : TextureName(Side), Size, Intensity);
    }

    /// <summary>
    /// Names that already carry an archive prefix, marked by a colon, are left unchanged.
    /// </summary>
    private static string TextureName(string name) => name.Contains(':', System.StringComparison.Ordinal) ? name : "LOCAL:common/textures/" + name;
}
