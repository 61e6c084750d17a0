namespace FentaTec.Game.Computer;

/// <summary>
/// The menu a computer screen's save flow stands in (<see cref="ComputerSaveFlow.State"/>).
/// </summary>
public enum ComputerSaveState
{
    /// <summary>No save menu open.</summary>
    None,
    /// <summary>The save menu's first page: upload or download.</summary>
    Main,
    /// <summary>The slot list for a new save.</summary>
    Upload,
    /// <summary>The slot list for loading a save.</summary>
    Download,
    /// <summary>Asking whether to write over a taken slot.</summary>
    Overwrite,
    /// <summary>The bar filling while a save is written.</summary>
    Uploading,
    /// <summary>A finished upload, shown for <see cref="ComputerSaveFlow.CompleteTicks"/>.</summary>
    Complete,
}

/// <summary>What choosing a slot in the save flow leads to (<see cref="ComputerSaveFlow.Choose"/>).</summary>
public enum ComputerSaveChoice
{
    /// <summary>Nothing happens.</summary>
    None,
    /// <summary>The slot holds no save to load.</summary>
    Empty,
    /// <summary>A new save goes into a free slot.</summary>
    Upload,
    /// <summary>A new save would write over a taken slot.</summary>
    Overwrite,
    /// <summary>The slot's save is loaded.</summary>
    Download,
}
