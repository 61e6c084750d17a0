namespace FentaTec.UI.Widgets;

/// <summary>The shape a <see cref="ListCard"/> draws beside its tag.</summary>
public enum ListCardMark
{
    /// <summary>No mark.</summary>
    None,

    /// <summary>A tick: finished.</summary>
    Done,

    /// <summary>A play triangle: available to start.</summary>
    Open,

    /// <summary>A padlock: not yet available.</summary>
    Locked,

    /// <summary>Same as <see cref="Done"/>.</summary>
    Completed = Done,

    /// <summary>Same as <see cref="Open"/>.</summary>
    Play = Open,
}
