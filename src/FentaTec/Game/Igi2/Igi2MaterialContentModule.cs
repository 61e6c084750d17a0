/*
 * Provides Igi2GameMaterials, which registers its own natives and task types during Register and
 * loads its data from resources in LoadTables. LoadTables fetches it with Require, so Register
 * must come first.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2MaterialContentModule : IContentModule
{
    public string Name => "Materials";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.GetOrProvide(() => new Igi2GameMaterials(context.Logger)).Register(context.Natives, context.Types);
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.Require<Igi2GameMaterials>().Load(context.Resources, context.Natives);
    }
}
