/*
 * Makes an interactive menu window whose only script parameter is a sprite resource string. The
 * string is read from the script arguments and reachable by name through the get and set
 * overrides, and other names go to the base class.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

public class MenuButtonTask : MenuWindowTask
{
	public override bool IsInteractive => true;

	private static readonly TaskParameter[] GeneratedScriptParameters =
	[
		new TaskParameter("Sprite Resource", ScriptParamType.VarString),
	];

	protected override IReadOnlyList<TaskParameter> ScriptParameters =>
		GeneratedScriptParameters;

	protected override void BindScriptParameters(ScriptArgumentReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		// Replaces the empty-string default with the first script argument.
		SpriteResource = reader.ReadString();
	}
	public override bool TryGetScriptValue(string name, out object? value)
	{
		if (name == "Sprite Resource")
		{
			value = this.SpriteResource;
			return true;
		}
		return base.TryGetScriptValue(name, out value);
	}

	public override bool TrySetScriptValue(string name, object? value)
	{
		if (name == "Sprite Resource")
		{
			// Non-string values, null included, are rejected and leave the current sprite resource
			// unchanged.
			if (value is string spriteResourceValue) { this.SpriteResource = spriteResourceValue; return true; }
			return false;
		}
		return base.TrySetScriptValue(name, value);
	}
	// Game data
	[ScriptParam(ScriptParamType.VarString, "Sprite Resource")]
	public string SpriteResource { get; set; } = string.Empty;
}
