using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer;

/// <summary>Spreads a prediction correction out over a few ticks, so a replay snapping
/// a person onto where the world really is reads as a step instead of a jump.</summary>
public sealed class PredictionErrorSmoothing
{
    /// <summary>Ticks the correction is shared out over.</summary>
    public int SmoothTicks { get; set; } = 3;

    private Vector3d _error;
    /// <summary>
    /// int.MaxValue means no correction noted yet, so Offset returns zero until Note is called.
    /// </summary>
    private int _age = int.MaxValue;

    /// <summary>Notes a correction the reconciler just applied.</summary>
    public void Note(Vector3d correction)
    {
        // Any offset still showing from an earlier correction is carried into the new one, so
        // back-to-back corrections do not make the drawn position jump.
        _error = Offset(0) - correction;
        _age = 0;
    }

    /// <summary>Steps the smoothing once per tick.</summary>
    public void Tick()
    {
        // The guard keeps the idle marker from overflowing and stops the age once it is reached.
        if (_age < int.MaxValue) _age++;
    }

    /// <summary>How far the displayed position is still offset by. <paramref name="tickBlend"/>
    /// is how far between ticks the render is, so the offset falls as what is drawn
    /// catches up with the new position.</summary>
    public Vector3d Offset(float tickBlend)
    {
        if (SmoothTicks <= 0 || _age == int.MaxValue) return default;

        // With SmoothTicks 3, age 1 and blend 0.5 this leaves 1 - 1.5/3 = 0.5 of the error.
        double remaining = 1 - (_age + Math.Clamp(tickBlend, 0f, 1f)) / SmoothTicks;
        return remaining <= 0 ? default : _error * remaining;
    }
}
