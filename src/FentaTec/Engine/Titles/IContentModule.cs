namespace FentaTec.Engine.Titles;

/// <summary>
/// Contributes native methods and checkpointable table loaders for one
/// game-family capability without naming a concrete title.
/// </summary>
public interface IContentModule
{
	/// <summary>Stable diagnostic name, not a title identifier.</summary>
	string Name { get; }

	/// <summary>Registers native methods and extensible namespaces.</summary>
	void Register(ContentRegistrationContext context);

	/// <summary>Loads the module's tables when the host has checkpoint data.</summary>
	void LoadTables(ContentLoadContext context);
}
