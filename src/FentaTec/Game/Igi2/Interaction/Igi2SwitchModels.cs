using System;
using System.Collections.Generic;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>Picks the model variant of a placement from the switch with the same level id; placements without variants, or without such a switch, get <c>-1</c>.</summary>
public sealed class Igi2SwitchModels : IPlacementVariant
{
    private readonly IReadOnlyDictionary<int, Igi2SwitchTask> _switches;

    /// <param name="switches">The switches keyed by level id.</param>
    public Igi2SwitchModels(IReadOnlyDictionary<int, Igi2SwitchTask> switches)
    {
        _switches = switches;
    }

    /// <inheritdoc />
    public int VariantOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // A placement with variants whose level id has no switch also gets -1, as does one without
        // variants.
        return placement.Variants is not null && _switches.TryGetValue(placement.LevelId, out Igi2SwitchTask entry)
            ? entry.ModelSlot
            : -1;
    }
}
