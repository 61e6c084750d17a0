using FentaTec.Input;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>On-screen stick and buttons, read from <see cref="TouchState" />.</summary>
/// <remarks>The held state is recomputed whole at the touch tick from the contacts that are down, rather than from
///     rising and falling edges, so a lifted finger cannot leave a control on: the state is derived, not remembered.</remarks>
public sealed class TouchControls
{
	/// <summary>Mouse counts handed on per pixel of look at a <see cref="LookScale" /> of 1.</summary>
	public const float LookCountsPerPixel = 4.5f;

	/// <summary>
	/// These two thresholds are declared but not read by the code here.
	/// </summary>
	public const float StickDeadZone = 0.35f;
	public const float StickReleaseZone = 0.22f;

	/// <summary>How far the knob travels from rest before it is at full deflection.</summary>
	public const float StickReach = 120f;
	private const float ButtonRadius = 62f;

	/// <summary>Where the buttons, and the joystick, sit.</summary>
	/// <remarks>Applying one lays the stick and every button out again at its centre and size on the next update: a
	///     control drawn smaller is smaller to hit, so the two are scaled together.</remarks>
	public TouchLayout Arrangement
	{
		get => _arrangement;
		set
		{
			_arrangement = value ?? throw new ArgumentNullException(nameof(value));
			_laidOutFor = default;
		}
	}

	/// <summary>How fast a look drag turns the view, relative to the default: 2 turns it twice as fast.</summary>
	public float LookScale { get; set; } = 1f;

	/// <summary>Whether the buttons are being laid out rather than used.</summary>
	/// <remarks>While it is on, every control is offered whatever is open, and hidden ones are kept so they can be picked
	///     up again.</remarks>
	public bool Editing
	{
		get => _editing;
		set
		{
			if (_editing != value)
			{
				_editing = value;
				_laidOutFor = default;
			}
		}
	}

	/// <summary>Whether the quick-save and quick-load buttons are drawn.</summary>
	/// <remarks>Always shown while <see cref="Editing" />.</remarks>
	public bool SavesShown
	{
		get => _savesShown;
		set
		{
			if (_savesShown != value)
			{
				_savesShown = value;
				_laidOutFor = default;
			}
		}
	}

	public bool TalkShown
	{
		get => _talkShown;
		set
		{
			if (_talkShown != value)
			{
				_talkShown = value;
				_laidOutFor = default;
			}
		}
	}

	/// <summary>Which of the match panel's buttons are offered: the ones the match currently has a seat for.</summary>
	/// <remarks>A button that is not offered is not laid out, so it is not hit either.</remarks>
	public TouchMatchButtons MatchButtons
	{
		get => _matchButtons;
		set
		{
			if (_matchButtons != value)
			{
				_matchButtons = value;
				_laidOutFor = default;
			}
		}
	}

	/// <summary>Whether the chat button is drawn.</summary>
	public bool ChatShown
	{
		get => _chatShown;
		set
		{
			if (_chatShown != value)
			{
				_chatShown = value;
				_laidOutFor = default;
			}
		}
	}

	/// <summary>
	/// In Computer mode only the computer layout is hit and drawn, so only its close button takes
	/// presses.
	/// </summary>
	public IReadOnlyList<TouchButtonSpot> Layout => Mode == TouchControlMode.Computer ? _computerLayout : _layout;

	/// <summary>Which buttons the contacts this tick stand over.</summary>
	/// <remarks>Not the buttons pressed over the whole session: only those held by a contact that is down now.</remarks>
	public IReadOnlySet<TouchButton> Held => _held;

	/// <summary>How far the stick is pushed from its rest, each axis -1 to 1, in screen directions.</summary>
	/// <remarks>Meant for drawing the thumb-stick and for working out the movement.</remarks>
	public UiVec2 Stick { get; private set; }

	/// <summary>Where the held stick is centred, in design coordinates, or null when no thumb holds it.</summary>
	public UiVec2? StickOrigin { get; private set; }

	/// <summary>Where the knob rests when there is nothing to push it: the middle of a <see cref="TouchStickMode.Fixed" /> stick.</summary>
	public UiVec2 StickRest { get; private set; }

	/// <summary>How far from rest the knob travels before it is at full deflection.</summary>
	public float StickReachPixels { get; private set; }

	/// <summary>How present the stick is drawn, and whether it is drawn and taken at all.</summary>
	public float StickOpacity { get; private set; } = 1f;
	public bool StickShown { get; private set; } = true;

