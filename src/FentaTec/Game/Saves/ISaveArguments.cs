namespace FentaTec.Game.Saves;

/// <summary>
/// The arguments of one statement of a save script, read by position whether the script is text
/// or compiled.
/// </summary>
public interface ISaveArguments
{
    int Count { get; }

    int GetInt32(int index);

    double GetReal(int index);

    string GetText(int index);
}
