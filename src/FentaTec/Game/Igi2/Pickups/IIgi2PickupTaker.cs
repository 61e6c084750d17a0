using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Pickups;

/// <summary>A human that takes gun pickups.</summary>
public interface IIgi2PickupTaker
{
    /// <summary>Takes in one gun pickup.</summary>
    void PickUpGun(in Igi2GunPickupGrant grant);

    /// <summary>The weapon inventory a pickup offers its weapon and ammunition to.</summary>
    Igi2Inventory Inventory { get; }
}
