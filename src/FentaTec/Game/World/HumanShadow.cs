/*
 * Holds one ground decal that starts as a round shadow and can be switched to a blood pool. Place
 * records the ground point, a unit normal and the view distance, and marks the position valid;
 * Lose clears the point. Strength fades the decal by Distance against MaxDistance. BecomePool
 * swaps the texture, sets Light and turns drawing on; with spread it resets Size to zero, and
 * repeated Run calls then grow it back to Radius.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>地上的圆形影子贴花，以及血迹接上去的血池</summary>
public sealed class HumanShadow
{
    /// <summary>影子贴图</summary>
    public const string ShadowTexture = "shadow1.tex";

    /// <summary>血池贴图</summary>
    public const string PoolTexture = "bloodpool.tex";

    /// <summary>半径</summary>
    public const float Radius = 1843.2f;

    /// <summary>IGI1 的 HumanShadow 的 MaxDistance</summary>
    public const float Igi1MaxDistance = 4096000f;

    /// <summary>IGI2 的 HumanShadow 的 MaxDistance</summary>
    public const float Igi2MaxDistance = 40960f;

    /// <summary>地面往上抬一点，免得和地表打架</summary>
    public const float Hover = 10f;

    /// <summary>血池一次长大的量</summary>
    public const float PoolGrowth = 12.288f;

    public HumanShadow(float maxDistance)
    {
        MaxDistance = maxDistance;
        Texture = ShadowTexture;
        Normal = new Vector3f(0f, 0f, 1f);
        // Size starts at the full Radius, Growth at zero and IsEnabled at false. Until BecomePool
        // is called, Run changes nothing and the decal is not drawn.
        Size = Radius;
    }

    /// <summary>离视点更远就隐去，IGI2 更近</summary>
    public float MaxDistance { get; }

    /// <summary>现在贴什么</summary>
    public string Texture { get; private set; }

    /// <summary>画不画</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>地上的点</summary>
    public Vector3d Position { get; private set; }

    /// <summary>坡度的单位法线，贴着坡站</summary>
    public Vector3f Normal { get; private set; }

    /// <summary>离视点多远，决定它透不透明</summary>
    public float Distance { get; private set; }

    /// <summary>没找到地面就是假</summary>
    public bool IsPositionValid { get; private set; }

    /// <summary>现在长到多大，成池时从零长起，长到与影子等宽</summary>
    public float Size { get; private set; }

    /// <summary>稳住的底光，成池后的血用</summary>
    public float? Light { get; private set; }

    /// <summary>离得越远越淡，夹在 0.3 到 1 之间</summary>
    public float Strength => Math.Clamp((1f - Distance / MaxDistance) * 0.8f, 0.3f, 1f);

    /// <summary>贴在这点与这坡度上</summary>
    public void Place(Vector3d position, Vector3f normal, float distance)
    {
        Position = position;
        // 法线是单位向量
        float length = MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        // A zero-length normal is kept as given, because dividing by a zero length would give NaN
        // components.
        Normal = length > 0f ? new Vector3f(normal.X / length, normal.Y / length, normal.Z / length) : normal;
        Distance = distance;
        IsPositionValid = true;
    }

    /// <summary>脚下不再见地</summary>
    public void Lose()
    {
        // Normal and Distance keep their last values; only the point and its validity flag are
        // cleared.
        Position = default;
        IsPositionValid = false;
    }

    /// <summary>血池一帧一帧长大，长到一个人的影子那么大为止</summary>
    public void Run()
    {
        if (Size < Radius)
        {
            // Size is not clamped, so the last step can take it slightly past Radius. At
            // PoolGrowth per call, growing from zero to Radius takes about 150 calls, since 150 ×
            // 12.288 = 1843.2.
            Size += Growth;
        }
    }

    /// <summary>每帧长大的量</summary>
    public float Growth { get; private set; }

    /// <summary>换成血池的贴图，<paramref name="spread"/> 为真时它不在落地时一下铺满，而是从零慢慢长开</summary>
    public void BecomePool(float light, bool spread)
    {
        Texture = PoolTexture;
        Light = light;
        IsEnabled = true;
        if (spread)
        {
            Size = 0f;
            Growth = PoolGrowth;
        }
    }
}
