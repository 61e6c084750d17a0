using FentaTec.Editor.Core.Missions;

namespace FentaTec.Editor.Panels;

/// <summary>One checker's finding, kept beside the name of the check that made it.</summary>
internal sealed record ProblemRow(string Check, MissionIssue Issue);
