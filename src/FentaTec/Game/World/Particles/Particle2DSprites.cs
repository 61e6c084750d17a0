using System;
using System.Collections.Generic;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Sprites;

namespace FentaTec.Game.World.Particles;

/// <summary>The engine's sprite resources as particle trajectories see them.
/// <c>sprites.res</c> is the one shared archive: a particle module resolves
/// <c>common/sprites/sprites.res</c> by name alone.
/// </summary>
public sealed class Particle2DSprites
{
    private readonly VirtualFileSystem? _files;
    private readonly string _archive;
    private readonly Dictionary<string, int> _frames = new(StringComparer.OrdinalIgnoreCase);

    public Particle2DSprites(VirtualFileSystem? files,
                             string archive = "LOCAL:common/sprites/sprites.res")
    {
        _files = files;
        // A null archive path is rejected here, while a null file system is allowed and simply
        // makes every sprite one frame.
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
    }

    /// <summary>A sprite's frame count, decoded once from the archive and held. A name that is not
    /// in the archive counts as one frame.</summary>
    public int FramesOf(string sprite)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        // Misses, failures and unknown names are cached too, so the archive is read at most once
        // per name, case-insensitively.
        if (!_frames.TryGetValue(sprite, out int frames))
        {
            frames = 1;
            try
            {
                VirtualFileSystem? files = _files;
                if (files is not null
                    && files.Exists(_archive)
                    && files.ReadArchive(_archive).FindBody(sprite) is { } body)
                {
                    // A sprite decoding to zero frames still counts as one, keeping frame maths
                    // non-zero.
                    frames = Math.Max(1, SpriteLoader.Load(body.Data, sprite).Frames.Count);
                }
            }
            catch (System.IO.InvalidDataException)
            {
                // A malformed resource archive — the trajectory keeps its one-frame floor.
            }
            _frames[sprite] = frames;
        }
        return frames;
    }
}
