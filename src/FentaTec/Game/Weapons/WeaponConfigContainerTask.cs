using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Weapons;

/// <summary>
/// The container task of the WeaponConfig group.
/// </summary>
public sealed class WeaponConfigContainerTask : ContainerTask;
