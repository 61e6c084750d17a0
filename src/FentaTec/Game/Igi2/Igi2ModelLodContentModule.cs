/*
 * Sets up model LOD settings: Register adds the three LOD task types and provides a ModelLodTable,
 * and LoadTables runs the local LOD script into that table.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2ModelLodContentModule : IContentModule
{
    public string Name => "Model LOD settings";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<Igi2ModelLodSettingsContainerTask>("ModelLODSettingsContainer");
        context.Types.Register<Igi2LocalModelLodSettingsContainerTask>("LocalModelLODSettingsContainer");
        context.Types.Register<Igi2ModelLodSettingsTask>("ModelLODSettings");
        context.Services.GetOrProvide(() => new FentaTec.Game.World.ModelLodTable());
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var table = context.Services.Require<FentaTec.Game.World.ModelLodTable>();
        // The container is created under the task tree root using the type registered above, found
        // by name, so the name must match the registration.
        var container = context.Tasks.New(context.Tasks.Root, context.Tasks.Types.Get("ModelLODSettingsContainer"));
        Igi2ModelLodScript.Load(table, container, "LOCAL:lod.qsc", context.Resources, context.Natives);
        table.KeepAsGame();
    }
}
