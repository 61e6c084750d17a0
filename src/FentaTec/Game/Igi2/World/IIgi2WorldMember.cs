/*
 * Lets a member take itself out of the world.
 */
namespace FentaTec.Game.Igi2.World;

public interface IIgi2WorldMember
{
	void RemoveFromWorld();
}
