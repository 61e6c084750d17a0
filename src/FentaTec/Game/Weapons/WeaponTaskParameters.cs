using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Weapons;

/// <summary>
/// The internal-command argument readers: each reader takes its fixed
/// arguments from the call in slot order. The lockon reader stores the
/// half-angle tangent of the field of view, never the degrees.
/// </summary>
public static class WeaponTaskParameters
{
    /// <summary>π/180 as a float.</summary>
    public const float DegreesToRadians = 0.017453292f;

    /// <summary>
    /// A single empty list is shared by every unregistered type.
    /// </summary>
    private static readonly WeaponTaskParameterSlot[] None = [];

    /// <summary>
    /// This one array serves both gun types, so changing it changes both.
    /// </summary>
    private static readonly WeaponTaskParameterSlot[] SingleZoom =
    [
        new(WeaponTaskParameterKind.Int32, WeaponTaskParameterTransform.HalfAngleTangent, StoreIndex: 0),
    ];

    // One slot list per parametered task type.
    private static readonly Dictionary<string, WeaponTaskParameterSlot[]> Readers =
        new(StringComparer.Ordinal)
        {
            ["TASKTYPE_MISSILE"] =
            [
                new(WeaponTaskParameterKind.String16, WeaponTaskParameterTransform.None, StoreIndex: 0),
            ],
            ["TASKTYPE_GUNMP5SD"] = SingleZoom,
            ["TASKTYPE_GUNDRAGUNOV"] = SingleZoom,
            ["TASKTYPE_GUNM16A2"] =
            [
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 0),
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 1),
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 2),
            ],
            ["TASKTYPE_PROXIMITYMINE"] =
            [
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 0),
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 1),
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 2),
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 3),
            ],
            ["TASKTYPE_MEDIPACK"] =
            [
                new(WeaponTaskParameterKind.Real32, WeaponTaskParameterTransform.None, StoreIndex: 0),
            ],
            ["TASKTYPE_BINOCULAR"] =
            [
                new(WeaponTaskParameterKind.Int32, WeaponTaskParameterTransform.HalfAngleTangent, StoreIndex: 1),
                new(WeaponTaskParameterKind.Int32, WeaponTaskParameterTransform.HalfAngleTangent, StoreIndex: 2),
                new(WeaponTaskParameterKind.Int32, WeaponTaskParameterTransform.HalfAngleTangent, StoreIndex: 0),
            ],
        };

    /// <summary>The fixed argument count for a task type; 0 means no
    /// parametered reader is registered for it.</summary>
    public static int ArgumentCount(string taskTypeName)
    {
        // The count comes from the registered slots, so it matches what Read consumes for the same
        // type.
        return SlotsFor(taskTypeName).Length;
    }

    /// <summary>
    /// Reads one block's fixed parameters at <paramref name="cursor"/>,
    /// advancing it one per argument. A type with no registered reader reads
    /// nothing; a string parameter lands in the binding's text.
    /// </summary>
    public static WeaponTaskBinding Read(
        string taskTypeName,
        int taskTypeId,
        QvmCallContext call,
        ref int cursor)
    {
        // The call context is checked first, so a null context throws even for types that read
        // nothing.
        ArgumentNullException.ThrowIfNull(call);
        var slots = SlotsFor(taskTypeName);
        if (slots.Length == 0)
        {
            // An unregistered type leaves the cursor where it was and binds no values.
            return new WeaponTaskBinding(
                taskTypeName, taskTypeId, Array.Empty<float>(), text: string.Empty, argumentCount: 0);
        }
        // The array is sized by the slot count. Each StoreIndex must fall inside it, or the store
        // throws.
        var values = new float[slots.Length];
        var spell = string.Empty;
        // The starting cursor is kept so the consumed count comes out as the distance advanced.
        var start = cursor;
        foreach (var slot in slots)
        {
            switch (slot.Kind)
            {
                case WeaponTaskParameterKind.String16:
                    // A string argument never reaches the values array, so that slot's entry stays
                    // 0. With more than one string slot, the last one read would win.
                    spell = call.GetString(cursor);
                    break;
                case WeaponTaskParameterKind.Real32:
                    values[slot.StoreIndex] = call.GetSingle(cursor);
                    break;
                default:
                    // Every kind other than String16 and Real32 is fetched as an Int32. Only slots
                    // marked HalfAngleTangent are transformed; the rest are stored as plain
                    // numbers.
                    var raw = call.GetInt32(cursor);
                    // The binocular slots show the store order can differ from the argument order:
                    // its first argument lands in slot 1, its second in slot 2 and its third in
                    // slot 0.
                    values[slot.StoreIndex] = slot.Transform == WeaponTaskParameterTransform.HalfAngleTangent
                        ? HalfAngleTangent(raw)
                        : raw;
                    break;
            }
            // Every slot advances the cursor, string slots included, so the next block starts
            // right after this one.
            cursor++;
        }
        return new WeaponTaskBinding(taskTypeName, taskTypeId, values, spell, cursor - start);
    }

    /// <summary>
    /// The lockon transform: the field of view's half angle, in whole
    /// degrees, becomes its tangent.
    /// </summary>
    public static float HalfAngleTangent(int fieldOfViewDegrees)
    {
        // The halving is integer division, so an odd field of view loses half a degree before the
        // tangent: 45 becomes 22 degrees, giving about 0.404 rather than tan(22.5°), about 0.414.
        return (float)Math.Tan(fieldOfViewDegrees / 2 * (double)DegreesToRadians);
    }

    private static WeaponTaskParameterSlot[] SlotsFor(string taskTypeName)
    {
        ArgumentNullException.ThrowIfNull(taskTypeName);
        // The lookup is ordinal and case-sensitive. Any unknown name gets the shared empty list,
        // which is how "no reader" is signalled.
        return Readers.GetValueOrDefault(taskTypeName) ?? None;
    }
}

