using FentaTec.Editor.Core.Missions;

namespace FentaTec.Editor;

/// <summary>One navigation task's graph: the task, its file, and how many nodes and links it has.</summary>
internal sealed record NavGraphBuilt(MissionTask Task, byte[]? File, int Nodes, int Links);
