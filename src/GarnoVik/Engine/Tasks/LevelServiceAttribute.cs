namespace GarnoVik.Engine.Tasks;

/// <summary>
/// Marks a property as a level-scoped service.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class LevelServiceAttribute : Attribute
{
}
