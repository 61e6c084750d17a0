/*
 * Draws the remastered binocular overlay for either the viewpoint's binoculars or the title
 * player's, and outlines the bodies the title binoculars mark. The HUD is loaded on first use.
 * DrawRemasteredBinoculars refills the shared _binocularContacts list each frame, adding projected
 * title contacts when the title binoculars are up. It then paints the HUD in a 2D screen
 * projection between the batch's Begin and End.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI.Layout;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>The title player as its optics contract, when it is one that has any.</summary>
    private ITitlePlayerOptics? TitleOptics => TitlePlayer as ITitlePlayerOptics;

    /// <summary>Whether the title player's binoculars are raised; only while the player plays.</summary>
    private bool TitleBinocularsOpen => _playerMode && (TitleOptics?.IsBinocularsOpen ?? false);

    /// <summary>
    /// Open when either the viewpoint or the title player has them raised.
    /// </summary>
    private bool BinocularsOpen => (Viewpoint?.IsBinocularsOpen ?? false) || TitleBinocularsOpen;

    private RemasteredBinoculars? BinocularHud
    {
        get
        {
            // The flag is set before loading, so a HUD that fails to load stays null and is not
            // loaded again on later frames.
            if (!_binocularHudTried)
            {
                _binocularHudTried = true;
                RemasteredBinoculars hud = new(_device, _logger);
                _binocularHud = hud.Load() ? hud : null;
            }
            return _binocularHud;
        }
    }

    private bool RemasteredOpticsUp()
    {
        // Outside the title binoculars, the choice also weighs whether a tactical computer exists.
        if (!TitleBinocularsOpen)
        {
            return RemasteredHudPresentation.UsesRemasteredOptics(TacticalComputer != null, BinocularHud?.IsReady == true);
        }
        return RemasteredHudPresentation.UsesRemasteredTitleOptics && BinocularHud?.IsReady == true;
    }

    /// <summary>The hand painting of the restored binocular marks over the title montage.</summary>
    private void DrawTitleBinocularMarks(in Camera3D eye)
    {
        if (TitleBinocularsOpen && TitleOptics is { } optics && _titleFeatures?.WorldModels is { } models && TitleWorldModelPresenter is { } presenter)
        {
            // Cleared on each call so last frame's marks do not linger; a body listed twice keeps
            // its last marker.
            _titleMarked.Clear();
            foreach (TitleBinocularContact contact in optics.BinocularContacts)
            {
                _titleMarked[contact.Body] = contact.Marker;
            }
            if (_titleMarked.Count > 0)
            {
                presenter.DrawWorldOutlines(models.OutlineModels, _titleMarked, eye, 8f, _titlePresentationBlend);
            }
        }
    }

    private void DrawRemasteredBinoculars(FrameLoopState state, in FrameView view, float? rangeMetres)
    {
        // Nothing is drawn while the computer is open or a cutscene plays, or, for non-title
        // binoculars, while the first-person HUD is hidden.
        if (!view.RemasteredOptics || !BinocularsOpen || BinocularHud is not { } hud || _computerOpen || _mission.Scenes?.IsPlaying == true || (!TitleBinocularsOpen && !view.ShowFirstPersonHud))
        {
            return;
        }
        // The view's targets come first, then any title contacts.
        _binocularContacts.Clear();
        _binocularContacts.AddRange(view.BinocularTargets);
        RemasteredBinocularView style;
        if (TitleBinocularsOpen && TitlePlayer is { } player && TitleOptics is { } optics)
        {
            AddTitleContacts(player, optics);
            style = new RemasteredBinocularView(optics.BinocularHeadingRadians, optics.BinocularMagnification, _binocularContacts, _binocularOptics.Seconds, optics.BinocularRangeMetres);
        }
        else
        {
            float tanX = view.Sight.TanX;
            // Magnification is the inverse of the sight's X tangent: a tangent of 0.25 gives 4. A
            // tangent at or below 0.0001 falls back to 1 rather than dividing by almost nothing.
            style = new RemasteredBinocularView(TitlePlayer?.Heading ?? 0f, (tanX > 0.0001f) ? (1f / tanX) : 1f, _binocularContacts, _binocularOptics.Seconds, rangeMetres);
        }
        _device.Set2DProjection(_window.Width, _window.Height);
        state.Batch.Begin();
        hud.Draw(state.Batch, in style, _window.Width, _window.Height);
        state.Batch.End();
    }

    private void AddTitleContacts(ITitlePlayer player, ITitlePlayerOptics optics)
    {
        Matrix3f rotation = player.ViewOrientation;
        HudProjector projector = new(player.EyePosition, rotation.Row1, rotation.Row2, rotation.Row3, player.FieldOfViewScale, _window.Width, _window.Height);
        foreach (TitleBinocularContact contact in optics.BinocularContacts)
        {
            // The points above and below the contact's centre by its half height are projected. A
            // contact where either point fails to project gets no box.
            if (!projector.TryProject(new Vector3d(contact.Centre.X, contact.Centre.Y, contact.Centre.Z + contact.HalfHeight), out UiVec2 top)
                || !projector.TryProject(new Vector3d(contact.Centre.X, contact.Centre.Y, contact.Centre.Z - contact.HalfHeight), out UiVec2 bottom))
            {
                continue;
            }
            // The box width follows its projected height. With a height of 100 pixels and an
            // aspect of 0.5, the half width is 25.
            float halfWidth = MathF.Abs(bottom.Y - top.Y) * ContactBoxAspect * 0.5f;
            Vector3d eye = player.EyePosition;
            double centreX = contact.Centre.X - eye.X;
            double centreY = contact.Centre.Y - eye.Y;
            double centreZ = contact.Centre.Z - eye.Z;
            // Straight-line distance from eye to centre, turned into metres.
            float range = (float)(Math.Sqrt(centreX * centreX + centreY * centreY + centreZ * centreZ) / TitleUnitsPerMetre);
            // Min and Max keep the box's top above its bottom whichever projected point lands
            // higher on screen.
            _binocularContacts.Add(new EnemyOverlayBox(contact.Id, top.X - halfWidth, MathF.Min(top.Y, bottom.Y), top.X + halfWidth, MathF.Max(top.Y, bottom.Y), range, contact.Alpha, 0f, contact.PulseScale, contact.Marker));
        }
    }
}
