using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

// The player of the gameplay title flow: a human body with a free-look camera (the mouse
// turns the player), a weapon wheel, placement at a camera position and a death view that
// takes over the camera once the body is dead. When a match supplies `Step`, each simulation
// tick of the rig runs through it; otherwise the player ticks its own rig directly.
//
public sealed partial class Igi1TitlePlayer : ITitlePlayer, ITitleFirstPerson, ITitlePlayerLook, ITitlePlayerPlacement,
    IWeaponWheelPlayer, ITitleMatchPlayer
{
    private IGroundHeightField? _ground;

    public Igi1TitlePlayer(Igi1HumanPlayer human, IGroundHeightField? ground)
    {
        _ground = ground;
        Human = human ?? throw new ArgumentNullException(nameof(human));
        _death = new Igi1HumanCamera();
    }

    /// <summary>The human the player plays: his rig, body and life.</summary>
    public Igi1HumanPlayer Human { get; }

    public Func<Action<PlayerCamera>, bool>? Step { get; init; }

    public bool CanPreviewLook => !Human.Life.IsDead && Human.Rig.MountedStationaryGun is null;

    // The look orientation of the gathered mouse-look preview.
    //
    public Matrix3f LookOrientation => Look.Orientation;

    // One count per simulation tick.
    public long Ticks { get; private set; }

    public Vector3d Position => Human.Rig.PositionUnits;

    /// <summary>
    /// The death camera works in world units of 4096 per rig unit, so its position is scaled up to
    /// match the rig's eye units.
    /// </summary>
    public Vector3d EyePosition =>
        IsDeathViewActive
        ? _death.Camera.Position * 4096.0
        : Human.Rig.EyeUnits;

    // The view orientation the renderer uses for a live match frame.
    //
    public Matrix3f ViewOrientation =>
        IsDeathViewActive
        ? _death.Camera.Orientation
        : Human.Rig.Camera.Orientation;

    public WeaponWheel Wheel => Human.Rig.Wheel;
    public PlayerWeapons Weapons => Human.Rig.Weapons;

    public bool HeldStill
    {
        get => Human.Rig.HeldStill;
        set => Human.Rig.HeldStill = value;
    }

    public void HoldStill() => Human.Rig.HoldStill();
    public (IReadOnlyList<string> Choices, int Current) WheelChoices() => Human.Rig.WheelChoices();
    public void ChooseFromWheel(string choice) => Human.Rig.ChooseFromWheel(choice);

    /// <summary>
    /// Placement takes a camera position in rig units, the inverse of the 4096 scale used for the
    /// death camera's eye.
    /// </summary>
    public bool TryPlace(Vector3d cameraPosition, float yaw) =>
        Human.Rig.Place(_ground, cameraPosition / 4096.0, yaw);

    public float? Heading => Human.Rig.Yaw;

    public bool IsDeathViewActive => Human.Life.IsDead && _death.IsActive;

    public void BeginDeathView(Vector3d feet, float facing, WorldRayCast? walls)
    {
        _deathFeet = feet;
        _death.Begin(EyeOver(feet), feet, facing, walls, death: true);
    }

    /// <summary>
    /// No first-person view while dead, while binoculars or a sniper scope are up, or before the
    /// rig's view is posed; the renderer then draws nothing for the weapon model.
    /// </summary>
    public TitleFirstPersonView? FirstPerson =>
        Human.Life.IsDead ||
        ((Human.Rig?.IsBinocularsOpen == true) || (Human.Rig?.IsSniperScoped == true)) ||
        Human.Rig.View is not { IsPosed: true } view
            ? null
            : new TitleFirstPersonView(
                Human.Rig.EyeUnits,
                Human.Rig.Camera.Orientation,
                view.ViewModelTanX,
                Ticks,
                Array.Empty<TitleViewModelPart>());

    public void Tick(in TitlePlayerInput input)
    {
        var given = input;

        // The look preview shown on the rig is cleared before every tick, so a gathered pose never
        // outlives the frame it was drawn for.
        Human.Rig.ShowLook(default);
        // A match-supplied step owns the simulation tick; it may run the rig zero or more times,
        // and the gathered look is dropped afterwards either way.
        if (Step is { } step)
        {
            step(rig => TickRig(rig, in given));
            Look.Reset();
            return;
        }
        // A dead body no longer ticks its rig; only the death camera turns and follows the fixed
        // feet, and only once it has begun.
        if (Human.Life.IsDead)
        {
            if (_death.IsActive)
            {
                _death.LookSettings = MouseLookSettings.FromSensitivity(input.MouseSensitivity, input.InvertMouse);
                _death.Control(input.MouseX, input.MouseY);
                _death.Tick(EyeOver(_deathFeet), _deathFeet);
                _death.Present(1);
            }

            return;
        }
        // The gathered preview is reset after the real tick, since the tick has now consumed the
        // same mouse input.
        TickRig(Human.Rig, in given);
        Look.Reset();
    }

    // A paused real-time frame still consumes its mouse delta before rendering. Gather the
    // delta without ticking the simulation, then preview that pose for the following draw.
    public void GatherLook(float mouseX, float mouseY, float sensitivity, bool invertMouse) =>
        Look.Gather(mouseX, mouseY, sensitivity, invertMouse);

    public void ResetLook()
    {
        Look.Reset();
        Human.Rig.ShowLook(default);
    }

    /// <summary>
    /// The rig shows the preview pose only while the player can look; the orientation is still
    /// returned for drawing.
    /// </summary>
    public Matrix3f PreviewLook(float mouseX, float mouseY, float sensitivity, bool invertMouse)
    {
        if (CanPreviewLook)
            Human.Rig.ShowLook(Look.Next(mouseX, mouseY, sensitivity, invertMouse));
        return Look.Preview(mouseX, mouseY, sensitivity, invertMouse);
    }

    private void TickRig(PlayerCamera rig, in TitlePlayerInput input)
    {
        rig.LookSettings = MouseLookSettings.FromSensitivity(input.MouseSensitivity, input.InvertMouse);
        rig.Look(input.MouseX, input.MouseY);
        // Held and pressed buttons are merged, so a press that was released within the frame still
        // acts this tick.
        rig.Tick(input.Held | input.Pressed, _ground);
        // Ticks counts rig ticks only; dead ticks without a step do not advance it.
        Ticks++;
    }

    private TitleLookPreview Look => _look ??= new TitleLookPreview(
        () => CanPreviewLook,
        () => (Human.Rig.Yaw, Human.Rig.Pitch),
        Turn,
        LookAxes);

    public static Matrix3f LookAxes(float yaw, float pitch)
    {
        var look = Camera3D.LookRotation(yaw, pitch);
        // Rows two and three are swapped before transposing, turning the camera's axes into the
        // look preview's axis order.
        return Matrix3f.FromRows(look.Row1, look.Row3, look.Row2).Transposed();
    }

    // The turn advance itself, shared by the gathered preview.
    //
    private (float Yaw, float Pitch) Turn(float mouseX, float mouseY, float sensitivity, bool invertMouse, float yaw, float pitch)
    {
        var look = MouseLookSettings.FromSensitivity(sensitivity, invertMouse);
        // Each mouse delta is scaled by the view's zoom ratio when a view is present.
        var zoom = Human.Rig.View is { } view ? MouseLookSettings.ZoomSensitivityScale(view.TanX) : 1f;
        return (
            yaw + (look.YawDelta(mouseX) * zoom),
            Math.Clamp(pitch + (look.PitchDelta(mouseY) * zoom), -1.553343f, 1.553343f));
    }

    private TitleLookPreview? _look;
    private readonly Igi1HumanCamera _death;
    private Vector3d _deathFeet;

    /// <summary>
    /// The death view's eye sits a fixed 6703.44 units above the dead body's feet.
    /// </summary>
    private static Vector3d EyeOver(Vector3d feet) =>
        new(feet.X, feet.Y, feet.Z + 6703.44);
}

