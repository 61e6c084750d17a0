/*
 * Registers the Water and WaterLayer task types; LoadTables is empty because the module loads no
 * table data.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2WaterContentModule : IContentModule
{
    public string Name => "Water";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<WaterTask>("Water");
        context.Types.Register<WaterLayerTask>("WaterLayer");
    }

    public void LoadTables(ContentLoadContext context)
    {
    }
}
