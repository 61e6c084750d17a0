using System;
using System.Collections.Generic;
using System.IO;
using GarnoVik.Core;
using GarnoVik.Engine.Vfs;
using GarnoVik.Game.Igi2.Missions;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>
/// Serves <c>MISSION</c> from the mission directory, substituting the generic AI scripts
/// for the numbered soldier and squad scripts under <c>ai/</c>.
/// </summary>
public sealed class Igi2HostMissionDevice : IFileDevice
{
    /// <summary>The device's name.</summary>
    public const string DeviceName = "MISSION";

    private readonly LocalFileDevice _mission;
    private readonly Igi2GenericScripts _scripts;

    /// <summary>
    /// Per-soldier scripts, served in place of the generic soldier script.
    /// </summary>
    public IDictionary<int, byte[]> SoldierScripts { get; } = new Dictionary<int, byte[]>();

    /// <summary>
    /// Binds a mission directory.
    /// </summary>
    /// <param name="missionDirectory">The unpacked mission directory.</param>
    /// <param name="scripts">The generic scripts to serve.</param>
    public Igi2HostMissionDevice(string missionDirectory, Igi2GenericScripts scripts)
    {
        ArgumentException.ThrowIfNullOrEmpty(missionDirectory);
        _mission = new LocalFileDevice(missionDirectory, DeviceName);
        _scripts = scripts ?? throw new ArgumentNullException(nameof(scripts));
    }

    public string Name => DeviceName;

    public bool Exists(string path)
    {
        // Substituted scripts count as existing even when the mission directory lacks the file.
        return Script(path) is not null || _mission.Exists(path);
    }

    public bool TryOpenRead(string path, out Stream? stream)
    {
        if (Script(path) is { } bytes)
        {
            // Each open gets its own read-only stream over the shared bytes, so callers cannot
            // write to the generic script.
            stream = new MemoryStream(bytes, writable: false);
            return true;
        }

        return _mission.TryOpenRead(path, out stream);
    }

    /// <summary>
    /// Listings come only from the mission directory and never include substituted scripts.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern) =>
        _mission.EnumerateFiles(path, searchPattern);

    public IEnumerable<string> EnumerateDirectories(string path) => _mission.EnumerateDirectories(path);

    private byte[]? Script(string path)
    {
        string normalized = ResourcePath.Normalize(path).TrimStart('/');
        if (!normalized.StartsWith("ai/", StringComparison.OrdinalIgnoreCase) ||
            !normalized.EndsWith(".qvm", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Drops the leading "ai/" (3 chars) and the trailing ".qvm" (4 chars), so "ai/12.qvm"
        // leaves "12".
        ReadOnlySpan<char> stem = normalized.AsSpan(3, normalized.Length - 7);
        if (stem.StartsWith("squad_".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            // Only "squad_" followed by an integer is replaced. Any other squad-like name falls
            // through to the mission directory.
            return int.TryParse(stem[6..], out _)
                ? _scripts.Squad
                : null;
        }

        if (!int.TryParse(stem, out int soldier))
        {
            return null;
        }

        // A per-soldier entry takes precedence over the generic soldier script.
        return SoldierScripts.TryGetValue(soldier, out var own) ? own : _scripts.Soldier;
    }
}