/// <summary>One block's read-back parameters, in the reader's own order.</summary>
public sealed class WeaponTaskBinding
{
    /// <summary>The parameter values by store slot — lockon transformed, the
    /// string read separately.</summary>
    public IReadOnlyList<float> Values { get; }

    /// <summary>The block's string parameter; empty when the type has
    /// none.</summary>
    public string Text { get; }

    /// <summary>The fixed arguments this block consumed.</summary>
    public int ArgumentCount { get; }

    /// <summary>
    /// A constructed binding: the reader names the block by its runtime
    /// type.
    /// </summary>
    public WeaponTaskBinding(
        string typeName,
        int typeId,
        IReadOnlyList<float> values,
        string text,
        int argumentCount)
    {
        TypeName = typeName;
        TypeId = typeId;
        // The values list is stored as given, and its order is the store order, not the argument
        // order.
        Values = values;
        Text = text;
        ArgumentCount = argumentCount;
    }

    /// <summary>The runtime task-type string the block carried.</summary>
    public string TypeName { get; }

    /// <summary>The numeric task type, passed through unchanged.</summary>
    public int TypeId { get; }

    /// <summary>The type name with its consumed-argument count.</summary>
    public override string ToString()
    {
        // For example, "TASKTYPE_MEDIPACK (+1 args)".
        return $"{TypeName} (+{ArgumentCount} args)";
    }
}

/// <summary>
/// One fixed parameter of a registered reader: how its argument is fetched
/// and what is done before storing it.
/// </summary>
/// <param name="Kind">How the fixed argument is fetched.</param>
/// <param name="Transform">What the reader applies to the value before
/// storing it.</param>
/// <param name="StoreIndex">Where the value lands in the binding's values,
/// independent of the arguments' order.</param>
public sealed record WeaponTaskParameterSlot(
    WeaponTaskParameterKind Kind,
    WeaponTaskParameterTransform Transform,
    int StoreIndex);
