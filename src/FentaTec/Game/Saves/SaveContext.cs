using System;
using System.Collections.Generic;

namespace FentaTec.Game.Saves;

/// <summary>
/// One save build's inputs: the save version, the root position, the state answers, and every
/// registered section.
/// </summary>
public sealed class SaveContext
{
    /// <summary>
    /// Required so every header built by Info carries an explicit version.
    /// </summary>
    public required int Version { get; init; }
    public int? RootId { get; init; }

    /// <summary>The save header with the caller's mission and time.</summary>
    public SaveInfo Info(int missionId, int ticks) => new(Version, missionId, ticks, IsValid: true);
    public ISaveStates States { get; init; } = new TaskSaveStates();
    public IReadOnlyList<ISaveSection> Sections { get; init; } = [];
}

/// <summary>
/// The save-file header: its version, the mission, the elapsed ticks and whether it is valid.
/// </summary>
public readonly record struct SaveInfo(int Version, int MissionId, int Ticks, bool IsValid);
