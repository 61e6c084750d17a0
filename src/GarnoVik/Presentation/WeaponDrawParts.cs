namespace GarnoVik.Presentation;

/// <summary>What part of a weapon to draw.</summary>
public enum WeaponDrawParts
{
    /// <summary>Everything.</summary>
    All,

    /// <summary>Just the body, no muzzle flashes.</summary>
    BodyOnly,

    /// <summary>Just the flame.</summary>
    FlameOnly
}
