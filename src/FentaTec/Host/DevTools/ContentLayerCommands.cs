/*
 * Provides two developer console commands, 'overrides' and 'content', over the current resource
 * override layers, plus a Report method that logs the result of a scan. Every access to the
 * overrides or the registry calls its delegate again, so each command works on whatever instance
 * the delegate returns at that moment. Both rescanning and switching a layer first change the
 * layer state, then call reapply, and then print the scan result and the summary that reapply
 * returns, to the console and to the log.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;

namespace FentaTec.Host.DevTools;

/// <summary>
/// Console commands over the live <see cref="ResourceOverrides"/>.
///
/// 'overrides' rescans the content folder and reloads whatever changed, so a
/// file dropped there shows up without restarting. 'content' manages the
/// layers on their own, and changing one runs the game's reapply.
/// </summary>
internal sealed class ContentLayerCommands
{
    private readonly Func<ResourceOverrides> overrides;
    private readonly Func<ResourceRegistry> resources;
    /// <summary>
    /// Returns a summary string, which is appended after the scan result once a rescan or a layer
    /// switch has finished.
    /// </summary>
    private readonly Func<string> reapply;
    private readonly IFentaTecLogger logger;

    public ContentLayerCommands(
        Func<ResourceOverrides> overrides,
        Func<ResourceRegistry> resources,
        Func<string> reapply,
        IFentaTecLogger logger)
    {
        this.overrides = overrides;
        this.resources = resources;
        this.reapply = reapply;
        this.logger = logger;
    }

    private ResourceOverrides Overrides => overrides();

    private ResourceRegistry Resources => resources();

    /// <summary>
    /// Logs what a rescan turned up. A clean pass only gets a debug line, so the
    /// log is not padded with the same "nothing changed" line on every start.
    /// </summary>
    public void Report(ResourceOverrides.ScanResult scan)
    {
        IReadOnlyList<ResourceOverrides.LayerInfo> layers = Overrides.Layers;

        // A scan that found nothing and moved nothing only writes a debug line and skips the
        // per-layer listing.
        if (scan.Total == 0 && !scan.Moved)
        {
            logger.Debug("Overrides", $"No overrides in {layers.Count} content layer(s).");
            return;
        }

        logger.Information("Overrides", $"{scan} across {layers.Count} content layer(s).");

        foreach (ResourceOverrides.LayerInfo layer in layers)
        {
            logger.Information("Overrides", "  " + Describe(layer));
        }
    }

    private static string Describe(ResourceOverrides.LayerInfo layer)
    {
        // "ON " carries a trailing space so it is as wide as "OFF", which keeps the layer names in
        // one column.
        string state = layer.Enabled ? "ON " : "OFF";
        string root = layer.Root is null ? string.Empty : $"  ({layer.Root})";
        return $"{state}  {layer.Name} [{layer.Id}]: {layer.Files} file(s), wins {layer.Wins}{root}";
    }

    public void Register(ConsoleSystem console)
    {
        console.Commands.Add(
            "overrides",
            "Rescans the content layers and reloads whatever changed. 'list' reports what is there.",
            context =>
            {
                // Only an exact lowercase "list" lists. Any other first argument, or none at all,
                // falls through to a rescan.
                if (context.Count > 0 && context[0] == "list")
                {
                    ListOverrides(context);
                    return;
                }

                Rescan(context);
            },
            usage: "[list]");

        console.Commands.Add(
            "content",
            "Lists the content layers (top wins), their conflicts, and switches a layer on or off live.",
            context =>
            {
                // With no arguments the verb is empty, and the empty case lists the layers, just
                // as "list" does.
                var verb = context.Count > 0 ? context[0].ToLowerInvariant() : string.Empty;

                switch (verb)
                {
                    case "list":
                    case "":
                        ListLayers(context);
                        break;

                    case "conflicts":
                        ListConflicts(context, context.Count > 1 ? context[1] : null);
                        break;

                    case "rescan":
                        Rescan(context);
                        break;

                    case "toggle":
                    case "on":
                    case "off":
                        SwitchLayer(context, verb, context.Count > 1 ? context[1] : string.Empty);
                        break;

                    default:
                        // The context can't be empty here because the empty verb is handled above.
                        // The warning echoes the argument in its original casing.
                        context.Warn($"Unknown content command '{context[0]}'.");
                        break;
                }
            },
            usage: "[list | conflicts [filter] | on <#|id> | off <#|id> | toggle <#|id> | rescan]");
    }

    private void ListLayers(ConsoleCommandContext context)
    {
        IReadOnlyList<ResourceOverrides.LayerInfo> layers = Overrides.Layers;

        if (layers.Count == 0)
        {
            context.Print("No content layers.");
            return;
        }

        context.Print(
            $"{layers.Count} content layer(s), top wins; {Overrides.Count} path(s) overridden" +
            (Overrides.Bypassed ? " -- all bypassed (F8 / r_overrides 0)." : "."));

        for (var i = 0; i < layers.Count; i++)
        {
            // The number is what 'content on 2' takes, so double-digit layers
            // have to line up on it.
            var line = $"  {i + 1,2}. {Describe(layers[i])}";
            context.Print(line);
            logger.Information("Overrides", line);
        }
    }

    private void ListConflicts(ConsoleCommandContext context, string? filter)
    {
        // Winner and Covered on each conflict are indexes into this list, so the list is read once
        // and used for every name lookup below.
        IReadOnlyList<ResourceOverrides.LayerInfo> layers = Overrides.Layers;
        IReadOnlyList<ResourceOverrides.Conflict> conflicts = Overrides.Conflicts();

        if (!string.IsNullOrEmpty(filter))
        {
            conflicts = conflicts
                .Where(conflict => conflict.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // The count is taken after filtering but before the cap of 40, so it can be higher than
        // the number of lines printed.
        context.Print($"{conflicts.Count} path(s) carried by more than one enabled layer.");

        foreach (ResourceOverrides.Conflict conflict in conflicts.Take(40))
        {
            var carried = string.Join(", ", conflict.Covered.Select(layer => layers[layer].Name));

            var line = $"  {conflict.Path}  <- {layers[conflict.Winner].Name} (covers {carried})";
            context.Print(line);
            logger.Information("Overrides", line);
        }

        if (conflicts.Count > 40)
        {
            context.Print($"  ... and {conflicts.Count - 40} more.");
        }
    }

    private void SwitchLayer(ConsoleCommandContext context, string verb, string which)
    {
        // A negative index means nothing matched, and this includes 'content on' given with no
        // layer argument.
        var index = Overrides.Find(which);
        if (index < 0)
        {
            context.Warn($"No content layer '{which}'. 'content' lists them.");
            return;
        }

        ResourceOverrides.LayerInfo layer = Overrides.Layers[index];

        // Toggle flips the current state, so toggling a layer that is off turns it on. "on" and
        // "off" set the state directly, even when it is already that way.
        var enable = verb switch
        {
            "on" => true,
            "off" => false,
            _ => !layer.Enabled
        };

        // The layer is switched by its Id, not by the index the user typed. The out scan reports
        // what the switch changed.
        Overrides.SetEnabled(layer.Id, enable, out ResourceOverrides.ScanResult scan);

        // Reapply runs after SetEnabled so that the game picks up the new set of layers.
        var summary = reapply();
        var line = $"{layer.Name} {(enable ? "on" : "off")}: {scan}; {summary}";

        // While overrides are bypassed the switch is still stored, and this note explains why
        // nothing visible changes.
        if (Overrides.Bypassed)
        {
            line += " Every layer is bypassed until F8 / r_overrides 1.";
        }

        context.Print(line);
        logger.Information("Overrides", line);
    }

    private void Rescan(ConsoleCommandContext context)
    {
        // The rescan comes before reapply so that reapply works on the files just found.
        var scan = Overrides.Rescan();
        var summary = reapply();

        var line = $"{scan}; {summary}";
        context.Print(line);
        logger.Information("Overrides", line);
    }

    private void ListOverrides(ConsoleCommandContext context)
    {
        // The counts are logged even when overrides are inactive. Only the lines printed below are
        // skipped in that case.
        logger.Information(
            "Overrides",
            $"{Overrides.Count} override(s) across {Overrides.Layers.Count} layer(s); " +
            $"{Resources.OverriddenCount} standing in for a shipped asset.");

        // When inactive, the message tells a global bypass apart from layers that simply have no
        // overrides enabled.
        if (!Overrides.IsActive)
        {
            context.Print(Overrides.Bypassed
                ? "Overrides are bypassed (F8)."
                : "No overrides in any enabled layer.");
            return;
        }

        IReadOnlyList<ResourceOverrides.LayerInfo> layers = Overrides.Layers;
        // Sorting ignores case, so paths that differ only in case sit side by side and the order
        // stays the same between runs.
        var paths = Overrides.Paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();

        // At most 40 paths are printed, and only the first 10 of them are also written to the log.
        for (var i = 0; i < Math.Min(paths.Length, 40); i++)
        {
            // A negative index gives a line with the path alone and no winning layer.
            var index = Overrides.LayerOf(paths[i]);

            // Which layer wins is the line that matters when two of them stack.
            var line = index < 0
                ? $"  {paths[i]}"
                : $"  {paths[i]}  <- {layers[index].Name}";

            context.Print(line);

            if (i < 10)
            {
                logger.Information("Overrides", line);
            }
        }

        // With 55 paths, 40 are printed and this line reports "... and 15 more."
        if (paths.Length > 40)
        {
            context.Print($"  ... and {paths.Length - 40} more.");
        }
    }
}
