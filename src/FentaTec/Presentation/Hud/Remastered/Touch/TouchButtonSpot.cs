using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>The button a control carries, with the place it sits.</summary>
/// <remarks>The touch test is made from the same centre and radius the control is drawn at, so a button cannot be lit
///     somewhere other than where its contact counts. A card is touched within its box and a small margin around it;
///     the others within a circle a little wider than the one they are drawn as.</remarks>
/// <param name="Button">Which game input the control stands for.</param>
/// <param name="Centre">Where its centre is drawn and its touch test is made, in design coordinates.</param>
/// <param name="Radius">The radius it is drawn at and is touched within, in design coordinates.</param>
/// <param name="Card">Whether it is an edge card rather than a round button.</param>
/// <param name="Aims">Whether it is one of the hold buttons that also hand a second thumb to the look.</param>
/// <param name="Opacity">How present it is drawn, 0-1.</param>
/// <param name="Id">Which control it is, so a drag that lands on it can be told apart.</param>
/// <param name="Hidden">Whether it is drawn at all. A hidden one is still here, for the editor to pick up.</param>
/// <param name="Extra">Its place in <see cref="TouchLayout.Extras" />, or -1 when it is a fixed control.</param>
public readonly record struct TouchButtonSpot(
	TouchButton Button,
	UiVec2 Centre,
	float Radius,
	bool Card = false,
	bool Aims = false,
	float Opacity = 1f,
	TouchControlId Id = TouchControlId.Fire,
	bool Hidden = false,
	int Extra = -1
)
{
	/// <summary>The rectangle the control is drawn over and touched within.</summary>
	public UiRect Box => new(Centre.X - Radius * 2.4f, Centre.Y - Radius, Radius * 4.8f, Radius * 2f);

	/// <summary>Whether a contact lands on it.</summary>
	public bool Hit(float x, float y)
	{
		// A card is touched within its box widened by a quarter of its radius on every side: at a
		// radius of 40 the box runs 192 by 80 and takes touches out to 212 by 100.
		if (Card)
		{
			var box = Box;
			var grace = Radius * 0.25f;
			return x >= box.X - grace
				&& x <= box.Right + grace
				&& y >= box.Y - grace
				&& y <= box.Bottom + grace;
		}

		var dx = x - Centre.X;
		var dy = y - Centre.Y;
		// A round button takes touches 15% past its radius: at a radius of 62 that is out to 71.3
		// from its centre.
		var reach = Radius * 1.15f;
		return dx * dx + dy * dy <= reach * reach;
	}
}
