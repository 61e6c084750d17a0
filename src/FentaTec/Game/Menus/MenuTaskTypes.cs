using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

/// <summary>
/// Registers the menu task classes with the scripting task-type registry, each
/// distinct window kind once as its own C# subclass.
/// </summary>
public static class MenuTaskTypes
{
	/// <summary>
	/// Registers every menu task type under its script name.
	/// </summary>
	public static void RegisterAll(TaskTypeRegistry types, TaskType? parent = null)
	{
		ArgumentNullException.ThrowIfNull(types);
		// Each script name maps to exactly one class; the name, not the class, is what scripts use
		// to create the window.
		types.Register<MenuManagerTask>("MenuManager", parent);
		types.Register<MenuFrameTask>("MenuFrame", parent);
		types.Register<MenuScreenTask>("MenuScreen", parent);
		types.Register<MenuTextTask>("MenuText", parent);
		types.Register<MenuTextConditionalTask>("MenuTextConditional", parent);
		types.Register<SlideBarTask>("SlideBar", parent);
		types.Register<ListBoxTask>("ListBox", parent);
		types.Register<ToggleBoxTask>("ToggleBox", parent);
		types.Register<InputBoxTask>("InputBox", parent);
		types.Register<AsciiBoxTask>("AsciiBox", parent);
		types.Register<ScrollListBoxTask>("ScrollListBox", parent);
		types.Register<PictureBoxTask>("PictureBox", parent);
		types.Register<TextBoxTask>("TextBox", parent);
		types.Register<TypeWriterBoxTask>("TypeWriterBox", parent);
		types.Register<DialogWindowTask>("DialogWindow", parent);
		types.Register<ControlsMenuTask>("ControlsMenu", parent);
		types.Register<MenuButtonTask>("MenuButton", parent);
	}

	/// <summary>
	/// The named text colours, with the value each constant carries.
	/// </summary>
	public static IReadOnlyList<(string Name, int Value)> TextColours { get; } =
	[
		("TEXT_BLACK", 0), ("TEXT_WHITE", 1), ("TEXT_GREEN", 2), ("TEXT_ORANGE", 3),
	];

	/// <summary>Registers the text colour constants.</summary>
	public static void RegisterConstants(NativeRegistry natives)
	{
		ArgumentNullException.ThrowIfNull(natives);
		// Registered in list order; each name is bound to its paired value.
		foreach (var (name, value) in TextColours)
			natives.RegisterConstant(name, value);
	}
}
