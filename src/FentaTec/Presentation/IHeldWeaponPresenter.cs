using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// First-person held-weapon model renderer.
///
/// Draws the player's equipped weapon in continuity with the attached limb roots: fire recoils it; weapons without an approved root recoil stay absent rather than wave; and
/// swap lowers out and raises in via the draw slide factor. The weapon's authored pose is baked into the records
/// at load, so a draw is the attached root matrix followed by the per-draw layer. The weapon is a second,
/// smaller-unit world in the same space as the arms (its effective scale differs, as the engine's does between
/// its self and weapon passes).
public interface IHeldWeaponPresenter : IDisposable
{
    /// True once Load selected drawable records; false while absent or unresolved; callers skip the draw then.
    bool IsReady { get; }
    /// <summary>
    /// Material table used to resolve the weapon's materials; set it before Load so the baked
    /// records can pick it up.
    /// </summary>
    MaterialLibrary? Materials { get; set; }

    /// The presenter's level fog and sun for the held weapon's own own-player pass draws (second pass only, the
    /// character engine's SubmitAdditionalWeaponParts shape); null keeps the constants thereof.
    FixedFunctionSun? Sun { get; set; }

    /// Resolve and bake the weapon to draw. False (held hidden) for a weapon with no known model resource.
    /// Callers pass <see cref="Game.LevelRuntime.OwnPlayerPresentation"/>'s paired <c>OwnerGunModel</c>, NOT the
    /// <c>ModelId</c> the field otherwise carries: the record reads "the part the draw pairs the arms with",
    /// which for the seventeen hand RGBs is the gun, not the blank <c>gun0001_body0010</c> placeholders.
    bool Load(LoadedMission mission, string gunModel);

    /// Draw once in the attached limb-root space; finite attachments and magazine/moving-part overrides replace root draw.
    void Draw(BoneAttachment attachment, in Camera3D camera, in Matrix4f projection,
        bool firedThisTick, int shotSequence, WeaponDrawParts parts = WeaponDrawParts.All,
        BoneAttachment? magazineAttachment = null, BoneAttachment? movingPartAttachment = null);

    /// The muzzle the barrel blast rides, in world units: the shared readout (tip placements
    /// preferred over the vertex scan) in the scaled weapon interpretation, i.e. the gun's own
    /// scale but its own two-box bounds fit, then placed ahead of the eye along the stored yaw
    /// and the muzzle cant, sink unscaled; the caller adds any per-weapon trim metres along the
    /// same forward plus up/right. Returns null when the weapon did not load, is a swing
    /// weapon, or its model carries no readout (magazine-only, body part absent): then no
    /// bundled blast shows.
    Vector3f? MuzzleMetres => null;
}
