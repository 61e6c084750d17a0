using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

/// <summary>
/// A slider: a track the player drags a carret along, with a <see cref="Value"/>
/// in 0..1. The two end buttons are their own child windows, owned as
/// <see cref="OwnedWindows"/>.
/// </summary>
/// <remarks>
/// The end buttons and the player's left / right movement command step the value by
/// <see cref="Step"/>, defaulting to 1/20, while a <see cref="NumOptions"/> widget
/// snaps to whole entries of <c>1 / (NumOptions - 1)</c>.
/// </remarks>
public class SlideBarTask : MenuWindowTask
{
	/// <summary>
	/// One press of an end button or movement command moves the value by this much, so 20 presses
	/// cross the whole track when there is no carret speed script and no option count.
	/// </summary>
	public const float DefaultStep = 1.0f / 20.0f;
	public const int DefaultSize = 50; // length of the slide bar
	[ScriptParam(ScriptParamType.Bool8, "Horizontal")]
	public bool Horizontal { get; set; }
	[ScriptParam(ScriptParamType.Int32, "Size")]
	public int Size { get; set; }
	/// <summary>Position along the track: 0..1.</summary>
	public double Value { get; set; }
	/// <summary>The option index: <see cref="GetIndex"/> of <see cref="Value"/>.</summary>
	public int Position { get; set; } = 0;
	public override bool IsInteractive => true;
	protected override void OnExportVars(ScriptVarRegistry variables)
	{
		base.OnExportVars(variables);
		variables.BindReal(this, "vValue", () => Value, value => Value = value);
		// The index is exported alongside the fraction so scripts can read the chosen option
		// directly; it is refreshed by Quantise after every step or drag.
		variables.BindInt(this, "nValue", () => Position, value => Position = value, 4);
	}

	// Game data
	[ScriptParam(ScriptParamType.VarString, "Sprite Resource")]
	public string SpriteResource { get; set; } = string.Empty;
	[ScriptParam(ScriptParamType.VarString, "Get Data Script")]
	public string GetDataScript { get; set; } = string.Empty;
	[ScriptParam(ScriptParamType.VarString, "Set Data Script")]
	public string SetDataScript { get; set; } = string.Empty;
	[ScriptParam(ScriptParamType.VarString, "Modify Data Script")]
	public string ModifyDataScript { get; set; } = string.Empty;

	// Render data
	[ScriptParam(ScriptParamType.VarString, "Carret Speed")]
	public string CarretSpeed { get; set; } = string.Empty;
	[ScriptParam(ScriptParamType.VarString, "Set Num Options")]
	public string SetNumOptions { get; set; } = string.Empty;


	/// <summary>The left / lower end button.</summary>
	public MenuButtonTask LeftButton { get; } = new();
	/// <summary>The right / upper end button.</summary>
	public MenuButtonTask RightButton { get; } = new();

	public float Step { get; set; } = DefaultStep;

	public SlideBarTask()
	{
		LayoutX = 300;
		LayoutY = 230;
		CentreHorizontally = true;
		CentreVertically = true;
		Size = SlideBarTask.DefaultSize;
		Horizontal = true;
	}

	public override IEnumerable<MenuWindowTask> OwnedWindows => [LeftButton, RightButton];

	/// <summary>
	/// The carret sprite: the sprite resource with a <c>"_3.spr"</c> suffix, or
	/// empty when there is no sprite resource.
	/// </summary>
	public string CarretSprite =>
		SpriteResource.Length > 0 ? SpriteResource + "_3.spr" : string.Empty;
	public int CarretWidth { get; set; }
	public int CarretHeight { get; set; }
	/// <summary>
	/// The number of evenly spaced positions the track snaps to. <b>0</b> means an
	/// unquantised track, the default.
	/// </summary>
	public int NumOptions { get; set; } = 0;

	/// <summary>
	/// The size of one slider division - <see cref="Step"/>, unless
	/// <see cref="NumOptions"/> is set, which snaps to whole entries of
	/// <c>1 / (NumOptions - 1)</c>.
	/// </summary>
	public double StepSize => NumOptions == 0 ? Step : 1.0 / (NumOptions - 1);

	protected override void OnUpdate()
	{
		// The command is applied before the base update, so the value and index are already
		// current for anything the base update does this frame.
		ApplyPendingCommand();
		base.OnUpdate();
	}

	/// <summary>
	/// Steps or drags the value, then plays the menu sound and runs the modify
	/// script on each change.
	/// </summary>
	public void ApplyPendingCommand()
	{
		bool changed = false;
		// The track origin is needed by the drag below, so the end buttons are placed before the
		// value can move.
		var (left, top, _, _) = PlaceParts();
		if (LeftButton.WasClicked || PendingCommand == MenuWindowCommand.Left)
		{
			// The commands are the player's left / right movement.
			if (Value > 0) { Value -= StepSize; changed = true; }
		}
		else if (RightButton.WasClicked || PendingCommand == MenuWindowCommand.Right)
		{
			if (Value < 1) { Value += StepSize; changed = true; }
		}
		else if (TryDrag(left, top, out double dragged))
		{
			double before = Value;
			Value = dragged;
			Quantise();
			changed = Value != before;
		}
		// Runs every update, not just on change, so a value written through vValue by a script is
		// also snapped, clamped and reflected in nValue.
		Quantise();
		if (changed)
		{
			Manager?.PlaySound("menu_high");
			Run(ModifyDataScript);
		}
	}

