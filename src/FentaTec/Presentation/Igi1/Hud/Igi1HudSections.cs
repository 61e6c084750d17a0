/*
 * Draws the in-game HUD layers for the player's view. Weapon shows exactly one of three views,
 * checked in order: the binocular overlay, then the sniper scope, then the ordinary weapon panel.
 * So open binoculars take precedence over a raised scope. Status forwards health, interaction
 * progress and the timer to the presenter. Washes lays full-screen quads over the frame: a damage
 * flash whose alpha varies per corner, and a uniform white flashbang.
 */
namespace FentaTec.Presentation.Igi1.Hud;

using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Rendering;

/// <summary>
/// The HUD drawing sections: the weapon section, the vital-status
/// section and the combat wash overlays.
/// </summary>
internal static class Igi1HudSections
{
    private const string M203Ammo = "AMMO_ID_M203";
    private const string M203Weapon = "WEAPON_ID_M16A2";

    public static void Weapon(
        SpriteBatch batch, IHudPresenter hud, PlayerCamera player, PlayerWeapons carried,
        AmmoTypeRegistry ammoTypes, int width, int height, int scale, int tick,
        IReadOnlyList<FentaTec.Game.Player.EnemyOverlayBox> binocularTargets, float? binocularRangeMetres)
    {
        if (player.IsBinocularsOpen)
        {
            hud.DrawBinocularOverlay(batch, width, height, binocularTargets, player.Yaw, tick, binocularRangeMetres);
            return;
        }

        if (player.IsSniperScoped)
        {
            hud.DrawSniperScope(batch, width, height);
            return;
        }

        CarriedWeapon? weapon = carried.InHand;
        int spares;
        // Spare M203 rounds are counted only when the weapon in hand has the M16A2 script id and a
        // registry is given. The grenade type is looked up by its script id, and if nothing
        // matches, spares stays 0.
        AmmoType? m203 = weapon is { Weapon.ScriptId: M203Weapon } && ammoTypes is not null
            ? ammoTypes.Types.FirstOrDefault(ammo => ammo.ScriptId == M203Ammo)
            : null;
        spares = m203 is null ? 0 : carried.Ammunition.Count(m203.AmmoId);
        // With nothing in hand, the panel is drawn with a null weapon and every count as 0.
        hud.Draw(
            batch, weapon?.Weapon, weapon?.Gun.RoundsInClip ?? 0, weapon?.Gun.Reserve(carried.Ammunition) ?? 0,
            weapon?.Gun.State.SecondSubCounter ?? 0, spares, width, height, scale);
    }

    public static void Status(
        SpriteBatch batch, IHudPresenter hud, PlayerCamera player,
        float healthFraction, int? timerRemainingTicks, int width, int height, int scale)
        => hud.DrawPlayerStatus(batch, healthFraction, player.InteractionProgress, timerRemainingTicks, width, height, scale);

    public static void Washes(
        SpriteBatch batch, Igi1PlayerLife life, float width, float height, float flashStrength)
    {
        // Each corner alpha is scaled by flashStrength and clamped to 0..255. For example, a
        // corner alpha of 0.5 with a strength of 0.8 gives (int)102.0 = 102.
        FentaTec.Core.Graphics.Bgra32 colour(float alpha) =>
            new(0, 0, 255, (byte)Math.Clamp((int)(alpha * flashStrength * 255), 0, 255));
        // A strength of zero or less would make every corner transparent, so the quad is skipped.
        if (life.DamageFlash.IsActive && flashStrength > 0f)
        {
            batch.DrawQuad(TextureHandle.None,
                new Vertex2D(0, 0, 0, 0, colour(life.DamageFlash.TopLeft)),
                new Vertex2D(width, 0, 1, 0, colour(life.DamageFlash.TopRight)),
                new Vertex2D(width, height, 1, 1, colour(life.DamageFlash.BottomRight)),
                new Vertex2D(0, height, 0, 1, colour(life.DamageFlash.BottomLeft)),
                BlendMode.AlphaBlend);
        }

        if (life.FlashbangFlash.IsActive)
        {
            // Flashbang strength is capped at 1 and ignores flashStrength. A strength of 1.4 gives
            // alpha 255, and a negative strength clamps to 0.
            FentaTec.Core.Graphics.Bgra32 white = new(
                255, 255, 255,
                (byte)Math.Clamp((int)(Math.Min(life.FlashbangFlash.Strength, 1f) * 255), 0, 255));
            batch.DrawQuad(TextureHandle.None,
                new Vertex2D(0, 0, 0, 0, white),
                new Vertex2D(width, 0, 1, 0, white),
                new Vertex2D(width, height, 1, 1, white),
                new Vertex2D(0, height, 0, 1, white),
                BlendMode.AlphaBlend);
        }
    }
}
