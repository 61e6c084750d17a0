using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The zoom fire type (<see cref="Igi2ZoomTask"/>): a press turns the operator's zoom view on at
/// the widest field the scope allows, or off again; zooming in and out steps the field by the
/// scope's step factor between its narrowest and widest.
/// </summary>
public sealed class Igi2ZoomFire : IIgi2FireHandler, IIgi2ZoomHandler
{
    /// <summary>Zoom toggles on press, so there is no release action.</summary>
    public bool HasRelease => false;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        if (request.FireTypeParameters is not Igi2ZoomTask zoom)
        {
            return Igi2FireResult.Nothing;
        }

        Igi2HumanView view = request.Operator.ZoomView;
        if (view.IsZoomMode)
        {
            view.DisableZoomMode();
        }
        else
        {
            view.IsZoomMode = true;
            view.AimZoom(zoom.MaximumFieldOfViewScale);
        }

        return Igi2FireResult.Nothing;
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => default;

    public void Zoom(in Igi2ZoomRequest request)
    {
        Igi2HumanView view = request.Operator.ZoomView;
        // Stepping only applies while the scope is up, and a step factor of 1 or less cannot move.
        if (request.FireTypeParameters is not Igi2ZoomTask zoom || !view.IsZoomMode || zoom.ZoomStepFactor <= 1f)
        {
            return;
        }

        // Zooming in narrows the field: the ideal is divided by the step; zooming out widens it.
        X87Single ideal = request.ZoomIn
            ? (X87Single)view.IdealFieldOfView / (X87Single)zoom.ZoomStepFactor
            : (X87Single)view.IdealFieldOfView * (X87Single)zoom.ZoomStepFactor;
        float field = Math.Clamp(ideal.F, zoom.MinimumFieldOfViewScale, zoom.MaximumFieldOfViewScale);
        view.AimZoom(field);
    }
}
