namespace FentaTec.Engine.Tasks;

/// <summary>Visits tasks.</summary>
public interface ITaskVisitor
{
	/// <summary>Visits one task.</summary>
	void Visit(GameTask task);
}
