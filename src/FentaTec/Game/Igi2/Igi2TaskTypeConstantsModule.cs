using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Config;

namespace FentaTec.Game.Igi2;

/// <summary>Owns IGI-2's native task-type inventory and type dispatch constants.</summary>
public sealed class Igi2TaskTypeConstantsModule : IContentModule
{
    /// <inheritdoc />
    public string Name => "Task type constants";

    /// <inheritdoc />
    public void Register(ContentRegistrationContext context)
    {
        // A null context throws before any native or task type is registered.
        ArgumentNullException.ThrowIfNull(context);
        Igi2GameConstants.RegisterTaskTypes(context.Natives, context.Types);
    }

    /// <inheritdoc />
    public void LoadTables(ContentLoadContext context) { }
}