	/// <summary>
	/// While the slider is held, the value follows the pointer along the track.
	/// The value is placed by where the pointer <i>is</i>; <see cref="Quantise"/>
	/// clamps it to the ends.
	/// </summary>
	private bool TryDrag(int trackX, int trackY, out double value)
	{
		value = Value;
		if (Manager?.Pointer is not { } pointer || !IsHeld) return false;

		// The carret's own extent is taken off the track, so the value reaches 1 when the carret's
		// far edge meets the track end. Size 50 with a 10-wide carret gives 40 pixels of travel.
		int length = Horizontal ? Size - CarretWidth : Size - CarretHeight;
		// A carret as long as the track or longer leaves no travel, and the division would be by
		// zero or give a reversed value, so dragging is ignored.
		if (length <= 0) return false;
		value = Horizontal
			? (pointer.X - trackX) / (double)length
			: (pointer.Y - trackY) / (double)length;
		return true;
	}

	/// <summary>
	/// Snap <see cref="Value"/> to the nearest option, clamp it to 0..1, then
	/// re-derive <see cref="Position"/> from it.
	/// </summary>
	public void Quantise()
	{
		if (NumOptions != 0)
		{
			// With NumOptions of 1 this is 0 and the division yields NaN or infinity; StepSize
			// likewise divides by zero for one option.
			double n = NumOptions - 1;
			// Rounds to the nearest option. With 5 options, 0.6 gives floor(2.9) / 4 = 0.5.
			Value = Math.Floor(n * Value + 0.5) / n;
		}
		Value = Math.Clamp(Value, 0, 1);
		Position = GetIndex();
	}

	/// <summary>
	/// The position in the track as an option index; 0 for an unquantised track.
	/// </summary>
	public int GetIndex()
	{
		if (NumOptions == 0) return 0;
		// Truncation after adding 0.5 rounds to nearest for the non-negative values Quantise
		// leaves. With 5 options, 0.5 gives index 2.
		return (int)((NumOptions - 1) * Value + 0.5);
	}

	/// <summary>
	/// Set the carret to an entry of the track, when <see cref="NumOptions"/> is set.
	/// </summary>
	public void SetIndex(int index)
	{
		// This places an index at the centre of an equal-width bucket of 1 / NumOptions, not at
		// index / (NumOptions - 1) as Quantise does; with 5 options, index 2 gives 0.5 and index 4
		// gives 0.9, which the next Quantise snaps to 1.
		if (NumOptions != 0) Value = (index + 0.5) / NumOptions;
	}

	protected override void OnLoadData()
	{
		// NumOptions first - reading the data back as an index depends on it.
		if (SetNumOptions.Length > 0) NumOptions = (int)Evaluate(SetNumOptions);
		// With no read script the value stays as it was, and Position is not recomputed here.
		if (GetDataScript.Length == 0) return;

		// An option index needs the read-back; a free-form value is a fraction.
		if (NumOptions != 0) SetIndex((int)Evaluate(GetDataScript));
		else Value = Evaluate(GetDataScript);

		Position = GetIndex();
	}

	protected override void OnSaveData() => Run(SetDataScript);

	protected override void OnPrepare()
	{
		// The step comes from the carret speed script, else the default.
		Step = CarretSpeed.Length > 0 ? (float)Evaluate(CarretSpeed) : DefaultStep;
		if (SpriteResource.Length > 0)
		{
			// The end buttons and carret share one base name: _1 for the left or lower button, _2
			// for the right or upper, _3 for the carret.
			LeftButton.SpriteResource = SpriteResource + "_1.spr";
			RightButton.SpriteResource = SpriteResource + "_2.spr";
		}
	}

	/// <summary>Sizes the window from the end buttons, the track length and the carret.</summary>
	public void MeasureFromParts()
	{
		if (Horizontal)
		{
			// The 6 spare pixels cover the 2-pixel inset on each side from PlaceParts and the
			// 1-pixel gap on each side of the track.
			int width = LeftButton.LayoutWidth + Size + RightButton.LayoutWidth + 6;
			int height = 4;
			// Without a known carret size the bar is only 4 pixels across, just the insets;
			// otherwise it fits the taller of the end buttons and the carret.
			if (CarretWidth > 0 || CarretHeight > 0)
			{
				int body = Math.Max(LeftButton.LayoutHeight, RightButton.LayoutHeight);
				height = Math.Max(body, CarretHeight) + 4;
			}
			LayoutWidth = width;
			LayoutHeight = height;
			return;
		}
		else
		{
			int height = LeftButton.LayoutHeight + Size + RightButton.LayoutHeight + 6;
			int width = 4;
			if (CarretWidth > 0 || CarretHeight > 0)
			{
				int body = Math.Max(LeftButton.LayoutWidth, RightButton.LayoutWidth);
				width = Math.Max(body, CarretWidth) + 4;
			}
			LayoutWidth = width;
			LayoutHeight = height;
		}
	}

