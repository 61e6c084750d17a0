/*
 * Declares an adapter that applies decoded parameter values to a game task, along with the
 * numbered types a script parameter can have.
 */
namespace GarnoVik.Engine.Tasks;

public interface ITaskParameterAdapter
{
    void Apply(TaskParameterValues values, GameTask task);
}

/// <summary>
/// Every value is explicit and they run from 0 to 34 without gaps, so reordering the members leaves
/// each stored number unchanged.
/// </summary>
public enum ScriptParamType
{
    None = 0,
    Quat32 = 1,
    Real32 = 2,
    Real32x3 = 3,
    Real32x9 = 4,
    Real64 = 5,
    Real64x3 = 6,
    Int32 = 7,
    Int16 = 8,
    VarString = 9,
    String16 = 10,
    String32 = 11,
    String256 = 12,
    LevelExpression = 13,
    QTaskNote = 14,
    Bool8 = 15,
    Graph = 16,
    GraphEnvelope = 17,
    ScriptFile = 18,
    Bitfield = 19,
    PitchGraph = 20,
    Rgb = 21,
    Angle = 22,
    Degrees = 23,
    ObjectPos = 24,
    PushButton = 25,
    DropDownCombo = 26,
    EnumInt32 = 27,
    EnumReal32 = 28,
    EnumString16 = 29,
    EnumString32 = 30,
    EnumString256 = 31,
    RangeReal32 = 32,
    WaterLevel = 33,
    AnimData = 34,
}
