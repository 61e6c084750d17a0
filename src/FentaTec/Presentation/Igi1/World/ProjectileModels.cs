using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The models thrown, launched and laid in the world - grenades, mines, missiles and launcher
/// rounds - each drawn whole at its place between two ticks. A model is built once a mission, the
/// first time it shows, the way a held weapon builds its parts.
/// </summary>
internal sealed class ProjectileModels : IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly MagicObjectRegistry _magic;
    private readonly IFentaTecLogger _logger;
    // A model the mission's packs do not hold is kept as null, so it is not looked up again.
    private readonly Dictionary<string, HeldWeaponRenderer?> _models = new(StringComparer.OrdinalIgnoreCase);
    private LoadedMission? _mission;
    private bool _disposed;

    public ProjectileModels(IGraphicsDevice device, ResourceRegistry resources, MagicObjectRegistry magic, IFentaTecLogger? logger)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _magic = magic ?? throw new ArgumentNullException(nameof(magic));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The sun every model is lit by; none leaves them unlit by it.</summary>
    public FixedFunctionSun? Sun { get; set; }

    /// <summary>Forgets the previous mission's models; the new mission's are built as they show.</summary>
    public void Load(LoadedMission mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ObjectDisposedException.ThrowIf(_disposed, this);
        Release();
        _mission = mission;
    }

    /// <summary>
    /// Draws <paramref name="model"/> at <paramref name="alpha"/> of the way from
    /// <paramref name="previousPosition"/> to <paramref name="position"/> (units), turned by
    /// <paramref name="orientation"/>. Nothing draws before a mission is loaded or for a model its
    /// packs do not hold.
    /// </summary>
    public void Draw(string model, Vector3d previousPosition, Vector3d position, Matrix3f orientation,
        float alpha, in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_mission is null || string.IsNullOrEmpty(model))
        {
            return;
        }

        if (!_models.TryGetValue(model, out HeldWeaponRenderer? renderer))
        {
            renderer = new HeldWeaponRenderer(_device, _resources, _magic, _logger);
            if (!renderer.Load(_mission, model))
            {
                renderer.Dispose();
                renderer = null;
            }

            _models[model] = renderer;
        }

        if (renderer is null)
        {
            return;
        }

        renderer.Sun = Sun;
        Vector3d where = Vector3d.Lerp(previousPosition, position, Math.Clamp(alpha, 0f, 1f));
        renderer.Draw(new BoneAttachment(where, orientation), in camera, in projection, false, 0,
            WeaponDrawParts.BodyOnly);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Release();
    }

    private void Release()
    {
        foreach (HeldWeaponRenderer? renderer in _models.Values)
        {
            renderer?.Dispose();
        }

        _models.Clear();
        _mission = null;
    }
}
