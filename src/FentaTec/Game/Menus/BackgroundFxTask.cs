using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Menus;

/// <summary>
/// Background effects: wireframe figures that spin, grow and shrink about their
/// centres, behind the menus. There are three layers: a grid; a pair of circles with
/// lines; and a circle with a box of lines.
/// </summary>
public sealed class BackgroundFxTask : GameTask
{
    /// <summary>The colour every element shares.</summary>
    public const float Green = 1f;

    public const float CircleAlpha = 0.075f;

    /// <summary>
    /// Equal to 2/27.
    /// </summary>
    public const float LineAlpha = 0.074074075f;

    public const int MaxCircleSegments = 40;

    /// <summary>
    /// Pi divided by 10.
    /// </summary>
    public const float CircleSegmentFactor = 0.31415927f;

    /// <summary>The simulation ticks elapsed so far.</summary>
    public float Time { get; private set; }

    protected override void OnUpdate()
    {
        // Time counts update calls rather than seconds, so the animation speed follows the tick
        // rate.
        Time += 1;
        base.OnUpdate();
    }

    /// <summary>
    /// The rotate-and-scale matrix applied to every vertex a layer draws:
    /// a scale <c>s = sin|cos(Time*ScaleRate) * ScaleAmplitude + ScaleBase</c>,
    /// then rotate by <c>Time * RotationRate</c> radians, and translate to
    /// <c>Centre</c>.
    /// </summary>
    public static BackgroundFxTransform GetTransform(BackgroundFxLayer layer, float time)
    {
        ArgumentNullException.ThrowIfNull(layer);

        // With base 1.25 and amplitude 0.25 the scale pulses between 1.0 and 1.5; a base not above
        // the amplitude would let the figure shrink to nothing or flip.
        float scale = (layer.ScaleUsesSine ? MathF.Sin(time * layer.ScaleRate) : MathF.Cos(time * layer.ScaleRate))
                      * layer.ScaleAmplitude + layer.ScaleBase;
        float angle = time * layer.RotationRate;
        // M0 and M1 are cos and sin of the angle, both already multiplied by the scale, so Apply
        // rotates and scales in one step.
        return new BackgroundFxTransform(MathF.Cos(angle) * scale, MathF.Sin(angle) * scale, layer.CentreX, layer.CentreY, scale);
    }

    /// <summary>
    /// The three layers, superimposed.
    /// </summary>
    public static IReadOnlyList<BackgroundFxLayer> Layers { get; } =
    [
        new(0.002f, 1.25f, 0.25f, 0.005f, false, 200f, 300f,
            new BackgroundFxGrid(20, 20, 0f, 0f, 300f, 300f), [], []),
        new(-0.0014285714f, 1.15f, 0.15f, 0.0025f, false, 400f, 256f, null,
            [new(0f, 0f, 100f), new(28f, -28f, 60f)],
            [new(0f, 70f, 0f, 300f), new(5f, 70f, 5f, 300f), new(0f, -80f, 0f, -300f), new(90f, 0f, 300f, 0f), new(-65f, 65f, -190f, 190f)]),
        new(0.0011111111f, 2f, 1f, 0.0033333334f, true, 150f, 256f, null,
            [new(0f, -100f, 200f)],
            [new(-300f, -100f, 300f, -100f), new(-300f, 100f, 300f, 100f), new(-200f, 100f, -200f, -100f), new(200f, 100f, 200f, -100f), new(0f, -400f, 0f, 150f)])
    ];
}

/// <summary>
/// One composited background figure. ScaleUsesSine picks a sine rather than a cosine
/// for the scale pulse.
/// </summary>
public sealed record BackgroundFxLayer(
    float RotationRate, float ScaleBase, float ScaleAmplitude, float ScaleRate, bool ScaleUsesSine, float CentreX,
    float CentreY, BackgroundFxGrid? Grid, IReadOnlyList<BackgroundFxCircle> Circles,
    IReadOnlyList<BackgroundFxLine> Lines);

/// <summary>
/// A layer's rotate-and-scale matrix at one moment, with its translation and scale.
/// </summary>
public readonly record struct BackgroundFxTransform(float M0, float M1, float TranslateX, float TranslateY, float Scale)
{
    /// <summary>
    /// Transforms a point: rotate and scale it by M0/M1, then translate it to the layer centre.
    /// </summary>
    public (float X, float Y) Apply(float x, float y) => (x * M0 + y * -M1 + TranslateX, x * M1 + y * M0 + TranslateY);
}
