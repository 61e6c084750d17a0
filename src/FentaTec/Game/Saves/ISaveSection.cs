namespace FentaTec.Game.Saves;

/// <summary>
/// A named part of a save that is not a task's state: written as one or more calls of
/// <see cref="CallName"/>, and read back from each such call the save script makes.
/// </summary>
public interface ISaveSection
{
    /// <summary>The member-function name the section's calls go under.</summary>
    string CallName { get; }

    /// <summary>The section's calls, as script text.</summary>
    string Write();

    /// <summary>Takes one call of <see cref="CallName"/> from a save being loaded.</summary>
    void Read(ISaveArguments arguments);

    /// <summary>Called once every statement of the save has been read.</summary>
    void LoadDone();
}
