/*
 * Takes zoom requests, passed by readonly reference, from weapon code.
 */
namespace FentaTec.Game.Igi2.Weapons;

public interface IIgi2ZoomHandler
{
	void Zoom(in Igi2ZoomRequest request);
}
