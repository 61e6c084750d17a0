namespace FentaTec.Game.Multiplayer;

/// <summary>
/// The game files one side of a session holds, which a joining client compares against the
/// server's list (<see cref="SessionFileSync"/>).
/// </summary>
public interface ISessionFileSource
{
    /// <summary>The title the files are for, such as <c>igi1</c>.</summary>
    string TitleId { get; }

    /// <summary>The files under <paramref name="directory"/>, at any depth, as normalized paths.</summary>
    IEnumerable<string> ListFiles(string directory);

    /// <summary>A file's bytes, or null where it cannot be read.</summary>
    byte[]? Read(string path);
}
