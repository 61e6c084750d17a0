using System;
using FentaTec.Frontend.Screens;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Kit;
using FentaTec.UI.Screens;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend;

/// <summary>
/// The shell's own screens: the game's chrome with nothing in it.
/// </summary>
public sealed class Shell
{
	public Shell(ShellContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		_context = context;
		Stack = context.Stack;
		Stack.Reset(new MainMenuScreen(context), false);
	}

	/// <summary>The screens - the menu under, whatever the pilot opened over it.</summary>
	public ScreenStack Stack { get; }

	private readonly ShellContext _context;
	public ShellContext Context => _context;

	/// <summary>
	/// Opens a top-level screen by name - the CLI hook for the same flows the menu reaches,
	/// so a capture can walk the real screens instead of inventing its own. "settings:displays"
	/// opens a settings category.
	/// </summary>
	public bool OpenOn(string tab)
	{
		// A null name is treated as empty and falls through to false; only the first colon splits,
		// so the category may itself hold colons.
		var parts = (tab ?? string.Empty).Split(':', 2);
		string? category = parts.Length > 1 ? parts[1] : null;
		Screen? screen = parts[0].ToLowerInvariant() switch
		{
			"campaign" => new CampaignScreen(_context),
			// "host" opens the room starter instead of browsing.
			"coop" or "co-op" or "multiplayer" or "mp" =>
				new MultiplayerScreen(_context) { StartOnHost = string.Equals(category, "host", StringComparison.OrdinalIgnoreCase) },
			"settings" => new SettingsScreen(_context) { StartCategory = category },
			"profiles" or "profile" => new ProfilesScreen(_context),
			"extras" => new ExtrasScreen(_context),
			_ => null,
		};
		if (screen is null)
		{
			return false;
		}

		// The chosen screen replaces the whole stack, so the main menu is not kept beneath it.
		Stack.Reset(screen, false);
		return true;
	}

	private readonly Spring _blur = new(0f, 0.18f);

	//   __  __     _
	//  |  \/  |___| |_ _  _
	//  | |\/| / -_) ' \ || |
	//  |_|  |_\___|_||_\_,_|

	/// <summary>
	/// A capture can hold the pause menu in view - the real screen, opened over the running
	/// game, the way a pilot reaches it.
	/// </summary>
	public void OpenPauseMenu()
	{
		// InGame is set before the screen is built, so the pause screen sees a running game from
		// its first frame.
		_context.InGame = true;
		Stack.Reset(new PauseScreen(_context), true);
	}

	/// <summary>
	/// A capture can hold the mission-report screen in view - the real screen, over the game.
	/// </summary>
	public void OpenMissionFailed()
	{
		_context.InGame = true;
		Stack.Reset(new MissionFailedScreen(_context), true);
	}

	/// <summary>The co-op room closed under us. The page the player sees names the reason
	/// and the room code.</summary>
	public void OpenRoomClosed(string reason, string code)
	{
		_context.InGame = true;
		Stack.Reset(new RoomClosedScreen(_context, reason, code), true);
	}

	public void ClosePauseMenu()
	{
		_context.InGame = false;
	}

	/// <summary>
	/// Opens the shell on its main menu, out of any game - the way it comes up when a mission is
	/// over and the flow hands back to the menus.
	/// </summary>
	public void Open()
	{
		_context.InGame = false;
		Stack.Reset(new MainMenuScreen(_context), false);
	}

	//   _   _      _
	//  | | | |_ __| |_ ___
	//  | |_| | '_ \  _/ -_)
	//   \___/| .__/\__\___|
	//        |_|

	public void Update(LayoutContext context, InputState input, float elapsedSeconds)
	{
		// Designed in em: the screens update against the same sizes they draw in.
		using (var sizes = DesignSizes.Enter())
		{
			// Update runs inside the same em scope as Draw, so hit tests and layout see the sizes
			// that get painted.
			Stack.Update(context, input, elapsedSeconds);
		}

		var top = Stack.Top as ShellScreen;
		// With no shell screen on top the backdrop eases back to full blur 6; the spring moves
		// toward the target rather than jumping.
		_blur.Target = top?.BackdropBlur ?? 6f;
		_blur.Update(elapsedSeconds);
		_scale = top?.BackdropScale ?? 1f;
	}

	private float _scale = 1f;

	//   ___     _
	//  |   \___(_)_ __ __ _
	//  | |) / __| | '_ \ V /
	//  |___/\___|_| .__/\_/
	//             |_|

	/// <summary>The still behind everything - blurred game and a veil over it.</summary>
	public void DrawBackdrop(UiPainter painter)
	{
		ArgumentNullException.ThrowIfNull(painter);
		var whole = new UiRect(0, 0, painter.Context.Viewport.X, painter.Context.Viewport.Y);
		float blur = _blur.Value;
		// Below 0.05 the spring has all but settled at zero, so the blurred still is skipped and
		// only the vignette draws.
		if (blur > 0.05f)
		{
			// The veil dims along with the blur.
			float dim = Math.Clamp(blur / 6f, 0f, 1f);
			// The veil's opacity follows the blur: at blur 6 the ink is 0.38 opaque, at blur 3 it
			// is 0.19, and past 6 the dim clamps at 1.
			painter.DrawBackdrop(whole, painter.Context.Px(blur), UiPalette.InkAt(0.38f * dim), _scale);
		}

		KitDraw.Vignette(painter, whole, VignetteStyle.Backdrop, blur > 0.05f);
	}

	public void Draw(UiPainter painter)
	{
		using var sizes = DesignSizes.Enter();
		Stack.Draw(painter);
	}

	/// <summary>
	/// The calibration the widgets are drawn in - the em sizes apply to this frame's every draw
	/// call wherever it runs (a bypassed top screen still goes through Shell.Draw).
	/// </summary>
	private readonly struct DesignSizes : IDisposable
	{
		private readonly bool _before;

		private DesignSizes(bool before)
		{
			_before = before;
		}

		public static DesignSizes Enter()
		{
			// Remembers the prior setting so a scope opened inside another one leaves em sizing on
			// for the outer caller.
			bool before = UiFont.SizesInEm;
			UiFont.SizesInEm = true;
			return new DesignSizes(before);
		}

		public void Dispose()
		{
			// Restores the flag as it was before Enter, so nested scopes unwind to the outer state
			// instead of forcing it off.
			UiFont.SizesInEm = _before;
		}
	}
}