	/// <summary>How far the character should turn this frame, in native mouse counts.</summary>
	public UiVec2 Look { get; private set; }

	/// <summary>The contact that works as the cursor on a screen, when there is one.</summary>
	public TouchPointer? Pointer { get; private set; }

	/// <summary>How the screen is being asked to work, set by whether a mission is running and by what the player asked for.</summary>
	public TouchControlMode Mode => _mode;

	/// <summary>Works the touch state out again for this tick.</summary>
	/// <param name="touch">What the touch screen said this tick.</param>
	/// <param name="mode">How the screen is being asked to work.</param>
	/// <param name="context">The viewport and safe area, in design coordinates.</param>
	public void Update(TouchState touch, TouchControlMode mode, LayoutContext context)
	{
		ArgumentNullException.ThrowIfNull(touch);
		ArgumentNullException.ThrowIfNull(context);

		// A viewport of a new size lays everything out again. Setting a property to default the
		// stored size gives the same effect, since no real viewport is 0 by 0.
		if (context.Viewport.X != _laidOutFor.Width || context.Viewport.Y != _laidOutFor.Height)
			LayOut(context);

		if (mode != _mode)
		{
			// A screen does not ask for the same thumbs as a running game, so what was carried from one is not the other.
			// Anything already down is left alone until it lifts: it came down for the other mode.
			_mode = mode;
			// The look carried from the last tick is dropped, so the first look of the new mode is
			// not averaged with one from the old.
			_lastLook = default;
			_roles.Clear();

			// Contacts already down when the mode changes are marked Ignored rather than assigned
			// again, so they press nothing until they lift.
			foreach (var point in touch.Points)
				_roles[point.Id] = new Role(RoleKind.Ignored);
		}

		List<int>? gone = null;
		// Contacts are collected first and removed after, because the dictionary cannot be changed
		// while its keys are enumerated.
		foreach (var id in _roles.Keys)
		{
			if (!Contains(touch, id))
				(gone ??= []).Add(id);
		}

		if (gone != null)
		{
			foreach (var id in gone)
				_roles.Remove(id);
		}

		_held.Clear();

		// Each contact keeps the role it was given when it came down: the stick, the look, a button or the cursor.
		var look = UiVec2.Zero;
		var movement = UiVec2.Zero;
		UiVec2? placed = null;
		TouchPointer? pointer = null;

		foreach (var point in touch.Points)
		{
			// A new contact gets its role once, from where it first came down, and keeps it until
			// it lifts.
			if (!_roles.TryGetValue(point.Id, out var role))
			{
				role = Assign(point, mode, context);
				_roles[point.Id] = role;
			}

			switch (role.Kind)
			{
				case RoleKind.Stick:
					// Once a thumb holds the stick it steers, even if it slides over a button, which is not pressed.
					// A fixed stick keeps its rest; a floating one is centred where the thumb came down. The deflection is
					// proportioned to the distance from there and is full only at the edge of its travel.
					var rest = _arrangement.StickMode == TouchStickMode.Fixed
						? StickRest
						: new UiVec2(point.StartX, point.StartY);

					var offset = new UiVec2(point.X - rest.X, point.Y - rest.Y);
					var distance = MathF.Sqrt(offset.X * offset.X + offset.Y * offset.Y);
					// The offset is scaled down past the reach, so the stick is never more than 1
					// along its direction: at a reach of 120, a drag of 240 along X gives 1, and
					// 60 gives 0.5.
					var clamp = distance > StickReachPixels ? StickReachPixels / distance : 1f;
					movement = new UiVec2(
						offset.X * clamp / StickReachPixels,
						offset.Y * clamp / StickReachPixels
					);
					placed = rest;
					break;

				case RoleKind.Look:
					// Several look contacts add their deltas together.
					look += new UiVec2(point.DeltaX, point.DeltaY);
					break;

				case RoleKind.Button when role.Button is { } button:
					_held.Add(button);

					// A button that also aims hands its thumb a second job: dragging it while it is held turns the view.
					if (role.Aims)
						look += new UiVec2(point.DeltaX, point.DeltaY);

					break;

				case RoleKind.Pointer:
					pointer = new TouchPointer(new UiVec2(point.X, point.Y), new UiVec2(point.DeltaX, point.DeltaY), point.Began);
					break;
			}
		}

		Stick = movement;
		StickOrigin = placed;

		// The look is averaged with the last tick's, which smooths the uneven steps touch panels report.
		var reported = new UiVec2((look.X + _lastLook.X) * 0.5f, (look.Y + _lastLook.Y) * 0.5f);
		_lastLook = look;

		// At a LookScale of 1, 5 pixels of drag give 22.5 mouse counts.
		var scale = LookCountsPerPixel * LookScale;
		Look = new UiVec2(reported.X * scale, reported.Y * scale);

		Pointer = pointer;
	}