/// <summary>
/// A ladder body driven through the match's soldier presenter; the player body's clip pose
/// is ticked and placed there.
/// </summary>
public sealed class PresentedLadderBody : ILadderBody
{
    private readonly Igi1.Ai.ISoldierPresenter _soldiers;

    public PresentedLadderBody(Igi1.Ai.ISoldierPresenter soldiers)
    {
        _soldiers = soldiers ?? throw new ArgumentNullException(nameof(soldiers));
    }

    public void StartLadderClip(int animation, bool loops, bool backwards = false) =>
        _soldiers.StartPlayerLadderAnimation(animation, loops, backwards);

    public void StartInteractionClip(int animation, bool loops) =>
        _soldiers.StartPlayerInteractionAnimation(animation, loops);

    public void SetLadderPlaybackDirection(int direction) =>
        _soldiers.Simulation.SetPlayerLadderPlaybackDirection(direction);

    public void AdvanceLadderClip(float facing, out Vector3d rootDelta, out float? eventTime, out bool ended)
    {
        _soldiers.AdvancePlayerLadderAnimation(facing, out rootDelta, out eventTime, out ended);
    }

    public bool CrossedEvent(int eventId) => _soldiers.Simulation.PlayerBodyCrossedEvent(eventId);

    public void PlaceClimbing(Vector3d feet, float facing) => _soldiers.PlacePlayerBodyClimbing(feet, facing);
}

/// <summary>A dependency-free ladder/interaction body for reproducible verification cases.</summary>
public sealed class SimulatedLadderBody : ILadderBody
{
    private readonly SoldierView _view;

    public SimulatedLadderBody(Formats.Animation.BoneAnimationSet animations)
    {
        ArgumentNullException.ThrowIfNull(animations);
        _view = new SoldierView(
            new HumanSoldierTask
            {
                BoneHierarchy = animations.Skeleton.Id,
                StandAnimation = 2,
            },
            animations);
    }
    public int Animation => _view.CurrentAnimation;
    public float ClipTime => _view.LadderClipTime;
    public void StartLadderClip(int animation, bool loops, bool backwards = false) =>
        _view.StartLadderAnimation(animation, loops, backwards);

    public void StartInteractionClip(int animation, bool loops) =>
        _view.StartLadderAnimation(animation, loops, backwards: false);

    public void SetLadderPlaybackDirection(int direction) => _view.SetLadderPlaybackDirection(direction);

    public void AdvanceLadderClip(float facing, out Vector3d rootDelta, out float? eventTime, out bool ended)
    {
        _view.Tick();
        var root = _view.RootMotion();
        rootDelta = SoldierDeathFall.RotateAboutZ(
            new Vector3d(root.X, root.Y, root.Z),
            facing);
        eventTime = _view.LadderBoundaryTime;
        ended = _view.ClipEndedThisTick;
    }

    public bool CrossedEvent(int eventId) => _view.CrossedEvent(eventId);

    public void PlaceClimbing(Vector3d feet, float facing) =>
        _view.PlaceAt(feet, Matrix3f.FromEngineEulerAngles(0f, 0f, facing));
}
