/*
 * Kinds of visibility entry: shell, room or object.
 */
namespace FentaTec.Game.Igi2.World;

public enum Igi2VisibilityKind
{
	Shell,
	Room,
	Object
}
