namespace GarnoVik.Engine.Tasks;

/// <summary>
/// Marks an engine task class as one whose script parameter schema is **computed by code** —
/// supplied by its own <c>ScriptParameters</c> override — rather than read from the class's
/// static body. The marker lets a drift check tell a *legitimately empty* declared schema (a task
/// with no scriptable values) apart from a broken scan or a forgotten declaration.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class DerivedScriptParametersAttribute : Attribute
{
}
