/*
 * Draws a sun flare. Frame copies direction and colour from a DIRLIGHT, decides whether the sun
 * point is visible, eases a stored intensity toward that result, and has each item child emit
 * quads along the line from the sun point through the display centre. Intensity persists between
 * calls, so each Frame call is one step of the fade. The static IsEnabled switch applies to every
 * instance at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The original directional sun renderer commanded by a LENSFLARE task. Its items
/// draw positioned sprite quads; the master intensity fades from a depth and
/// visibility test.
/// </summary>
public sealed class Igi2LensflareTask : Igi2Task
{
    public const string TypeName = "Lensflare";
    public const double SunDistance = 4.096e8;
    /// <summary>
    /// A depth below this counts as not seen, whatever the visibility callback would return.
    /// </summary>
    public const float NearestSeen = 10000f;
    /// <summary>
    /// When the smoothed intensity falls below this, Frame returns no quads.
    /// </summary>
    public const float LeastDrawn = 0.01f;

    public static bool IsEnabled { get; set; } = true;
    [ScriptParam(ScriptParamType.Real32x3, "Direction")] public Vector3f Direction { get; set; }
    [ScriptParam(ScriptParamType.Rgb, "Color")] public Vector3f Colour { get; set; } = new(1, 1, 1);
    [ScriptParam(ScriptParamType.Int32, "Dirlight QTask ID")] public int DirlightId { get; set; } = -1;
    public float Intensity { get; private set; }

    private const int LevelIds = 4096;

    /// <summary>
    /// Copies direction and colour from the referenced DIRLIGHT. ID FFFFFFFF means the parent task.
    /// </summary>
    public void FollowDirlight()
    {
        // An ID of -1 takes the parent, and 0 to 4095 look the task up in the tree by ID. Any
        // other ID, or a task that is not a DIRLIGHT, leaves direction and colour unchanged.
        if ((DirlightId == -1 ? Parent : DirlightId is >= 0 and < LevelIds ? Tree.FromId(DirlightId) : null)
            is not Igi2DirlightTask light) return;
        Direction = light.Direction; Colour = light.FrontColour;
    }

    public IReadOnlyList<Igi2LensflareQuad> Frame(
        Vector2 screen,
        float depth,
        Vector2 displayMin,
        Vector2 displayMax,
        Func<float> seen)
    {
        ArgumentNullException.ThrowIfNull(seen);
        if (!IsEnabled) return Array.Empty<Igi2LensflareQuad>();
        FollowDirlight();
        // These early returns come before the fade update, so Intensity keeps its last value while
        // the flare is disabled or has no children.
        if (!Children.Any()) return Array.Empty<Igi2LensflareQuad>();
        // The callback runs only when the point passes the depth test and lies inside the
        // half-open display rectangle; otherwise visibility is 0.
        float see = depth < NearestSeen
            || screen.X < displayMin.X || screen.X >= displayMax.X
            || screen.Y < displayMin.Y || screen.Y >= displayMax.Y
            ? 0f : seen();
        X87Single centerX = ((X87Single)displayMax.X + (X87Single)displayMin.X) * (X87Single).5f;
        X87Single centerY = ((X87Single)displayMax.Y + (X87Single)displayMin.Y) * (X87Single).5f;
        // Mirrors the sun point through the display centre. With a display from 0 to 640 and
        // screen.X at 100, the centre is 320 and relX is 540.
        float relX = (centerX - (X87Single)screen.X + centerX).F;
        float relY = (centerY - (X87Single)screen.Y + centerY).F;
        // Smooths with weights 0.8 and 0.2. From 0 under full visibility it climbs 0.2, 0.36,
        // 0.488. Hidden from 1, it still draws on the 20th call (0.8^20 ≈ 0.0115) and stops on the
        // 21st (≈ 0.0092).
        Intensity = ((X87Single)Intensity * (X87Single).8f + (X87Single)see * (X87Single).2f).F;
        if (Intensity < LeastDrawn) return Array.Empty<Igi2LensflareQuad>();

        List<Igi2LensflareQuad> quads = new();
        foreach (Igi2LensflareItemTask item in Children.OfType<Igi2LensflareItemTask>())
        {
            // Position runs from the sun point at 0 to the mirrored point at 1. In the example
            // above, Position 0.5 gives 100 + 440 × 0.5 = 320, which X87Single.ToInt32 then turns
            // into a whole number.
            float x = X87Single.ToInt32(((X87Single)relX - (X87Single)screen.X) * (X87Single)item.Position + (X87Single)screen.X);
            float y = X87Single.ToInt32(((X87Single)relY - (X87Single)screen.Y) * (X87Single)item.Position + (X87Single)screen.Y);
            item.Draw(Intensity, x, y, quads);
        }
        return quads;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Direction = reader.ReadReal32x3();
        Colour = reader.ReadReal32x3();
        // Each read takes the next value, so the order must match the parameter table below.
        DirlightId = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Direction": value = Direction; return true;
            case "Color": value = Colour; return true;
            case "Dirlight QTask ID": value = DirlightId; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Direction" when value is Vector3f direction: Direction = direction; return true;
            case "Color" when value is Vector3f colour: Colour = colour; return true;
            case "Dirlight QTask ID" when value is int id: DirlightId = id; return true;
            // Known names with wrong-typed values return false instead of reaching the base class.
            case "Direction" or "Color" or "Dirlight QTask ID": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Direction", ScriptParamType.Real32x3),
        new("Color", ScriptParamType.Rgb),
        new("Dirlight QTask ID", ScriptParamType.Int32),
    };
}
