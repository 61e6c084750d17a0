namespace FentaTec.Engine.Resources;

/// <summary>
/// One registered override directory: a folder tree whose files overlay the base resources'
/// assets by name.
/// </summary>
/// <param name="Id">The caller-chosen key.</param>
/// <param name="Name">The caller-chosen display name.</param>
/// <param name="Root">Full name of the folder whose subfolders mirror assets.</param>
/// <param name="Enabled">Whether the layer is consulted; toggling never un-registers it.</param>
public sealed record class OverrideLayer(string Id, string Name, string Root, bool Enabled = true);
