using System.Collections.Generic;
using FentaTec.Core.Content;
using FentaTec.Core.Graphics;
using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.Input;
using FentaTec.Rendering;

namespace FentaTec.Frontend;

/// <summary>
/// What the shell asks of the platform host around it.
/// </summary>
public interface IShellHost
{
	/// <summary>Starts the mission at <paramref name="difficulty"/>.</summary>
	void StartMission(int missionId, int difficulty);

	/// <summary>Replaces the running session's conditions.</summary>
	void SetMissionConditions(MissionConditions conditions);

	/// <summary>Resumes the in-mission game on screen.</summary>
	void ResumeMission();

	/// <summary>Restarts the current mission from the beginning.</summary>
	void RestartMission();

	/// <summary>
	/// Abandons the running mission without restarting it.
	/// </summary>
	void AbandonMission();

	/// <summary>Quits the game.</summary>
	void Quit();

	/// <summary>Switches to another installed title, when the host has more than one.</summary>
	bool SwitchTitle(string titleId);

	/// <summary>Shows mission <paramref name="missionId"/>'s backdrop in the game view behind the shell.</summary>
	void PreviewMission(int? missionId);

	/// <summary>Persists the options to the user's settings file.</summary>
	void SaveSettings();

	/// <summary>Persists every profile to the user's profiles directory.</summary>
	void SaveProfiles();

	/// <summary>
	/// A scaled-down copy of the running mission's last frame, for a save - or null when there is no
	/// render yet.
	/// </summary>
	Bgra32[]? CaptureThumbnail(out int width, out int height);

	/// <summary>A binding action's current label, for the controls screen.</summary>
	string InputBindingLabel(string action) => action;

	/// <summary>Restores every input binding to its defaults.</summary>
	void ResetInputBindings(PlayerProfile profile) => profile.ResetBindingsToDefaults();

	/// <summary>The mission's bindable quick commands and their current keys.</summary>
	IReadOnlyList<CommandKey> CommandKeys => [];

	/// <summary>Binds a quick command to a key.</summary>
	void BindCommandKey(string statement, KeyCode key) { }

	/// <summary>The active title's mission saves - null before a title is current.</summary>
	ITitleSaveGames? MissionSaves => null;

	/// <summary>
	/// The mods the best result was earned with, in load order.
	/// </summary>
	IReadOnlyList<ModReference> PlayedMods => [];

	/// <summary>Why `variable` is locked, or empty when it is not.</summary>
	string SettingUnavailable(string variable) => string.Empty;

	/// <summary>The fullscreen modes fitting the target, in the platform's order.</summary>
	IReadOnlyList<(int Width, int Height)> DisplayResolutions() => [];

	/// <summary>The co-op rooms browser, or null when this platform has no co-op.</summary>
	ICoopRooms? Coop => null;

	/// <summary>The joined party view for the chrome, or null (no co-op, or not joined).</summary>
	IPartyPanel? Party => null;

	/// <summary>
	/// <paramref name="missionId"/>'s briefing picture - null when the title has none.
	/// </summary>
	MissionPicture? MissionPicture(int missionId) => null;

	/// <summary>True when this platform is a touch device - surfaces the touch-buttons screen.</summary>
	bool TouchScreen => false;

	/// <summary>Opens the touch button editor; only called when <see cref="TouchScreen"/> is true.</summary>
	void EditTouchLayout() { }

	/// <summary>Gets or sets the on-screen touch-control opacity (0.0 to 1.0).</summary>
	float TouchOpacity
	{
		// Default for hosts without touch controls: the setter discards writes, so reading back
		// after a set still returns 0.75.
		get => 0.75f;
		set { }
	}

	/// <summary>True when this platform's mission editor is usable - surfaces the Editor entry.</summary>
	bool CanOpenEditor => false;

	/// <summary>Opens the mission editor; only called when <see cref="CanOpenEditor"/> is true.</summary>
	void OpenEditor() { }
}

/// <summary>A bindable quick command and its current key - what the bindings screen lists.</summary>
public readonly record struct CommandKey(string Label, string Statement, KeyCode Key);
