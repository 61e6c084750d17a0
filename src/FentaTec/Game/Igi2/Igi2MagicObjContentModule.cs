/*
 * Registers the magic object config container and config task types and provides
 * Igi2MagicObjTypes. LoadTables then fills it from resources, natives and the task tree. Register
 * must run first, since Load fetches that service with Require.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2MagicObjContentModule : IContentModule
{
    public string Name => "Magic objects";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<Igi2MagicObjConfigContainerTask>("MagicObjConfigContainer");
        context.Types.Register<Igi2MagicObjConfigTask>("MagicObjConfig");
        context.Services.GetOrProvide(() => new Igi2MagicObjTypes());
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.Require<Igi2MagicObjTypes>().Load(context.Resources, context.Natives, context.Tasks);
    }
}
