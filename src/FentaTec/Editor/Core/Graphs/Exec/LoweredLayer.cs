using FentaTec.Editor.Core.Missions;

namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// A flow lowered from graph back to one layer <see cref="ExecLayer.Next">Next</see> pin:
/// the ordered task calls and the drives holding their settings on tape.
///
/// <see cref="Drives"/> maps a call and the pin it enters through to the name that drive was
/// WRITTEN under — the spelling a wire requests, not the Setting it resolved to, which
/// reads identically. An Intermission's block grammar holds back only its constructor calls,
/// so two calls of one task produce two drives apart, kept apart here. <see cref="Generated"/>
/// is <see cref="ExecLayer.Generated"/>, unchanged.
/// </summary>
public sealed record LoweredLayer(
	IReadOnlyList<MissionTask> Tasks,
	IReadOnlyDictionary<(MissionTask Task, string Pin), string> Drives,
	IReadOnlyDictionary<string, List<int>> Generated);
