/*
 * Provides the physics object type table built by Igi2PhysicsObjectTypes.Create, registers its
 * natives and task types, and loads its data from the file system and resources.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2;

public sealed class Igi2PhysicsObjectContentModule : IContentModule
{
    public string Name => "Physics objects";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The explicit type argument stores the service under PhysicsObjectTypes, the same type
        // LoadTables requires.
        context.Services.GetOrProvide<PhysicsObjectTypes>(() => Igi2PhysicsObjectTypes.Create(context.Logger))
            .Register(context.Natives, context.Types);
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.Require<PhysicsObjectTypes>()
            .Load(context.FileSystem, context.Resources, context.Natives);
    }
}
