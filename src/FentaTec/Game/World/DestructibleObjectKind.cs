namespace FentaTec.Game.World;

/// <summary>What a <see cref="DestructibleObject"/> is, as <see cref="DestructibleObjectRegistry"/> files it.</summary>
public enum DestructibleObjectKind
{
    /// <summary>A pane of glass, which shatters.</summary>
    Glass,
    /// <summary>An object that blows up, with or without a destroyed model.</summary>
    ExplodeObject,
    /// <summary>A vehicle, whose blast follows its body.</summary>
    Vehicle,
}
