namespace FentaTec.UI.Layout;

/// <summary>How a <see cref="GridLength"/> track is sized.</summary>
public enum GridUnit
{
    /// <summary>As large as its largest single-span child.</summary>
    Auto,

    /// <summary>A fixed length in design units.</summary>
    Absolute,

    /// <summary>A weighted share of the space left after the other tracks.</summary>
    Star,
}
