namespace FentaTec.Engine.Tasks;

/// <summary>
/// Marks a property of a level task as a service resolved from an
/// <c>FentaTec.Engine.Titles.IServiceCatalog</c> at level start.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class LevelServiceAttribute : Attribute
{
}
