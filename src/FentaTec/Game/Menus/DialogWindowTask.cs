/*
 * Exposes a menu window's position, size and a swap-keys flag to scripts under five named
 * parameters. BindScriptParameters reads the script arguments by position, in the same order as
 * the parameter table. TryGetScriptValue and TrySetScriptValue serve the same five names and defer
 * to the base class for any other name.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

/// <summary>
/// A dialog window, configured as <c>(xpos, ypos, width, height, swapkeys)</c>.
/// </summary>
public class DialogWindowTask : MenuWindowTask
{
	/// <summary>
	/// X, Y, Width and Height store nothing of their own; they forward to the inherited layout
	/// fields, so a script write moves or resizes the window directly.
	/// </summary>
	[ScriptParam(ScriptParamType.Int32, "X-Pos")]
	public int X { get => LayoutX; set => LayoutX = value; }
	[ScriptParam(ScriptParamType.Int32, "Y-Pos")]
	public int Y { get => LayoutY; set => LayoutY = value; }
	[ScriptParam(ScriptParamType.Int32, "Width")]
	public int Width { get => LayoutWidth; set => LayoutWidth = value; }
	[ScriptParam(ScriptParamType.Int32, "Height")]
	public int Height { get => LayoutHeight; set => LayoutHeight = value; }
	[ScriptParam(ScriptParamType.Bool8, "SwapKeys")]
	public bool SwapKeys { get; set; }

	/// <summary>
	/// The order here must match the read order in BindScriptParameters, because arguments are
	/// consumed by position.
	/// </summary>
	private static readonly TaskParameter[] GeneratedScriptParameters =
	[
		new TaskParameter("X-Pos", ScriptParamType.Int32),
		new TaskParameter("Y-Pos", ScriptParamType.Int32),
		new TaskParameter("Width", ScriptParamType.Int32),
		new TaskParameter("Height", ScriptParamType.Int32),
		new TaskParameter("SwapKeys", ScriptParamType.Bool8),
	];

	protected override IReadOnlyList<TaskParameter> ScriptParameters =>
		GeneratedScriptParameters;

	protected override void BindScriptParameters(ScriptArgumentReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		X = reader.ReadInt32();
		Y = reader.ReadInt32();
		Width = reader.ReadInt32();
		Height = reader.ReadInt32();
		SwapKeys = reader.ReadBool8();
	}
	public override bool TryGetScriptValue(string name, out object? value)
	{
		switch (name)
		{
			case "X-Pos":
				value = this.X;
				return true;
			case "Y-Pos":
				value = this.Y;
				return true;
			case "Width":
				value = this.Width;
				return true;
			case "Height":
				value = this.Height;
				return true;
			case "SwapKeys":
				value = this.SwapKeys;
				return true;
		}
		return base.TryGetScriptValue(name, out value);
	}

	public override bool TrySetScriptValue(string name, object? value)
	{
		switch (name)
		{
			case "X-Pos":
				// A known name whose value has the wrong type (for example a boxed long for X-Pos)
				// returns false instead of falling through to the base class.
				if (value is int xValue) { this.X = xValue; return true; }
				return false;
			case "Y-Pos":
				if (value is int yValue) { this.Y = yValue; return true; }
				return false;
			case "Width":
				if (value is int widthValue) { this.Width = widthValue; return true; }
				return false;
			case "Height":
				if (value is int heightValue) { this.Height = heightValue; return true; }
				return false;
			case "SwapKeys":
				if (value is bool swapKeysValue) { this.SwapKeys = swapKeysValue; return true; }
				return false;
		}
		return base.TrySetScriptValue(name, value);
	}
}
