/*
 * Describes terrain that an editor can change and save. Implementers must supply the height grids,
 * the point-height lookup, the edge refresh after a grid edit, the list of changed files and the
 * saved mark. Apart from Raycast, every other member defaults to zero, false, null, an empty list
 * or no action, so areas, mountains, paint layers and settling are opt-in. The default Raycast
 * marches along TryGetHeight, so it only finds terrain where that lookup succeeds.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>能在编辑器里改的地形：高度网格、区域、山丘与绘制层，改过的文件可写回</summary>
public interface IEditableTerrain
{
    /// <summary>每张高度网格图，加载顺序</summary>
    IReadOnlyList<ITerrainHeightGrid> Grids { get; }

    /// <summary>一个点上的地形高，无地形或落在网格外时假</summary>
    bool TryGetHeight(double xMetres, double yMetres, out double zMetres);

    /// <summary>一个格子的采样范围改过了，叫它重算边线</summary>
    void Refresh(ITerrainHeightGrid grid, int left, int top, int right, int bottom);

    /// <summary>所有改过的文件的路径与它的内容</summary>
    IReadOnlyList<(string Path, byte[] Data)> ChangedFiles(Func<string, ReadOnlyMemory<byte>?> read);

    /// <summary>存盘过就不再算改过</summary>
    void MarkSaved();

    // 射线打不打得着这张地
    bool Raycast(Vector3d origin, Vector3d direction, double maximumMetres, out Vector3d hit) =>
        TerrainHeightGrids.March(TryGetHeight, origin, direction, maximumMetres, out hit);

    /// <summary>自上次清点起高度被夹住的次数，清点后归零</summary>
    int TakeClampCount() => 0;

    /// <summary>写不进原格式的那一部分是怎么处理的，没有则算作空</summary>
    string? LimitDescription => null;

    /// <summary>只载入了一部分地形</summary>
    bool IsPartial => false;

    // 区域
    TerrainArea? AddArea(Vector3d pointMetres, int? id = null) => null;

    /// <summary>
    /// Removal does nothing by default, which matches AddArea and AddMountain returning null.
    /// </summary>
    void RemoveArea(TerrainArea area) { }

    // 山丘
    ITerrainHeightGrid? AddMountain(Vector3d pointMetres) => null;

    IReadOnlyList<ITerrainHeightGrid> Mountains => [];

    void RemoveMountain(ITerrainHeightGrid area) { }

    /// <summary>按这张地形表面重排它上面的关卡对象</summary>
    void Settle() { }

    // 绘制层
    IReadOnlyList<TerrainPaintLayer> PaintLayers => [];

    /// <summary>按笔刷把这一层那些格子记成铺或不铺这一层材质，改到的格写进 <paramref name="changed"/></summary>
    void Paint(int layer, double xMetres, double yMetres, double radiusMetres, bool lay, ICollection<TerrainPaintCell> changed) { }

    /// <summary>
    /// Paint and SetPaint do nothing by default, so a terrain without paint layers accepts these
    /// calls and leaves everything unchanged.
    /// </summary>
    void SetPaint(IEnumerable<TerrainPaintCell> cells, bool after) { }
}

/// <summary>绘制层改过的一格，改前与改后的材质号</summary>
public readonly record struct TerrainPaintCell(int Grid, int X, int Y, int Before, int After);

/// <summary>一张绘制层的范围与格子大小，与它的材质号</summary>
public sealed record TerrainPaintLayer(int Index, string Name, int MaterialId, double MinX, double MinY, double MaxX, double MaxY, double CellMetres);
