using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The billboard explosion sprites: short-lived additive glows such as a missile's engine flame,
/// spawned each tick where they burn and fading out over their few ticks of life.
/// </summary>
public sealed class ExplosionEffectRenderer : IDisposable
{
    /// <summary>Glows alive at once; a spawn past this is dropped.</summary>
    public const int MaximumGlows = 256;

    /// <summary>Ticks an engine glow lasts, so one spawned every tick draws steadily.</summary>
    private const int EngineGlowTicks = 2;

    private readonly GlowCardPass _pass;
    private readonly Glow[] _glows = new Glow[MaximumGlows];
    private int _count;

    public ExplosionEffectRenderer(IGraphicsDevice device, VirtualFileSystem fileSystem, string spriteArchive, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(spriteArchive);
        _pass = new GlowCardPass(device, MaximumGlows);
    }

    /// <summary>An engine flame at <paramref name="atUnits"/>, <paramref name="sizeMetres"/> across.</summary>
    public void SpawnEngineGlow(Vector3d atUnits, float sizeMetres)
    {
        if (_count >= MaximumGlows || !(sizeMetres > 0f))
            return;
        _glows[_count++] = new Glow(atUnits, sizeMetres, EngineGlowTicks, 0);
    }

    /// <summary>Ages the glows one tick and drops the spent ones.</summary>
    public void Tick()
    {
        for (int i = _count - 1; i >= 0; i--)
        {
            ref Glow glow = ref _glows[i];
            if (++glow.AgeTicks >= glow.LifeTicks)
                _glows[i] = _glows[--_count];
        }
    }

    /// <summary>Draws the live glows, each fading over its life (<paramref name="blend"/> is the tick's fraction).</summary>
    public void Draw(in Camera3D eye, in Matrix4f projection, float blend)
    {
        int used = 0;
        for (int i = 0; i < _count; i++)
        {
            ref Glow glow = ref _glows[i];
            float life = 1f - Math.Clamp((glow.AgeTicks + blend) / glow.LifeTicks, 0f, 1f);
            byte a = (byte)Math.Clamp((int)(life * 255f), 0, 255);
            if (a == 0)
                continue;
            // A hot orange-white flame.
            used = _pass.Add(used, glow.Position, glow.SizeMetres * 0.5f, new Bgra32((byte)(a * 0.35f), (byte)(a * 0.75f), a, a), eye);
        }
        _pass.Draw(used, eye, projection, BlendMode.Additive);
    }

    /// <summary>Forgets every glow.</summary>
    public void Clear() => _count = 0;

    public void Dispose() => _pass.Dispose();

    private record struct Glow(Vector3d Position, float SizeMetres, int LifeTicks, int AgeTicks);
}
