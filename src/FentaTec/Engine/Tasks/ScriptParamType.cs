namespace FentaTec.Engine.Tasks;

/// <summary>
/// A parsed script parameter's type code, 0 to 34.
/// </summary>
public enum ScriptParamType
{
	/// <summary>None.</summary>
	None = 0,
	/// <summary>Quat32.</summary>
	Quat32,
	/// <summary>Real32.</summary>
	Real32,
	/// <summary>Real32x3.</summary>
	Real32x3,
	/// <summary>Real32x9.</summary>
	Real32x9,
	/// <summary>Real64.</summary>
	Real64,
	/// <summary>Real64x3.</summary>
	Real64x3,
	/// <summary>Int32.</summary>
	Int32,
	/// <summary>Int16.</summary>
	Int16,
	/// <summary>VarString.</summary>
	VarString,
	/// <summary>String16.</summary>
	String16,
	/// <summary>String32.</summary>
	String32,
	/// <summary>String256.</summary>
	String256,
	/// <summary>LevelExpression.</summary>
	LevelExpression,
	/// <summary>QTaskNote.</summary>
	QTaskNote,
	/// <summary>Bool8.</summary>
	Bool8,
	/// <summary>Graph.</summary>
	Graph,
	/// <summary>GraphEnvelope.</summary>
	GraphEnvelope,
	/// <summary>ScriptFile.</summary>
	ScriptFile,
	/// <summary>Bitfield.</summary>
	Bitfield,
	/// <summary>PitchGraph.</summary>
	PitchGraph,
	/// <summary>Rgb.</summary>
	Rgb,
	/// <summary>Angle.</summary>
	Angle,
	/// <summary>Degrees.</summary>
	Degrees,
	/// <summary>ObjectPos.</summary>
	ObjectPos,
	/// <summary>PushButton.</summary>
	PushButton,
	/// <summary>DropDownCombo.</summary>
	DropDownCombo,
	/// <summary>EnumInt32.</summary>
	EnumInt32,
	/// <summary>EnumReal32.</summary>
	EnumReal32,
	/// <summary>EnumString16.</summary>
	EnumString16,
	/// <summary>EnumString32.</summary>
	EnumString32,
	/// <summary>EnumString256.</summary>
	EnumString256,
	/// <summary>RangeReal32.</summary>
	RangeReal32,
	/// <summary>WaterLevel.</summary>
	WaterLevel,
	/// <summary>AnimData.</summary>
	AnimData
}
