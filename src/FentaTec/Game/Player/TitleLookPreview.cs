using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// Mouse-look turns gathered between the player's own updates: the holder
/// gathers each input frame's turn and previews the aim from what it gathered.
/// </summary>
public sealed class TitleLookPreview
{
    private readonly Func<bool> _canPreview;
    private readonly Func<(float Gamma, float Pitch)> _facing;
    private readonly TitleLookTurn _turn;
    private readonly Func<float, float, Matrix3f> _aim;
    private bool _pending;
    private float _gamma;
    private float _pitch;

    /// <param name="canPreview">Whether the view is the dialog's.</param>
    /// <param name="facing">The player's current gamma and pitch.</param>
    /// <param name="turn">The dialog's arithmetic.</param>
    /// <param name="aim">The aim matrix from a gamma and a pitch.</param>
    public TitleLookPreview(
        Func<bool> canPreview,
        Func<(float Gamma, float Pitch)> facing,
        TitleLookTurn turn,
        Func<float, float, Matrix3f> aim)
    {
        _canPreview = canPreview;
        _facing = facing;
        _turn = turn;
        _aim = aim;
    }

    /// <summary>Whether the port canvas is showing the dialog's view.</summary>
    public bool CanPreview => _canPreview();

    /// <summary>The aim matrix of the player's current facing.</summary>
    public Matrix3f Orientation
    {
        get
        {
            (float gamma, float pitch) = _facing();
            return _aim(gamma, pitch);
        }
    }

    /// <summary>Turn the held reading by one input frame's worth of mouse.</summary>
    public void Gather(float mouseX, float mouseY, float sensitivity, bool invertMouse)
    {
        // With the view not the dialog's, any held reading is dropped so it cannot leak into a
        // later preview.
        if (!CanPreview)
        {
            Reset();
            return;
        }

        // The first input frame starts from the player's real facing. Later frames add to the held
        // angles, so turns between updates accumulate.
        if (!_pending)
        {
            (_gamma, _pitch) = _facing();
        }

        (_gamma, _pitch) = _turn(mouseX, mouseY, sensitivity, invertMouse, _gamma, _pitch);
        _pending = true;
    }

    /// <summary>The held reading's frame has passed.</summary>
    public void Reset() => _pending = false;

    /// <summary>
    /// The previewed matrix: the pending reading when there is one, or the
    /// current facing turned by the given mouse.
    /// </summary>
    public Matrix3f Preview(float mouseX, float mouseY, float sensitivity, bool invertMouse)
    {
        if (!CanPreview)
        {
            return Orientation;
        }

        (float gamma, float pitch) = Next(mouseX, mouseY, sensitivity, invertMouse);
        return _aim(gamma, pitch);
    }

    /// <summary>The angles the next update will run from.</summary>
    public (float Gamma, float Pitch) Next(float mouseX, float mouseY, float sensitivity, bool invertMouse)
    {
        // A held reading already holds this frame's mouse, so the given mouse is not applied a
        // second time.
        if (_pending)
        {
            return (_gamma, _pitch);
        }

        (float gamma, float pitch) = _facing();
        // With no reading held, nothing is stored: the same mouse values give the same preview on
        // every call.
        return _turn(mouseX, mouseY, sensitivity, invertMouse, gamma, pitch);
    }
}
