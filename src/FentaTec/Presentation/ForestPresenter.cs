namespace FentaTec.Presentation;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

/// <summary>What the game owes one corner's forest frame.</summary>
public readonly record struct ForestFrame(Camera3D Camera, float HorizontalHalfTangent,
    float VerticalHalfTangent, bool RetailLook = false, Vector3f TowardsSun = default);

/// <summary>Couples a sky presenter to an engine render graph; <see cref="Draw"/> just records the pass.</summary>
public interface ISkyPresenter : IDisposable
{
    /// <summary>False when nothing drew: no FLT shipped, or the model is unbound.</summary>
    bool HasSky { get; }

    /// <summary>The sky's own fog colour, for the black-fog levels (13/16/19): <see cref="FogAmount"/> of this horizon shade repaints the band between the horson quad and the horizon.</summary>
    Vector3f FogColour { get; }

    /// <summary>How much of <see cref="FogColour"/> to lay in at the horizon ring, 0..1: the 99x1 fogsta ramp's grazing-ray footprint. Sits above the FLT's own 0.2 horson landing.</summary>
    float FogAmount { get; }

    /// <summary>World height of the visible cloud plane, radar/IR detection maths.</summary>
    float PlaneHeight { get; }

    /// <summary>Record the passes this presenter owns; per frame, after the engine render graph executes.</summary>
    void Draw(in SkyFrame frame);

    /// <summary>True when the sky is the game's own; false unless a presenter says otherwise.</summary>
    public bool IsGameOwnSky => false;

    /// <summary>Tints the sky by the sun's colour; does nothing unless a presenter overrides it.</summary>
    public void SetSunTint(Vector3f tint)
    {
    }

    /// <summary>Whether the sky layers are drawn apart; false and ignored unless a presenter overrides it.</summary>
    public bool LayersApart
    {
        // The default getter always reports false, because an interface member cannot hold state.
        // A presenter that draws its layers apart has to provide its own storage and override both
        // accessors, or reads stay false.
        get => false;
        // The default setter discards the value, so setting true on a presenter without an
        // override and then reading it back gives false. Callers reach this default only through
        // an ISkyPresenter reference.
        set { }
    }

    /// <summary>Records the sky layers for one frame with the given share; does nothing unless a presenter overrides it.</summary>
    public void DrawLayers(in SkyFrame frame, float share)
    {
    }
}
