namespace FentaTec.Engine.Tasks;

/// <summary>
/// Attributes a task-class member as a script parameter. The member's declared type is the
/// memory layout; this attribute states the run-time QVM transport.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
public sealed class ScriptParamAttribute : Attribute
{
    /// <summary>
    /// Name null means the member's own name is used on the script side.
    /// </summary>
    public ScriptParamAttribute(ScriptParamType type, string? name = null)
    {
        Type = type;
        Name = name;
    }

    public ScriptParamType Type { get; }

    /// <summary>The script-side name of the parameter. <see langword="null"/> means use the member's name.</summary>
    public string? Name { get; }
}

/// <summary>
/// The display names, transport base types and argument counts of the script parameter types.
/// </summary>
public static class ScriptParamTypeInfo
{
    /// <summary>
    /// The argument count of a type that consumes the remainder of a script call.
    /// <see cref="GetArgumentCount(ScriptParamType)"/> throws for such a type; use
    /// <see cref="IsVariableLength"/> first, or <see cref="GetArgumentCount(ScriptParamType, int)"/>.
    /// </summary>
    public const int VariableArgumentCount = -1;

    /// <summary>The arguments of each <c>AnimData</c> entry: its index and its value.</summary>
    public const int AnimDataArgumentsPerEntry = 2;

    /// <summary>The display name of the type. </summary>
    public static string GetName(ScriptParamType type) => Lookup(type).Name;

    /// <summary>The transport base type the value is passed as.</summary>
    public static ScriptParamType GetBaseType(ScriptParamType type) => Lookup(type).BaseType;

    /// <summary>How many Int32 script arguments a value of the type consumes (non-variable types only).</summary>
    public static int GetArgumentCount(ScriptParamType type)
    {
        // AnimData is the only entry in the table whose count is the variable marker.
        int count = Lookup(type).ArgumentCount;
        if (count == VariableArgumentCount)
        {
            throw new NotSupportedException(
                $"The script parameter type '{GetName(type)}' consumes a variable number of arguments; " +
                $"check {nameof(IsVariableLength)} first.");
        }

        return count;
    }

    /// <summary>
    /// How many Int32 script arguments a value of the type consumes when it holds
    /// <paramref name="leadingCount"/> entries — a non-variable type's fixed count, or
    /// <c>1 + 2 * leadingCount</c> for a variable-length type.
    /// </summary>
    public static int GetArgumentCount(ScriptParamType type, int leadingCount)
    {
        if (!IsVariableLength(type))
        {
            return GetArgumentCount(type);
        }

        // Counts the one count slot plus two slots per entry, e.g. 3 entries take 7 arguments. A
        // negative count is treated as zero.
        return 1 + (AnimDataArgumentsPerEntry * Math.Max(leadingCount, 0));
    }

    /// <summary>Whether the type is passed where a literal string is expected.</summary>
    public static bool IsText(ScriptParamType type)
    {
        ScriptParamType baseType = GetBaseType(type);
        return baseType is ScriptParamType.VarString
            or ScriptParamType.String16
            or ScriptParamType.String32
            or ScriptParamType.String256;
    }

    /// <summary>
    /// Whether a value of the type runs to the end of the argument list rather than consuming a fixed
    /// count: an Int32 count followed by an index/value pair per entry for
    /// <see cref="ScriptParamType.AnimData"/>. Such a type must be the final parameter of its declaration.
    /// </summary>
    public static bool IsVariableLength(ScriptParamType type)
    {
        // An unregistered type reports false here, where Lookup would throw.
        return Table.TryGetValue(type, out (string Name, ScriptParamType BaseType, int ArgumentCount) entry) &&
               entry.ArgumentCount == VariableArgumentCount;
    }

    /// <summary>Resolves a declaration name — e.g. <c>Real32x3</c>, <c>EnumString32</c> — to its type. Returns <c>false</c> for an unknown name.</summary>
    /// <remarks>The names accepted are the display names.</remarks>
    public static bool TryParseName(string name, out ScriptParamType type)
    {
        ArgumentNullException.ThrowIfNull(name);
        return ByName.TryGetValue(name, out type);
    }

    private static (string Name, ScriptParamType BaseType, int ArgumentCount) Lookup(ScriptParamType type)
    {
        if (!Table.TryGetValue(type, out (string Name, ScriptParamType BaseType, int ArgumentCount) entry))
        {
            throw new ArgumentOutOfRangeException(nameof(type), type, "Not a registered script parameter type.");
        }

        return entry;
    }