	/// <summary>Lays the stick and the buttons out for a viewport now, rather than at the next update.</summary>
	public void Arrange(LayoutContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		LayOut(context);
	}

	private readonly Dictionary<int, Role> _roles = [];
	private readonly List<TouchButtonSpot> _layout = [];
	private readonly List<TouchButtonSpot> _computerLayout = [];
	private readonly HashSet<TouchButton> _held = [];
	private (float Width, float Height) _laidOutFor;

	private bool _talkShown;
	private bool _chatShown;
	private bool _savesShown;
	private bool _editing;
	private TouchMatchButtons _matchButtons;
	private TouchLayout _arrangement = new();

	private TouchControlMode _mode;
	private UiVec2 _lastLook;

	private Role Assign(in TouchPoint point, TouchControlMode mode, LayoutContext context)
	{
		if (mode == TouchControlMode.Computer)
		{
			// Computer mode tests its own buttons first. A contact that misses them falls through
			// to the cursor rules below.
			foreach (var spot in _computerLayout)
			{
				if (spot.Hit(point.StartX, point.StartY))
					return new Role(RoleKind.Button, spot.Button);
			}
		}

		// On a screen the first contact is the cursor.
		if (mode is TouchControlMode.Pointer or TouchControlMode.Computer)
		{
			foreach (var role in _roles.Values)
			{
				// Two fingers on a menu are one cursor, not two: the first does the pressing, the second is ignored.
				if (role.Kind == RoleKind.Pointer)
					return new Role(RoleKind.Ignored);
			}

			return new Role(RoleKind.Pointer);
		}

		// Which of two controls that share a corner gets the thumb: the one with the smaller radius, so the drawn circle
		// inside a card's box is the one that counts. A hidden control is skipped: touching it would press something with
		// no picture over it.
		if (mode == TouchControlMode.Play)
		{
			TouchButtonSpot? best = null;

			foreach (var spot in _layout)
			{
				if (spot.Hidden || !spot.Hit(point.StartX, point.StartY))
					continue;

				// Where two controls overlap, the smaller radius wins. At equal radii, the first
				// in layout order is kept.
				if (!best.HasValue || spot.Radius < best.Value.Radius)
					best = spot;
			}

			if (best is { } chosen)
				return new Role(RoleKind.Button, chosen.Button, chosen.Aims);

			// The stick is offered only if no other contact holds it, so at most one thumb steers
			// at a time. Every other empty-space contact turns the view.
			var stickShown = StickShown && TakesStick(point.StartX, point.StartY, context);
			var stickFree = true;

			foreach (var role in _roles.Values)
				stickFree &= role.Kind != RoleKind.Stick;

			// A contact is the stick only where the stick takes it and no other thumb already holds it; otherwise it looks.
			return stickShown && stickFree ? new Role(RoleKind.Stick) : new Role(RoleKind.Look);
		}

		// Any other mode gives contacts no role.
		return new Role(RoleKind.Ignored);
	}

	/// <summary>Whether the stick takes a finger that came down over empty space.</summary>
	/// <remarks>A fixed stick takes a finger within half as far again as its reach. A floating one takes a press on its
	///     own side of the screen, below the top part of it; the rest of the screen is the look's.</remarks>
	private bool TakesStick(float x, float y, LayoutContext context)
	{
		if (_arrangement.StickMode == TouchStickMode.Fixed)
		{
			var dx = x - StickRest.X;
			var dy = y - StickRest.Y;
			var reach = StickReachPixels * 1.5f;
			return dx * dx + dy * dy <= reach * reach;
		}

		var w = context.Viewport.X;
		// A floating stick on the left half takes presses left of 42% of the width. On the right
		// half it takes presses right of 58%. Either way, only below the top 30% of the height.
		if (StickRest.X <= w * 0.5f ? x < w * 0.42f : x > w * 0.58f)
			return y > context.Viewport.Y * 0.3f;

		return false;
	}

