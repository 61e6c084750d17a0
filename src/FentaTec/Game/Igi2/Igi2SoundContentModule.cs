/*
 * Provides Igi2SoundDefinitions and registers its natives; nothing is loaded in LoadTables, which
 * is left empty.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Audio;

namespace FentaTec.Game.Igi2;

public sealed class Igi2SoundContentModule : IContentModule
{
    public string Name => "Sound definitions";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.GetOrProvide(() => new Igi2SoundDefinitions(context.Logger)).Register(context.Natives);
    }

    public void LoadTables(ContentLoadContext context)
    {
    }
}