    /// <summary>
    /// Keyed by name only — <see cref="TryParseName"/> maps the declared string to its type. The
    /// reverse, type to name, is <see cref="GetName"/> reading the same table.
    /// </summary>
    private static Dictionary<string, ScriptParamType> BuildNameIndex()
    {
        var index = new Dictionary<string, ScriptParamType>(StringComparer.Ordinal);
        // Display names are unique in the table, so each name maps back to a single type; "bool8"
        // and "RGB" must be written exactly as listed, since the lookup is ordinal and
        // case-sensitive.
        foreach ((ScriptParamType type, (string name, _, _)) in Table)
        {
            index[name] = type;
        }

        return index;
    }

    /// <summary>
    /// Each entry holds the display name, the transport base type and the argument count. Derived
    /// types such as Angle reuse the transport of their base, Real32. QTaskNote uses no arguments.
    /// Adding a type needs a row here, or every lookup throws for it.
    /// </summary>
    private static readonly Dictionary<ScriptParamType, (string Name, ScriptParamType BaseType, int ArgumentCount)> Table = new()
    {
        [ScriptParamType.Quat32] = ("Quat32", ScriptParamType.Quat32, 3),
        [ScriptParamType.Real32] = ("Real32", ScriptParamType.Real32, 1),
        [ScriptParamType.Real32x3] = ("Real32x3", ScriptParamType.Real32x3, 3),
        [ScriptParamType.Real32x9] = ("Real32x9", ScriptParamType.Real32x9, 3),
        [ScriptParamType.Real64] = ("Real64", ScriptParamType.Real64, 1),
        [ScriptParamType.Real64x3] = ("Real64x3", ScriptParamType.Real64x3, 3),
        [ScriptParamType.Int32] = ("Int32", ScriptParamType.Int32, 1),
        [ScriptParamType.Int16] = ("Int16", ScriptParamType.Int16, 1),
        [ScriptParamType.VarString] = ("VarString", ScriptParamType.VarString, 1),
        [ScriptParamType.String16] = ("String16", ScriptParamType.String16, 1),
        [ScriptParamType.String32] = ("String32", ScriptParamType.String32, 1),
        [ScriptParamType.String256] = ("String256", ScriptParamType.String256, 1),
        [ScriptParamType.LevelExpression] = ("LevelExpression", ScriptParamType.LevelExpression, 1),
        [ScriptParamType.QTaskNote] = ("QTaskNote", ScriptParamType.QTaskNote, 0),
        [ScriptParamType.Bool8] = ("bool8", ScriptParamType.Bool8, 1),
        [ScriptParamType.Graph] = ("Graph", ScriptParamType.Graph, 3),
        [ScriptParamType.GraphEnvelope] = ("GraphEnvelope", ScriptParamType.GraphEnvelope, 11),
        [ScriptParamType.ScriptFile] = ("ScriptFile", ScriptParamType.String256, 1),
        [ScriptParamType.Bitfield] = ("Bitfield", ScriptParamType.Int32, 1),
        [ScriptParamType.PitchGraph] = ("PitchGraph", ScriptParamType.GraphEnvelope, 11),
        [ScriptParamType.Rgb] = ("RGB", ScriptParamType.Real32x3, 3),
        [ScriptParamType.Angle] = ("Angle", ScriptParamType.Real32, 1),
        [ScriptParamType.Degrees] = ("Degrees", ScriptParamType.Real32, 1),
        [ScriptParamType.ObjectPos] = ("ObjectPos", ScriptParamType.Real64x3, 3),
        [ScriptParamType.PushButton] = ("PushButton", ScriptParamType.Bool8, 1),
        [ScriptParamType.DropDownCombo] = ("DropDownCombo", ScriptParamType.VarString, 1),
        [ScriptParamType.EnumInt32] = ("EnumInt32", ScriptParamType.Int32, 1),
        [ScriptParamType.EnumReal32] = ("EnumReal32", ScriptParamType.Real32, 1),
        [ScriptParamType.EnumString16] = ("EnumString16", ScriptParamType.String16, 1),
        [ScriptParamType.EnumString32] = ("EnumString32", ScriptParamType.String32, 1),
        [ScriptParamType.EnumString256] = ("EnumString256", ScriptParamType.String256, 1),
        [ScriptParamType.RangeReal32] = ("RangeReal32", ScriptParamType.Real32, 1),
        [ScriptParamType.WaterLevel] = ("WaterLevel", ScriptParamType.Real32, 1),
        [ScriptParamType.AnimData] = ("AnimData", ScriptParamType.AnimData, ScriptParamTypeInfo.VariableArgumentCount),
    };

    /// <summary>
    /// Must be declared after Table: static fields initialise in textual order, so the index is
    /// built from a table that already exists.
    /// </summary>
    private static readonly Dictionary<string, ScriptParamType> ByName = BuildNameIndex();
}
