/*
 * Registers the Forest and Wind task types; there is no table to load, so LoadTables is empty.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2ForestContentModule : IContentModule
{
    public string Name => "Forest";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<ForestTask>("Forest");
        context.Types.Register<WindTask>("Wind");
    }

    public void LoadTables(ContentLoadContext context)
    {
    }
}
