using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

/// <summary>
/// A two-position switch: an "on" half and an "off" half, each its own child
/// <see cref="MenuButtonTask"/> window. Clicking a half, or the player's left /
/// right movement command, selects it.
/// </summary>
public class ToggleBoxTask : MenuWindowTask
{
	public const int DefaultWidth = 50;
	public const int DefaultHeight = 15;
	public const string FontResource = "font4.fnt";
	public const string OnTextResource = "Yes";
	public const string OffTextResource = "No";

	public bool IsOn { get; set; }

	/// <summary>Whether this widget has controls</summary>
	public override bool IsInteractive => true;

	protected override void OnExportVars(ScriptVarRegistry variables)
	{
		base.OnExportVars(variables);
		variables.BindBool(this, "isOn", () => IsOn, value => IsOn = value);
	}

	// Game data
	[ScriptParam(ScriptParamType.VarString, "Get Data Script")]
	public string GetDataScript { get; set; } = string.Empty;
	[ScriptParam(ScriptParamType.VarString, "Set Data Script")]
	public string SetDataScript { get; set; } = string.Empty;

	public MenuButtonTask OnHalf { get; } = new();
	public MenuButtonTask OffHalf { get; } = new();

	public ToggleBoxTask()
	{
		LayoutWidth = DefaultWidth;
		LayoutHeight = DefaultHeight;
		CentreHorizontally = true;
		CentreVertically = true;
		// A new switch starts on until OnLoadData reads the setting.
		IsOn = true;
	}

	/// <summary>
	/// "On" takes the left half, over a half-width, at <c>(x, y)</c>.
	/// </summary>
	public int OnHalfWidth => LayoutWidth >> 1;
	/// <summary>
	/// "Off" takes the right half, at <c>(x + (width >> 1), y)</c>; odd widths
	/// leave the remainder here.
	/// </summary>
	public int OffHalfWidth => LayoutWidth - (LayoutWidth >> 1);
	public int OffHalfX => LayoutX + (LayoutWidth >> 1);

	public override IEnumerable<MenuWindowTask> OwnedWindows => [OnHalf, OffHalf];

	public void PlaceParts()
	{
		// Both halves follow this window's position and size every frame.
		OnHalf.LayoutX = LayoutX;
		OnHalf.LayoutY = LayoutY;
		OnHalf.LayoutWidth = OnHalfWidth;
		OnHalf.LayoutHeight = LayoutHeight;
		OffHalf.LayoutX = OffHalfX;
		OffHalf.LayoutY = LayoutY;
		OffHalf.LayoutWidth = OffHalfWidth;
		OffHalf.LayoutHeight = LayoutHeight;
	}

	protected override void OnUpdate()
	{
		ApplyPendingCommand();
		base.OnUpdate();
	}

	/// <summary>Plays the menu sound along with each change</summary>
	public void ApplyPendingCommand()
	{
		// The halves are placed before their clicks are read, so hits are tested against this
		// frame's position and size.
		PlaceParts();
		if (OnHalf.WasClicked || PendingCommand == MenuWindowCommand.Left)
		{
			// Sound plays only on an actual change; selecting the half already chosen is silent.
			if (!IsOn) { Manager?.PlaySound("menu_high"); IsOn = true; }
		}
		else if (OffHalf.WasClicked || PendingCommand == MenuWindowCommand.Right)
		{
			if (IsOn) { Manager?.PlaySound("menu_high"); IsOn = false; }
		}
	}

	protected override void OnLoadData()
	{
		// Any non-zero result counts as on.
		if (GetDataScript.Length > 0) IsOn = Evaluate(GetDataScript) != 0;
	}

	/// <summary>
	/// Saving only runs the script; the script is expected to read isOn through the exported
	/// variable.
	/// </summary>
	protected override void OnSaveData() => Run(SetDataScript);

	private static readonly TaskParameter[] GeneratedScriptParameters =
	[
		new TaskParameter("Get Data Script", ScriptParamType.VarString),
		new TaskParameter("Set Data Script", ScriptParamType.VarString),
	];

	protected override IReadOnlyList<TaskParameter> ScriptParameters =>
		GeneratedScriptParameters;

	protected override void BindScriptParameters(ScriptArgumentReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		GetDataScript = reader.ReadString();
		SetDataScript = reader.ReadString();
	}
	public override bool TryGetScriptValue(string name, out object? value)
	{
		switch (name)
		{
			case "Get Data Script":
				value = this.GetDataScript;
				return true;
			case "Set Data Script":
				value = this.SetDataScript;
				return true;
		}
		return base.TryGetScriptValue(name, out value);
	}

	public override bool TrySetScriptValue(string name, object? value)
	{
		switch (name)
		{
			case "Get Data Script":
				if (value is string getDataScriptValue) { this.GetDataScript = getDataScriptValue; return true; }
				return false;
			case "Set Data Script":
				if (value is string setDataScriptValue) { this.SetDataScript = setDataScriptValue; return true; }
				return false;
		}
		return base.TrySetScriptValue(name, value);
	}
}
