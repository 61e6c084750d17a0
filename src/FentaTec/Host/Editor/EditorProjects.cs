using FentaTec.Core.Configuration;
using FentaTec.Game.World;

namespace FentaTec.Host.Editor;

/// <summary>Where this copy keeps the projects the editor makes, per title: a folder under the user directory that
/// neither the install nor the build is written into, so an edit accumulates rather than being cleared when the
/// editor drops its working copy.</summary>
public static class EditorProjects
{
    /// <summary>A project root's own loose-art folder: art imported or painted, loose under one tree in exactly
    /// the layout it travels in.</summary>
    public const string FilesFolder = "files";
    /// <summary>The layer a project's edits go over when no project has been chosen.</summary>
    public const string DefaultLayerId = "editor-default";

    /// <summary>
    /// For example &lt;user&gt;/editor/projects/&lt;titleId&gt;/default; titleId is used as a
    /// folder name as given.
    /// </summary>
    public static string DefaultRoot(string titleId) => Path.Combine(SettingsPaths.GetUserDirectory(), "editor", "projects", titleId, "default");
    /// <summary>A project's loose-art root — see <see cref="FilesFolder"/>.</summary>
    public static string DefaultFiles(string titleId) => Path.Combine(DefaultRoot(titleId), FilesFolder);

}
