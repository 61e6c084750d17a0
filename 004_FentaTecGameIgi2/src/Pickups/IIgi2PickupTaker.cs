namespace FentaTec.Game.Igi2.Pickups;

/// <summary>A human that takes gun pickups.</summary>
public interface IIgi2PickupTaker
{
    /// <summary>Takes in one gun pickup.</summary>
    void PickUpGun(in Igi2GunPickupGrant grant);
}
