namespace FentaTec.Modding;

/// <summary>The logic-script values a mod supplies, made through <see cref="IModBuilder.Scripts"/>.</summary>
public sealed class ModScripts
{
    private readonly Func<ModContentModule> _module;

    internal ModScripts(Func<ModContentModule> module) => _module = module;

    /// <summary>
    /// Registers <paramref name="value"/> under <paramref name="name"/>, which a logic script then refers to by name.
    /// </summary>
    public ModScripts Constant(string name, int value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // The name and value are captured now and registered only when Register runs, in call
        // order among this mod's registrations.
        _module().Registrations.Add(context => context.Natives.RegisterConstant(name, value));
        return this;
    }
}
