namespace FentaTec.Core.Configuration;

/// <summary>A variable restricted to the defined members of an enum.</summary>
public sealed class EnumCVar<TEnum> : CVar<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>Discovery strings, computed once rather than on every query.</summary>
    private static readonly TEnum[] Values = Enum.GetValues<TEnum>();
    /// <summary>
    /// Render is built from the same Values array, so ValueChoices lines up index for index with
    /// Choices.
    /// </summary>
    private static readonly string[] RenderedValues = Array.ConvertAll(Values, Render);

    public EnumCVar(string name, TEnum defaultValue, CVarOptions flags = CVarOptions.None, string help = "")
        : base(name, defaultValue, flags, help)
    {
    }

    public IReadOnlyList<TEnum> Choices => Values;

    /// <summary>Lower-case member names, so the registry document lists what a user may type.</summary>
    public override string RangeText => string.Join(" | ", RenderedValues);

    public override IReadOnlyList<string> ValueChoices => RenderedValues;

    protected override string FriendlyTypeName => typeof(TEnum).Name;

    protected override bool TryParse(string text, out TEnum value)
    {
        // TryParse also accepts numeric text, so IsDefined rejects any number that is not a
        // declared member.
        return Enum.TryParse(text.Trim(), ignoreCase: true, out value) && Enum.IsDefined(value);
    }

    protected override string Format(TEnum value)
    {
        return Render(value);
    }

    private static string Render(TEnum value)
    {
        // Saved and listed values are lower-case, and parsing ignores case, so "High" and "high"
        // both load.
        return value.ToString().ToLowerInvariant();
    }
}
