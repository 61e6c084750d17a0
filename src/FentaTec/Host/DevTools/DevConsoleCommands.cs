/*
 * Registers the console commands that show and hide developer panels, reset their layout, pin
 * variables to the watch panel, filter and copy the scrollback, and inspect or act on world
 * entities. `Register` reads the model and the watch list from the panels once and captures them
 * in the command bodies. Everything else on the panels (windows, world, inspector, layer, theme)
 * is read each time a command runs, so members that are set later are seen by commands registered
 * earlier. Several commands print their result or an error through the command context and then
 * return early.
 */
using FentaTec.Core.Configuration;
using System.Globalization;

namespace FentaTec.Host.DevTools;

/// <summary>
/// The console's own commands that reach the world, the selection and the panels.
/// </summary>
internal sealed class DevConsoleCommands
{
    private readonly DevConsolePanels _panels;
    private readonly PromptEditor _editor;

    /// <summary>
    /// Keeps the panels and the prompt editor for the commands' later use; neither argument is
    /// checked for null here.
    /// </summary>
    public DevConsoleCommands(DevConsolePanels panels, PromptEditor editor)
    {
        _panels = panels;
        _editor = editor;
    }

    public void Register(ConsoleSystem console)
    {
        // Captured once: if the panels later hand out a different model or watch list, these
        // commands keep using the ones read here.
        ConsoleModel model = _panels.Model;
        ConsoleWatchList watch = _panels.WatchList;

        // Shows or hides any panel by name - the same door the window's close button uses.
        console.Commands.Add("con_panel", "Shows or hides a developer panel.",
            context =>
            {
                // An empty name cannot match a window and skips the pending branch, so it falls
                // through to printing the known panel names.
                string name = context[0];
                if (!_panels.Windows.TryGetValue(name, out FentaTec.UI.Widgets.UiWindow? window))
                {
                    // The world and the palette panels exist once the loop's adapters do - which
                    // is after the console scripts run - so naming one then is a request to be
                    // honoured when they do, not a name to report as unknown.
                    if (name.Length > 0 && _panels.Theme is null && DevConsolePanels.IsPanelName(name))
                    {
                        _panels.PendingOpen.Add(name);
                        return;
                    }

                    context.Print("Panels: " + string.Join(", ", DevConsolePanels.KnownPanels));
                    return;
                }

                string state = context[1];
                // Anything other than the four exact strings toggles the window, including no
                // second argument. The match is case-sensitive, so "ON" also toggles. For example,
                // `con_panel watch` on an open watch panel closes it.
                bool open = state switch
                {
                    "on" or "1" => true,
                    "off" or "0" => false,
                    _ => !window.IsOpen,
                };

                // Showing the palette goes through `OpenPalette` instead of `IsOpen`, and it
                // returns before the raise, the model update and the watch sync below. Hiding the
                // palette takes the normal path.
                if (open && string.Equals(name, "palette", StringComparison.OrdinalIgnoreCase))
                {
                    _panels.OpenPalette();
                    context.Print(name + " is shown.");
                    return;
                }

                window.IsOpen = open;

                // The watch panel's visibility is also kept in its variable, so the two stay in step.
                if (string.Equals(name, "watch", StringComparison.OrdinalIgnoreCase))
                {
                    DevConsoleCVars.WatchVisible.Value = open;
                }

                if (open)
                {
                    // `Layer` may be null, in which case the window opens without being raised.
                    // Showing any panel also sets the model open.
                    _panels.Layer?.Raise(window);
                    model.IsOpen = true;
                }

                context.Print(name + " is " + (open ? "shown" : "hidden") + ".");
            },
            "<console|cvars|watch|world|palette> [on|off]");

        // Recovery for a layout that has been dragged out of reach: forgetting it makes every
        // panel open in its place next time it is shown.
        console.Commands.Add("con_reset_layout", "Puts every developer panel back where it started.",
            _ =>
            {
                // The saved layout and the restored flag are cleared together.
                DevConsoleCVars.Layout.Value = string.Empty;
                _panels.LayoutRestored = false;
            });

        console.Commands.Add("watch", "Pins a variable to the watch panel.",
            context =>
            {
                string name = context[0];
                if (name.Length == 0)
                {
                    // With no argument, this lists the pinned names, comma-separated.
                    context.Print(watch.Names.Count == 0 ? "Nothing is pinned." : string.Join(", ", watch.Names));
                    return;
                }

                // When `Add` returns false, nothing is printed and the panel is not shown.
                if (watch.Add(name))
                {
                    // One command both pins the readout and shows it.
                    _panels.ShowPinned("watch", DevConsoleCVars.WatchVisible);
                    context.Print("Watching " + name + ".");
                }
            },
            "<variable>");

        console.Commands.Add("unwatch", "Unpins a variable from the watch panel.",
            context =>
            {
                // With no argument, this unpins everything instead of reporting a missing name.
                if (context[0].Length == 0)
                {
                    watch.Clear();
                    context.Print("Unpinned everything.");
                    return;
                }

                context.Print(watch.Remove(context[0]) ? "Unpinned " + context[0] + "." : context[0] + " was not pinned.");
            },
            "[variable]");

        // Any arguments are ignored.
        console.Commands.Add("palette", "Opens the command palette.", context => _panels.OpenPalette());

        console.Commands.Add("find_log", "Filters the scrollback to lines containing some text.",
            context =>
            {
                // Takes all text from the first argument on as the search. Empty text clears the
                // filter, and the count printed is of lines visible after filtering.
                model.Filter.Search = context.Rest(0);
                context.Print(model.Filter.Search.Length == 0
                    ? "Log filter cleared."
                    : $"Showing {model.VisibleLineIndices.Count} line(s) matching '{model.Filter.Search}'.");
            },
            "[text]");

        console.Commands.Add("ent_list", "Lists what is in the world.",
            context =>
            {
                IWorldInspector? world = _panels.World;
                if (world is null)
                {
                    context.Error("No world is loaded.");
                    return;
                }

                List<InspectableEntity> found = new();
                // `Describe` appends the entities that match the filter to the list.
                world.Describe(context.Rest(0), found);
                foreach (InspectableEntity entity in found)
                {
                    // Fixed-width columns keep the listing aligned: the id is right-aligned in 5
                    // characters, the kind is padded to 8 and the name to 28. For example, id 42
                    // prints as "   42". The invariant culture keeps number formatting the same in
                    // every locale.
                    context.Print(string.Create(CultureInfo.InvariantCulture, $"{entity.Id,5}  {entity.Kind,-8} {entity.Name,-28} {entity.State}"));
                }

                context.Print($"{found.Count} entity(ies).");
            },
            "[filter]");

        console.Commands.Add("ent_info", "Reports what is known about one entity.",
            context =>
            {
                IWorldInspector? world = _panels.World;
                if (world is null)
                {
                    context.Error("No world is loaded.");
                    return;
                }

                // Ids are parsed with the invariant culture, so input such as "abc" or "" prints
                // the usage text.
                if (!int.TryParse(context[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    context.Error("Usage: ent_info <id>");
                    return;
                }

                List<string> lines = new();
                world.Detail(id, lines);
                // An empty detail list is taken to mean the id names no entity.
                if (lines.Count == 0)
                {
                    context.Error($"No entity {id}.");
                    return;
                }

                foreach (string line in lines)
                {
                    context.Print(line);
                }
            },
            "<id>");

        console.Commands.Add("ent_select", "Marks an entity in the world and shows it in the World panel.",
            context =>
            {
                if (!int.TryParse(context[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    context.Error("Usage: ent_select <id>");
                    return;
                }

                InspectorBody? inspector = _panels.Inspector;
                if (inspector is null)
                {
                    // The world panel does not exist until the loop's adapters do - which is after
                    // the console scripts run - so selecting then is a request to be honoured
                    // when it does, not an error.
                    _panels.PendingSelection = id;
                    _panels.PendingOpen.Add("world");
                    return;
                }

                // If the inspector exists but its window does not, the selection below still
                // happens without anything being shown.
                if (_panels.InspectorWindow is not null)
                {
                    _panels.InspectorWindow.IsOpen = true;
                    model.IsOpen = true;
                }

                // The success message is printed right after `SelectWhenListed` is called.
                inspector.SelectWhenListed(id);
                context.Print($"Selected {id}.");
            },
            "<id>");

        console.Commands.Add("ent_goto", "Moves the free camera to look at an entity.",
            context =>
            {
                IWorldInspector? world = _panels.World;
                // A missing world and an unparsable id report the same usage message.
                if (world is null || !int.TryParse(context[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    context.Error("Usage: ent_goto <id>");
                    return;
                }

                context.Print(world.TryMoveCameraTo(id) ? $"Camera moved to {id}." : $"Could not reach {id}.");
            },
            "<id>", CommandOptions.Developer);

        console.Commands.Add("ent_teleport", "Moves the player to an entity.",
            context =>
            {
                IWorldInspector? world = _panels.World;
                if (world is null || !int.TryParse(context[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    context.Error("Usage: ent_teleport <id>");
                    return;
                }

                context.Print(world.TryTeleportPlayerTo(id) ? $"Teleported to {id}." : $"Could not reach {id}.");
            },
            "<id>", CommandOptions.Developer);

        console.Commands.Add("con_copy", "Copies the visible scrollback to the clipboard.",
            context =>
            {
                // A null `WriteClipboard` is reported as an error, and nothing is built or copied.
                Action<string>? clipboard = _editor.WriteClipboard;
                if (clipboard is null)
                {
                    context.Error("This platform has no clipboard.");
                    return;
                }

                System.Text.StringBuilder text = new();
                // Only the lines that the current log filter shows are copied, each followed by a
                // line break, so the copy matches what `find_log` left visible.
                foreach (int index in model.VisibleLineIndices)
                {
                    text.AppendLine(model.Lines[index].Text);
                }

                clipboard(text.ToString());
                context.Print($"Copied {model.VisibleLineIndices.Count} line(s).");
            });
    }
}
