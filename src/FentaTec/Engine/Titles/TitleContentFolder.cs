namespace FentaTec.Engine.Titles;

/// <summary>
/// One of a title's content folders — a base game, an expansion, or a
/// mod — as a title serves it back through
/// <see cref="IGameTitleRuntime.ContentFolders"/>. Id identifies the
/// folder; Name is its display name; Root the host directory it is
/// served from.
/// </summary>
public sealed record TitleContentFolder(string Id, string Name, string Root);
