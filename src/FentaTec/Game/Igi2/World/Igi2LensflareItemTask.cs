/*
 * Turns one lens-flare element into sprite quads. Draw scales the authored size and colour, then
 * emits one quad, or four quads sharing one corner when Mirror is set. The parent flare task
 * supplies the anchor point and intensity and passes a shared list that each item appends to.
 * BindScriptParameters reads the script parameters in a fixed order, and the TryGet/TrySet pair
 * reads or writes them by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A LENSFLARE item. common/textures/lens0N.tex supplies the ten fixed sprites.
/// </summary>
public sealed class Igi2LensflareItemTask : Igi2Task
{
    public const string TypeName = "LensflareItem";
    public const int Sprites = 10;
    public const string SpritePrefix = "LOCAL:common/textures/lens0";
    [ScriptParam(ScriptParamType.Rgb, "Color")] public Vector3f Colour { get; set; } = new(1, 1, 1);
    [ScriptParam(ScriptParamType.Real32, "Position")] public float Position { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Size")] public float Size { get; set; } = 64;
    [ScriptParam(ScriptParamType.Int32, "SpriteIndex")] public int SpriteIndex { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Mirror?")] public bool Mirror { get; set; } = true;
    /// <summary>
    /// Out-of-range indices are clamped rather than rejected, so SpriteIndex 12 draws sprite 9 and
    /// -1 draws sprite 0.
    /// </summary>
    public int Sprite => Math.Clamp(SpriteIndex, 0, Sprites - 1);

    /// <summary>
    /// Formatting is invariant, so SpriteFile(3) gives "LOCAL:common/textures/lens03.tex" under any
    /// culture.
    /// </summary>
    public static string SpriteFile(int sprite) =>
        string.Create(CultureInfo.InvariantCulture, $"{SpritePrefix}{sprite}.tex");

    public void Draw(float intensity, float x, float y, List<Igi2LensflareQuad> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        // The drawn extent is 99% of Size, so the default 64 gives 63.36.
        float size = ((X87Single)Size * (X87Single).99f).F;
        // Each channel is multiplied by the master intensity, so a white item at intensity 0.5
        // comes out as (0.5, 0.5, 0.5).
        Vector3f colour = new(((X87Single)intensity * (X87Single)Colour.X).F, ((X87Single)intensity * (X87Single)Colour.Y).F, ((X87Single)intensity * (X87Single)Colour.Z).F);
        // Every quad starts at the anchor (x, y), and this first one extends toward +x, +y.
        into.Add(new(Sprite, x, y, ((X87Single)size + (X87Single)x).F, ((X87Single)size + (X87Single)y).F, colour));
        if (!Mirror) return;
        // The mirrored copies cover the other three quadrants around the anchor. With size 63.36
        // at (100, 100), their far corners are (36.64, 163.36), (163.36, 36.64) and (36.64,
        // 36.64).
        into.Add(new(Sprite, x, y, ((X87Single)x - (X87Single)size).F, ((X87Single)size + (X87Single)y).F, colour));
        into.Add(new(Sprite, x, y, ((X87Single)size + (X87Single)x).F, ((X87Single)y - (X87Single)size).F, colour));
        into.Add(new(Sprite, x, y, ((X87Single)x - (X87Single)size).F, ((X87Single)y - (X87Single)size).F, colour));
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Colour = reader.ReadReal32x3();
        Position = reader.ReadReal32();
        Size = reader.ReadReal32();
        SpriteIndex = reader.ReadInt32();
        // Each read takes the next value, so this order must match the parameter table below.
        Mirror = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Color": value = Colour; return true;
            case "Position": value = Position; return true;
            case "Size": value = Size; return true;
            case "SpriteIndex": value = SpriteIndex; return true;
            case "Mirror?": value = Mirror; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Color" when value is Vector3f colour: Colour = colour; return true;
            case "Position" when value is float position: Position = position; return true;
            case "Size" when value is float size: Size = size; return true;
            case "SpriteIndex" when value is int index: SpriteIndex = index; return true;
            case "Mirror?" when value is bool mirror: Mirror = mirror; return true;
            // A known name with a value of the wrong type returns false here, so it never falls
            // through to the base class.
            case "Color" or "Position" or "Size" or "SpriteIndex" or "Mirror?": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Color", ScriptParamType.Rgb),
        new("Position", ScriptParamType.Real32),
        new("Size", ScriptParamType.Real32),
        new("SpriteIndex", ScriptParamType.Int32),
        new("Mirror?", ScriptParamType.Bool8),
    };
}
