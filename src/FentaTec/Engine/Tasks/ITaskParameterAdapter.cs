namespace FentaTec.Engine.Tasks;

/// <summary>Applies parsed parameter values to a task.</summary>
public interface ITaskParameterAdapter
{
	/// <summary>Applies the values to the task.</summary>
	void Apply(TaskParameterValues values, GameTask task);
}
