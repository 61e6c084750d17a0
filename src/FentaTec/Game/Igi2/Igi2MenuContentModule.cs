/*
 * Registers the in-game menu's task types and natives under their script names. Ten widget types
 * go through RegisterByName, which swaps in a direct-constructing factory with by-name parameter
 * binding, while five keep whatever Register sets up. Each shared service instance is fetched from
 * the context's service provider and the same instances are passed to both native registrations.
 * LoadTables has no work to do.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Menus;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2;

/// <summary>Registers IGI-2's in-game menu task types and menu natives.</summary>
public sealed class Igi2MenuContentModule : IContentModule
{
    /// <inheritdoc />
    public string Name => "In-game menu";

    /// <inheritdoc />
    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // MenuManager, MenuTextSelection, ColumnView, ColumnViewColumn and ControlsMenu are
        // registered only through Register, without the by-name factory replacement.
        context.Types.Register<Igi2MenuManagerTask>("MenuManager");
        RegisterByName<Igi2MenuScreenTask>(context.Types, "MenuScreen");
        RegisterByName<Igi2MenuFrameTask>(context.Types, "MenuFrame");
        RegisterByName<Igi2MenuTextTask>(context.Types, "MenuText");
        context.Types.Register<Igi2MenuTextSelectionTask>("MenuTextSelection");
        RegisterByName<Igi2SlideBarTask>(context.Types, "SlideBar");
        RegisterByName<Igi2ListBoxTask>(context.Types, "ListBox");
        RegisterByName<Igi2ToggleBoxTask>(context.Types, "ToggleBox");
        RegisterByName<Igi2InputBoxTask>(context.Types, "InputBox");
        RegisterByName<Igi2ScrollListBoxTask>(context.Types, "ScrollListBox");
        RegisterByName<Igi2PictureBoxTask>(context.Types, "PictureBox");
        RegisterByName<Igi2DialogWindowTask>(context.Types, "DialogWindow");
        context.Types.Register<Igi2ColumnViewTask>("ColumnView");
        context.Types.Register<Igi2ColumnViewColumnTask>("ColumnViewColumn");
        context.Types.Register<Igi2ControlsMenuTask>("ControlsMenu");
        // The menu object created here is both a native registrar itself and an argument to
        // Igi2MenuNatives, so the same instance is used by both.
        var menu = context.Services.GetOrProvide(() => new Igi2InGameMenu());
        var mix = context.Services.GetOrProvide(() => new Igi2SoundMix());
        var script = context.Services.GetOrProvide(() => new Igi2ScriptFunctions());
        menu.Register(context.Natives, script);
        Igi2MenuNatives.Register(context.Natives, script, menu,
            context.Services.GetOrProvide(() => new Igi2GameConfig()), mix, context.Services.GetOrProvide(() => new Igi2SaveSession()));
    }

    /// <inheritdoc />
    public void LoadTables(ContentLoadContext context)
    {
    }

    /// <summary>
    /// Registers the type under its script name, then replaces its factory with one that constructs
    /// the type directly and binds parameters by name.
    /// </summary>
    private static void RegisterByName<T>(TaskTypeRegistry types, string name) where T : GameTask, new()
    {
        types.Register<T>(name);
        // Replace is applied to the name registered on the line above, so the Register call comes
        // first; the new() constraint is what permits the direct construction.
        types.Replace(name, () => new T(), ByNameParameterAdapter.Instance);
    }
}
