using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>Why the coop room went away, and how to get back in.</summary>
/// <remarks>
/// <para>
/// <see cref="ShellScreen.Hints"/> is hotkeys only. With a code, <c>Enter</c> rejoins and
/// <c>Esc</c> backs out; without one, only <c>Esc</c> is shown.
/// </para>
/// </remarks>
public sealed class RoomClosedScreen : ShellScreen
{
	private readonly string _reason;
	private readonly string? _code;

	public RoomClosedScreen(ShellContext context, string reason, string? code) : base(context)
	{
		// A null reason falls back to empty, so the title below shows "Disconnected" instead of
		// throwing.
		_reason = reason ?? string.Empty;
		_code = code;
	}

	protected override ShellTab Tab => ShellTab.Home;

	protected override IReadOnlyList<KeyHint> Hints
		=> _code is null
			? [new("Esc", "Back to menu")]
			: [new("Enter", "Rejoin"), new("Esc", "Back to menu")];

	protected override UiElement BuildContent(LayoutContext context)
	{
		// The reason is shown with its first letter capitalised.
		string title = _reason.Length == 0 ? "Disconnected" : char.ToUpperInvariant(_reason[0]) + _reason[1..];
		(string Label, Action Go) back = ("Back to menu", () => Context.Host.AbandonMission());

		// Without a code there is nothing to rejoin, so only the back action is offered, matching
		// the hints.
		if (_code is null)
			return MissionActions.Build(Context.Theme, title, "Room closed", Context.Theme.Danger, back);

		// Copied into a local so the rejoin lambda captures a non-null string.
		string code = _code;
		return MissionActions.Build(Context.Theme, title, "Room closed", Context.Theme.Danger,
			("Rejoin", () => Context.Host.Coop?.Join(code)), ("BACK TO MENU", ButtonAccent.Paper, back.Go));
	}

	protected override bool HandleInput(UiNavigation nav, InputState input)
	{
		// Whatever the base screen handles (its back action) abandons the mission, and the input
		// is never reported as consumed here.
		if (base.HandleInput(nav, input))
			Context.Host.AbandonMission();
		return false;
	}
}