	/// <summary>Whether a control is drawn and touched.</summary>
	/// <remarks>The match, conversation and save ones are offered only while they have a meaning; while the buttons are
	///     being laid out every one of them is offered.</remarks>
	private bool Offered(TouchControlId id)
	{
		if (!_editing)
		{
			bool shown = id switch
			{
				TouchControlId.Talk => _talkShown,
				TouchControlId.Chat => _chatShown || (_matchButtons & TouchMatchButtons.Chat) != 0,

				TouchControlId.Scoreboard => (_matchButtons & TouchMatchButtons.Scoreboard) != 0,
				TouchControlId.Buy => (_matchButtons & TouchMatchButtons.Buy) != 0,
				TouchControlId.Team => (_matchButtons & TouchMatchButtons.Team) != 0,
				TouchControlId.Drop => (_matchButtons & TouchMatchButtons.Drop) != 0,

				TouchControlId.QuickSave or TouchControlId.QuickLoad => _savesShown,
				_ => true
			};

			if (!shown)
				return false;
		}

		return true;
	}

	private void LayOut(LayoutContext context)
	{
		_laidOutFor = (context.Viewport.X, context.Viewport.Y);
		_layout.Clear();

		// Every control that is offered, in their stored order, then the extras. Each is where it was put, or where the
		// default is for that screen when it has not been. The stick sets its rest and reach rather than a button.
		var safe = context.SafeRect;
		// Resolve is handed the same offer rule, so it can place a control with regard to which
		// others are offered.
		Func<TouchControlId, bool> offered = Offered;

		foreach (var id in TouchLayout.AllControls)
		{
			if (!Offered(id))
				continue;

			var placement = _arrangement.Resolve(id, offered);
			var centre = TouchLayout.CentreOf(placement, context);
			var radius = context.Px(TouchLayout.DesignRadius(id) * placement.Scale);

			// The Stick slot holds the stick's placement: it sets the rest, reach and opacity and
			// is not added as a button. StickReachPixels comes from here, so the stick has no
			// reach until a layout has run.
			if (id == TouchControlId.Stick)
			{
				StickRest = centre;
				StickReachPixels = radius;
				StickOpacity = placement.Opacity;
				StickShown = placement.Visible;
				continue;
			}

			// A hidden button is left out of the hit list rather than left where it would take presses it does not draw, and
			// kept while the layout is being edited, so it can be picked up again.
			if (!placement.Visible && !_editing)
				continue;

			// A control with no game button is left out of the hit list.
			if (TouchLayout.ButtonOf(id) is not { } button)
				continue;

			_layout.Add(new TouchButtonSpot(
				button,
				centre,
				radius,
				TouchLayout.IsCard(id),
				TouchLayout.Aims(id),
				placement.Opacity,
				id,
				Hidden: !placement.Visible
			));
		}

		for (var i = 0; i < _arrangement.Extras.Count; i++)
		{
			var extra = _arrangement.Extras[i];
			if (!Offered(extra.Kind))
				continue;

			if (!extra.Placement.Visible && !_editing)
				continue;

			if (TouchLayout.ButtonOf(extra.Kind) is not { } button)
				continue;

			// Extras carry their index so the editor can find the entry in Extras they came from.
			_layout.Add(new TouchButtonSpot(
				button,
				TouchLayout.CentreOf(extra.Placement, context),
				context.Px(TouchLayout.DesignRadius(extra.Kind) * extra.Placement.Scale),
				TouchLayout.IsCard(extra.Kind),
				TouchLayout.Aims(extra.Kind),
				extra.Placement.Opacity,
				extra.Kind,
				Hidden: !extra.Placement.Visible,
				Extra: i
			));
		}

		// The computer layout never varies with the game, so it is laid out once per viewport and read each tick. It stays
		// in the corner of the safe area.
		_computerLayout.Clear();
		_computerLayout.Add(new TouchButtonSpot(
			TouchButton.Close,
			new UiVec2(safe.Right - context.Px(90), safe.Y + context.Px(90)),
			context.Px(ButtonRadius)
		));
	}

	private static bool Contains(TouchState touch, int id)
	{
		foreach (var point in touch.Points)
		{
			if (point.Id == id)
				return true;
		}

		return false;
	}

	private readonly record struct Role(RoleKind Kind, TouchButton? Button = null, bool Aims = false);

	private enum RoleKind
	{
		Stick,
		Look,
		Button,
		Pointer,
		Ignored
	}
}
