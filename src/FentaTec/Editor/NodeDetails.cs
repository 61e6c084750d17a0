using System;
using FentaTec.UI.Editor.Widgets;

namespace FentaTec.Editor;

/// <summary>
/// What the detail panel shows: a key for its subject, and the action that builds the panel.
/// </summary>
internal sealed record NodeDetails(string Key, Action<PropertyGrid>? Build);
