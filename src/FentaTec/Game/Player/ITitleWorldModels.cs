using System;
using System.Collections.Generic;
using FentaTec.Game.World.Particles;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// The player's world objects that are not map background.
/// </summary>
public interface ITitleWorldModels
{
    /// <summary>
    /// The player's models.
    /// </summary>
    IReadOnlyList<TitleWorldModel> WorldModels { get; }
    /// <summary>Models given an outline pass.</summary>
    IReadOnlyList<TitleWorldModel> OutlineModels => WorldModels;
    /// <summary>Billboard sprites in world space.</summary>
    IReadOnlyList<TitleWorldSprite> WorldSprites => Array.Empty<TitleWorldSprite>();
    /// <summary>Ground-aligned decals in world space.</summary>
    IReadOnlyList<TitleGroundDecal> GroundDecals => Array.Empty<TitleGroundDecal>();
    /// <summary>The particle module, null when the title has none.</summary>
    Particle2DModule? Particles => null;
    /// <summary>Screen-space explosions, null when the title has none.</summary>
    IExplosionScene? Explosions => null;
}
