namespace FentaTec.Engine.Titles;

/// <summary>Write surface available while a content module constructs its tables.</summary>
public interface IServiceCollector
{
	/// <summary>Registers an already-built table service.</summary>
	void Provide<T>(T service) where T : class;

	/// <summary>Returns an existing service or creates, validates and records it.</summary>
	T GetOrProvide<T>(Func<T> factory) where T : class;
}
