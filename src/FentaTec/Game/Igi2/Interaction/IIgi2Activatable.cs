using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// An object a player can activate.
/// </summary>
public interface IIgi2Activatable
{
    /// <summary>Gets the object's centre.</summary>
    Vector3d Centre { get; }

    /// <summary>Gets the object's radius.</summary>
    float Radius { get; }

    /// <summary>Gets the cursor mode the object shows.</summary>
    Igi2ActivateKind Kind { get; }

    /// <summary>Offers the object to an activation search.</summary>
    void EvaluateActivate(Igi2EvaluateActivate context);

    /// <summary>Activates the object; does nothing by default.</summary>
    public void Activate(int activateTime)
    {
    }
}