	/// <summary>
	/// Positions the end buttons and returns the track origin and the carret position.
	/// </summary>
	public (int trackX,  int trackY, int carretX, int carretY) PlaceParts()
	{
		int left = LayoutX + 2;
		int top = LayoutY + 2;
		LeftButton.LayoutX = left;
		LeftButton.LayoutY = top;
		if (Horizontal)
		{
			left += LeftButton.LayoutWidth + 1;
			// The right button sits 1 pixel past the track end, mirroring the 1-pixel gap after
			// the left button.
			RightButton.LayoutX = Size + left + 1;
			RightButton.LayoutY = top;
			// The carret is offset along the same reduced length TryDrag uses, so a drag and the
			// drawn carret agree; the offset is truncated toward zero.
			return (left, top, left + (int)((Size - CarretWidth) * Value), top);
		}
		else
		{
			top += LeftButton.LayoutHeight + 1;
			RightButton.LayoutX = left;
			RightButton.LayoutY = Size + top + 1;
			return (left, top, left, top + (int)((Size - CarretHeight) * Value));
		}
	}

	private static readonly TaskParameter[] GeneratedScriptParameters =
	[
		new TaskParameter("Sprite Resource", ScriptParamType.VarString),
		new TaskParameter("Horizontal", ScriptParamType.Bool8),
		new TaskParameter("Size", ScriptParamType.Int32),
		new TaskParameter("Get Data Script", ScriptParamType.VarString),
		new TaskParameter("Set Data Script", ScriptParamType.VarString),
		new TaskParameter("Modify Data Script", ScriptParamType.VarString),
		new TaskParameter("Carret Speed", ScriptParamType.VarString),
		new TaskParameter("Set Num Options", ScriptParamType.VarString),
	];

	protected override IReadOnlyList<TaskParameter> ScriptParameters =>
		GeneratedScriptParameters;

	protected override void BindScriptParameters(ScriptArgumentReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		// Fields are read in the order of GeneratedScriptParameters; the two lists have to change
		// together.
		SpriteResource = reader.ReadString();
		Horizontal = reader.ReadBool8();
		Size = reader.ReadInt32();
		GetDataScript = reader.ReadString();
		SetDataScript = reader.ReadString();
		ModifyDataScript = reader.ReadString();
		CarretSpeed = reader.ReadString();
		SetNumOptions = reader.ReadString();
	}
	public override bool TryGetScriptValue(string name, out object? value)
	{
		switch (name)
		{
			case "Sprite Resource":
				value = this.SpriteResource;
				return true;
			case "Horizontal":
				value = this.Horizontal;
				return true;
			case "Size":
				value = this.Size;
				return true;
			case "Get Data Script":
				value = this.GetDataScript;
				return true;
			case "Set Data Script":
				value = this.SetDataScript;
				return true;
			case "Modify Data Script":
				value = this.ModifyDataScript;
				return true;
			case "Carret Speed":
				value = this.CarretSpeed;
				return true;
			case "Set Num Options":
				value = this.SetNumOptions;
				return true;
		}
		return base.TryGetScriptValue(name, out value);
	}

	public override bool TrySetScriptValue(string name, object? value)
	{
		switch (name)
		{
			case "Sprite Resource":
				if (value is string sprResourceValue) { this.SpriteResource = sprResourceValue; return true; }
				return false;
			case "Horizontal":
				if (value is bool horizontalValue) { this.Horizontal = horizontalValue; return true; }
				return false;
			case "Size":
				if (value is int sizeValue) { this.Size = sizeValue; return true; }
				return false;
			case "Get Data Script":
				if (value is string getDataScriptValue) { this.GetDataScript = getDataScriptValue; return true; }
				return false;
			case "Set Data Script":
				if (value is string setDataScriptValue) { this.SetDataScript = setDataScriptValue; return true; }
				return false;
			case "Modify Data Script":
				if (value is string modifyDataScriptValue) { this.ModifyDataScript = modifyDataScriptValue; return true; }
				return false;
			case "Carret Speed":
				if (value is string carretSpeedValue) { this.CarretSpeed = carretSpeedValue; return true; }
				return false;
			case "Set Num Options":
				if (value is string setNumOptionsValue) { this.SetNumOptions = setNumOptionsValue; return true; }
				return false;
		}
		return base.TrySetScriptValue(name, value);
	}
}
