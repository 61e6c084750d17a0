/*
 * Stores the settings of one ammo type: its ID, casing and pickup model names, tracer switches and
 * colours, and shop data. Values arrive in two ways: positionally from a script argument reader in
 * BindScriptParameters, or one at a time by display name through TryGetScriptValue and
 * TrySetScriptValue. Both name lookups use the same display texts as GeneratedScriptParameters and
 * the ScriptParam attributes. There are fourteen parameters, and any other name is passed to the
 * base task. The class only holds and exposes these values.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>Igi 2.Task: AmmoType.</summary>
public sealed class Igi2AmmoTypeTask : Igi2Task
{
    public const string TypeName = "AmmoType";

    /// <summary>
    /// The attribute's display text is the key shared with the parameter list and both switch
    /// statements. Renaming it in one place without the others breaks lookup by name.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Ammo ID")]
    public string AmmoId { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Casing Model")]
    public string CasingModel { get; set; } = string.Empty;

    /// <summary>
    /// The script name "Model (Used for ammopickup)" differs from the property name ModelForPickup.
    /// Callers going through the name-based methods must use the script text.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Model (Used for ammopickup)")]
    public string ModelForPickup { get; set; } = string.Empty;

    /// <summary>
    /// Every default here (false, 0 or empty) stays in place until BindScriptParameters or
    /// TrySetScriptValue writes a value.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Enable Tracer")]
    public bool EnableTracer { get; set; } = false;

    [ScriptParam(ScriptParamType.Bool8, "Used for Accuracy-Score")]
    public bool UsedForAccuracyScore { get; set; } = false;

    [ScriptParam(ScriptParamType.Int32, "Tracer Start R")]
    public int TracerStartR { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Tracer Start G")]
    public int TracerStartG { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Tracer Start B")]
    public int TracerStartB { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Tracer End R")]
    public int TracerEndR { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Tracer End G")]
    public int TracerEndG { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Tracer End B")]
    public int TracerEndB { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Shop price")]
    public int ShopPrice { get; set; } = 0;

    [ScriptParam(ScriptParamType.Int32, "Shop amount")]
    public int ShopAmount { get; set; } = 0;

    [ScriptParam(ScriptParamType.VarString, "Shop Name Resource")]
    public string ShopNameResource { get; set; } = string.Empty;

    /// <summary>
    /// Every instance returns the same static array, so nothing may modify it per task.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
    /// <summary>
    /// The order of this list must match the read order in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = [new("Ammo ID", ScriptParamType.VarString), new("Casing Model", ScriptParamType.VarString), new("Model (Used for ammopickup)", ScriptParamType.VarString), new("Enable Tracer", ScriptParamType.Bool8), new("Used for Accuracy-Score", ScriptParamType.Bool8), new("Tracer Start R", ScriptParamType.Int32), new("Tracer Start G", ScriptParamType.Int32), new("Tracer Start B", ScriptParamType.Int32), new("Tracer End R", ScriptParamType.Int32), new("Tracer End G", ScriptParamType.Int32), new("Tracer End B", ScriptParamType.Int32), new("Shop price", ScriptParamType.Int32), new("Shop amount", ScriptParamType.Int32), new("Shop Name Resource", ScriptParamType.VarString)];

    /// <summary>
    /// Values are read positionally in the declared order; both flags are read as single-byte
    /// booleans.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any property is touched. If a later read throws partway, the
        // properties already read keep their new values and the rest keep their old ones.
        ArgumentNullException.ThrowIfNull(reader);
        AmmoId = reader.ReadString();
        CasingModel = reader.ReadString();
        ModelForPickup = reader.ReadString();
        // The two flags sit between the model strings and the colour integers. Reading them with a
        // wider reader call would misalign every value that follows.
        EnableTracer = reader.ReadBool8();
        UsedForAccuracyScore = reader.ReadBool8();
        // Tracer colours are kept as separate integers for the start and end, with no range checks
        // here.
        TracerStartR = reader.ReadInt32();
        TracerStartG = reader.ReadInt32();
        TracerStartB = reader.ReadInt32();
        TracerEndR = reader.ReadInt32();
        TracerEndG = reader.ReadInt32();
        TracerEndB = reader.ReadInt32();
        // The shop values come after all six tracer channels, so adding a colour channel would
        // shift the price, the amount and the resource name.
        ShopPrice = reader.ReadInt32();
        ShopAmount = reader.ReadInt32();
        ShopNameResource = reader.ReadString();
    }

    /// <summary>
    /// Int and bool properties come back boxed, so the returned object is a copy. Changing it does
    /// not change the task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch(name)
        {
            case "Ammo ID":
                value = AmmoId;
                return true;
            case "Casing Model":
                value = CasingModel;
                return true;
            case "Model (Used for ammopickup)":
                value = ModelForPickup;
                return true;
            case "Enable Tracer":
                value = EnableTracer;
                return true;
            case "Used for Accuracy-Score":
                value = UsedForAccuracyScore;
                return true;
            case "Tracer Start R":
                value = TracerStartR;
                return true;
            case "Tracer Start G":
                value = TracerStartG;
                return true;
            case "Tracer Start B":
                value = TracerStartB;
                return true;
            case "Tracer End R":
                value = TracerEndR;
                return true;
            case "Tracer End G":
                value = TracerEndG;
                return true;
            case "Tracer End B":
                value = TracerEndB;
                return true;
            case "Shop price":
                value = ShopPrice;
                return true;
            case "Shop amount":
                value = ShopAmount;
                return true;
            case "Shop Name Resource":
                value = ShopNameResource;
                return true;
            default:
                // For unknown names, both the return value and the out value come from the base
                // task.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Values must match the property type exactly, for example a boxed int for colours and prices;
    /// any other type returns false with no change.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch(name)
        {
            // Names are matched by exact, case-sensitive text including spaces and punctuation;
            // unknown names go to the base task.
            case "Ammo ID":
                if (value is string ammoid) { AmmoId = ammoid; return true; } return false;
            case "Casing Model":
                if (value is string casingmodel) { CasingModel = casingmodel; return true; } return false;
            case "Model (Used for ammopickup)":
                if (value is string modelforpickup) { ModelForPickup = modelforpickup; return true; } return false;
            case "Enable Tracer":
                // Only a boxed bool is accepted. A boxed int 1, for example, returns false and
                // leaves EnableTracer unchanged.
                if (value is bool entracer) { EnableTracer = entracer; return true; } return false;
            case "Used for Accuracy-Score":
                if (value is bool usedforaccuracyscore) { UsedForAccuracyScore = usedforaccuracyscore; return true; } return false;
            case "Tracer Start R":
                // Only a boxed int passes. A byte or long colour value, such as (byte)255, returns
                // false and leaves TracerStartR unchanged.
                if (value is int tracerstartr) { TracerStartR = tracerstartr; return true; } return false;
            case "Tracer Start G":
                if (value is int tracerstartg) { TracerStartG = tracerstartg; return true; } return false;
            case "Tracer Start B":
                if (value is int tracerstartb) { TracerStartB = tracerstartb; return true; } return false;
            case "Tracer End R":
                if (value is int tracerendr) { TracerEndR = tracerendr; return true; } return false;
            case "Tracer End G":
                if (value is int tracerendg) { TracerEndG = tracerendg; return true; } return false;
            case "Tracer End B":
                if (value is int tracerendb) { TracerEndB = tracerendb; return true; } return false;
            case "Shop price":
                if (value is int shopprice) { ShopPrice = shopprice; return true; } return false;
            case "Shop amount":
                if (value is int shopamount) { ShopAmount = shopamount; return true; } return false;
            case "Shop Name Resource":
                if (value is string shopnameresource) { ShopNameResource = shopnameresource; return true; } return false;
            default:
                // Because a known name with a wrong-typed value returns false without reaching the
                // base, a false result does not show whether the name was recognised.
                return base.TrySetScriptValue(name, value);
        }
    }
}
