using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Particles;

/// <summary>The look a 2D particle module is built with — its sprite and how it moves and fades
/// (<c>TModule2DLook</c>). Immutable: a slot's look is read, never re-written for the life of the
/// module.</summary>
public sealed record Particle2DLook(
    /// <summary><c>SpriteParam1</c> — the sprite resource behind every particle of the module.</summary>
    string Sprite,
    /// <summary><c>IsAnimated</c> — whether the sprite animates through <see cref="Frames"/>.</summary>
    bool IsAnimated,
    /// <summary><c>Frames</c> — the animation's frame count.</summary>
    int Frames,
    /// <summary><c>AnimationDelta</c> — ticks each frame lasts before the particle steps on. While
    /// <see cref="IsAnimated"/> stays false a particle never steps on.</summary>
    int AnimationDelta,
    /// <summary>The sprite's colour.</summary>
    Vector3f Color,
    /// <summary>The sprite's width.</summary>
    float Width,
    /// <summary>The sprite's height.</summary>
    float Height,
    /// <summary>The view range past which the module drops a particle.</summary>
    float Range,
    /// <summary>The render's packed transparency word, keyed on the trajectory's fade mode.</summary>
    int Transparency,
    /// <summary>The look's shininess, scaled to the 0..1 range the render state takes.</summary>
    float Shininess = 0);
