using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Core.Graphics;
namespace FentaTec.Game.Player;

/// <summary>A surface decal in the title scene's world: a <paramref name="Texture"/> centred at a
/// world <paramref name="Position"/>, facing along <paramref name="Normal"/>, with a
/// <paramref name="HalfSize"/>, a <paramref name="Hover"/> offset and a <paramref name="Colour"/>.</summary>
public sealed record TitleGroundDecal(string Texture, Vector3d Position, Vector3f Normal, float HalfSize, float Hover, Bgra32 Colour);

/// <summary>
/// A camera-facing sprite centred at a world position, with a half size and tint.
/// </summary>
public sealed record TitleWorldSprite(string Sprite, Vector3d Position, float HalfSize, Bgra32 Colour);

/// <summary>
/// A prop model to draw in the title scene during the render pass (world-space centre + 3x3
/// orientation), animated by <paramref name="Pose"/> + <paramref name="Tick"/>, and optionally
/// tied to a live per-instance object in <paramref name="Instance"/>.
/// </summary>
public sealed record TitleWorldModel(
    string Model,
    Vector3d Position,
    Matrix3f Orientation,
    FentaTec.Formats.Animation.BonePose? Pose = null,
    object? Instance = null,
    long Tick = 0)
{
    /// <summary>
    /// Uniform scale factor; 1 leaves the model at its authored size.
    /// </summary>
    public float Scale { get; init; } = 1f;

    /// <summary>
    /// Null means the model shows no muzzle flash.
    /// </summary>
    public IReadOnlyList<TitleMuzzleFlash>? MuzzleFlashes { get; init; }

    /// <summary>Current morph weights applied to the model. Null = no morph in progress.</summary>
    public float[]? MorphWeights { get; init; }
}

/// <summary>The flying fragments of the scene's explosion groups, each returned as a world
/// model of its group's model (<see cref="FentaTec.Game.World.IExplosionScene.FragmentGroups"/>).</summary>
public static class ExplosionPieceModels
{
    /// <summary>
    /// Lazily yields one model per flying fragment, in group order; enumerating twice re-reads the
    /// scene and may see different fragments.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<TitleWorldModel> Of(
        FentaTec.Game.World.IExplosionScene scene, long tick)
    {
        // Thrown here only once enumeration starts, because the iterator body is deferred.
        System.ArgumentNullException.ThrowIfNull(scene);
        foreach (var group in scene.FragmentGroups)
        {
            foreach (var piece in group.Flying)
            {
                // The flat array is read row by row into the 3x3 matrix, so it must hold at least
                // nine values.
                float[] m = piece.Orientation;
                yield return new TitleWorldModel(group.Model, piece.Position,
                    new FentaTec.Core.Numerics.Matrix3f(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]),
                    Instance: piece, Tick: tick) { Scale = piece.Scale };
            }
        }
    }
}

/// <summary>One muzzle-/weapon-flash puff: a front and a side texture pair with a
/// <paramref name="Size"/> and an <paramref name="Intensity"/>.</summary>
public sealed record TitleMuzzleFlash(string FrontTexture, string SideTexture, float Size, float Intensity);

/// <summary>Gates the level's map computer: the expression held by the level's
/// <c>HumanPlayerInput</c> task is evaluated through the level expression runtime; a zero
/// result blocks the map. Without a player input task the map is always available.</summary>
public sealed class MapComputerGate
{
    private readonly HumanPlayerInputTask? _input;
    private readonly FentaTec.Game.World.LevelExpressionRuntime _expressions;

    public MapComputerGate(
        FentaTec.Engine.Tasks.GameTask levelRoot,
        FentaTec.Engine.Tasks.ScriptVarRegistry variables,
        FentaTec.Game.World.LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(variables);
        LevelRoot = levelRoot;
        // Looked up once at construction; tasks added to the tree afterwards are not seen.
        _input = FindPlayerInput(levelRoot);
        // A supplied runtime is used as is; otherwise one is built over the given variable
        // registry.
        _expressions = expressions ?? new FentaTec.Game.World.LevelExpressionRuntime(variables);
    }

    /// <summary>The level root the gate reads.</summary>
    public FentaTec.Engine.Tasks.GameTask LevelRoot { get; }

    /// <summary>False while the level's map-computer expression evaluates to zero; true when
    /// there is no player input task or the expression cannot be evaluated.</summary>
    public bool MapAvailable
    {
        get
        {
            if (_input is null) return true;
            // An expression that cannot be evaluated leaves the map available; the result is
            // truncated toward zero, so 0.7 or -0.4 count as zero and block the map.
            return !_expressions.TryEvaluateReal(_input.MapComputerOnExpression, _input, out double v)
                   || (long)v != 0L;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search from the level root; the first player input task found wins,
    /// so later ones in the tree are ignored.
    /// </summary>
    private static HumanPlayerInputTask? FindPlayerInput(FentaTec.Engine.Tasks.GameTask task)
    {
        if (task is HumanPlayerInputTask p) return p;
        foreach (FentaTec.Engine.Tasks.GameTask child in task.Children)
        {
            HumanPlayerInputTask? found = FindPlayerInput(child);
            if (found is not null) return found;
        }
        return null;
    }
}

/// <summary>«can plant a mine» intent — eye ray (origin + facing direction) plus the remote flag.</summary>
public readonly record struct MinePlacementRequest(Vector3d Eye, Vector3f Direction, bool Remote);
