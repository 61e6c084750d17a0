namespace FentaTec.Game.Weapons;

/// <summary>How a weapon task parameter is stored in the task's record.</summary>
public enum WeaponTaskParameterKind
{
    Int32,
    Real32,
    /// <summary>Text in a fixed 16-byte field.</summary>
    String16,
}

/// <summary>What is done to a weapon task parameter's value between the script and the store.</summary>
public enum WeaponTaskParameterTransform
{
    None,
    /// <summary>An angle kept as the tangent of its half.</summary>
    HalfAngleTangent,
}
