namespace GarnoVik.Engine.Resources;

public enum ResourceKind
{
    /// <summary>A <c>.ilff</c>.</summary>
    Container,

    /// <summary>The model inside it.</summary>
    Body,

    /// <summary>A plain file with no container in front of it.</summary>
    RawFile,

    /// <summary>A level folder.</summary>
    Path = 4,

    /// <summary>Text keyed by a hash.</summary>
    ContextString
}
