namespace FentaTec.Engine.Configuration;

/// <summary>
/// The type an authored configuration variable declares.
/// </summary>
public enum ConfigVariableKind
{
	/// <summary>A true/false switch.</summary>
	Boolean,
	/// <summary>A number with no decimal point (or a hex literal).</summary>
	Integer,
	/// <summary>A number with a decimal point.</summary>
	Real,
	/// <summary>Anything else: text and resource paths.</summary>
	String
}
