using FentaTec.Core;
using FentaTec.Engine.Vfs;

namespace FentaTec.Game.Ai;

/// <summary>
/// The MISSION device, serving a soldier's AI bytecode as ai/&lt;id&gt;.qvm.
/// A registered soldier script wins; otherwise the Fallback delegate may supply one, and everything else
/// is read from the mission's own directory.
///
/// <paramref name="missionDirectory"/> is the running mission's directory, or null when there is none.
/// </summary>
public class AiScriptDevice(string? missionDirectory = null) : IFileDevice
{
    /// <summary>
    /// The device answers to this name, and the local device for the mission directory is given the
    /// same name so paths resolve under it.
    /// </summary>
    public const string DeviceName = "MISSION";

    public IDictionary<int, byte[]> SoldierScripts { get; } = new Dictionary<int, byte[]>();

    /// <summary>
    /// With no mission directory, only registered scripts and Fallback can answer; listings are
    /// then empty.
    /// </summary>
    private readonly LocalFileDevice? _mission = string.IsNullOrEmpty(missionDirectory)
        ? null
        : new LocalFileDevice(missionDirectory, DeviceName);

    public string Name => DeviceName;

    /// <summary>
    /// A registered or fallback script counts as present even when no file exists on disk.
    /// </summary>
    public bool Exists(string path) => Script(path) is not null || _mission?.Exists(path) == true;

    public bool TryOpenRead(string path, out Stream? stream)
    {
        if (Script(path) is { } built)
        {
            // Read-only so a reader cannot change the registered bytes through the stream.
            stream = new MemoryStream(built, writable: false);
            return true;
        }

        // Set first so the out parameter has a value when there is no mission device.
        stream = null;
        return _mission?.TryOpenRead(path, out stream) == true;
    }

    /// <summary>
    /// Listings show only files on disk; in-memory scripts never appear here.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
        => _mission?.EnumerateFiles(path, searchPattern) ?? [];

    public IEnumerable<string> EnumerateDirectories(string path) => _mission?.EnumerateDirectories(path) ?? [];

    /// <summary>The bytecode to serve for a script of this stem when no soldier script is registered for it, or null to miss.</summary>
    protected virtual byte[]? Fallback(ReadOnlySpan<char> stem) => null;

    private byte[]? Script(string path)
    {
        // Matching ignores case and a leading slash, so "/AI/7.QVM" finds the script for id 7.
        string local = ResourcePath.Normalize(path).TrimStart('/');
        if (!local.StartsWith("ai/", StringComparison.OrdinalIgnoreCase)
            || !local.EndsWith(".qvm", StringComparison.OrdinalIgnoreCase))
            return null;

        // Drops the three-character "ai/" and four-character ".qvm": "ai/42.qvm" has length 9,
        // giving stem "42".
        var stem = local.AsSpan(3, local.Length - 7);
        // A stem that is not an integer, or an id with no registered script, goes to Fallback; a
        // registered script always takes precedence over it.
        return int.TryParse(stem, out int id) && SoldierScripts.TryGetValue(id, out byte[]? own) ? own : Fallback(stem);
    }
}
