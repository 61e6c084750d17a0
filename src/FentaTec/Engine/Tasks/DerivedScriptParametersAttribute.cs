namespace FentaTec.Engine.Tasks;

/// <summary>Marks a task class whose script-visible binding order is derived, never declared by the module.</summary>
/// <remarks>
/// A factory that translates a scene byte image's numeric layout declares the
/// shipped vocabulary by hand, while a mod may append fields past the shipped ones.
/// The module marks such a class; its own appended declarations then decide its
/// ordering.
/// </remarks>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class DerivedScriptParametersAttribute : Attribute;
