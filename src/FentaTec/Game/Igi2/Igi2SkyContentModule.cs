/*
 * Registers the flat sky, sky layer and sky keyframe task types; there is no table to load, so
 * LoadTables is left empty.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2SkyContentModule : IContentModule
{
    public string Name => "Sky";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<FlatSkyTask>("FlatSky");
        context.Types.Register<FlatSkyLayerTask>("FlatSkyLayer");
        context.Types.Register<FlatSkyKeyframeTask>("FlatSkyKeyframe");
    }

    public void LoadTables(ContentLoadContext context)
    {
    }
}
