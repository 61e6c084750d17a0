/*
 * Registers the terrain, terrain map, terrain material and DiscardTask task types; the module has
 * no tables, so LoadTables does nothing.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2TerrainContentModule : IContentModule
{
    public string Name => "Terrain";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<TerrainTask>("Terrain");
        context.Types.Register<TerrainMapTask>("TerrainMap");
        context.Types.Register<TerrainMaterialTask>("TerrainMaterial");
        context.Types.Register<DiscardTask>("DiscardTask");
    }

    public void LoadTables(ContentLoadContext context)
    {
    }
}
