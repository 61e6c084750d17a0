using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// Port of igi2server CHumanRealView: a human's head/aim orientation and field
/// of view. Drives the first-person camera's aim direction.
/// </summary>
/// <remarks>
/// <para>Ported from <c>CHumanView.cpp</c>, with the input stage reading the
/// engine-neutral <see cref="Igi2HumanChannels"/> instead of <c>CInput*</c>.</para>
/// </remarks>
public sealed class Igi2HumanView
{
    /// <summary>Pitch clamp for the head, in radians (≈ 85°).</summary>
    public const float PitchLimit = 1.4835299f;

    /// <summary>Yaw clamp for the head, in radians (90°).</summary>
    public const float SideLimit = MathF.PI / 2f;

    /// <summary>Pitch below which the fine-aim slowdown applies.</summary>
    private const float FineAim = 0.06f;

    /// <summary>Slope of the fine-aim slowdown, <c>1 / (2 − |vertical|·16⅔)</c>.</summary>
    private const double FineAimSlope = 50.0 / 3.0;

    public string ObjectModel { get; set; } = string.Empty;
    public Igi2BoneHierarchy? ObjectRig { get; set; }
    public Vector3d ObjectPosition { get; private set; }
    public Matrix3f ObjectOrientation { get; private set; } = Matrix3f.Identity;
    public Igi2AnimController ObjectAnimation { get; } =
        new() { Flags = Igi2AnimControllerBits.NoClip };

    public bool IsObjectRegistered => ObjectRig != null;
    public float RetractIdeal { get; set; }
    public float RetractReal { get; set; }
    public bool IsZoomMode { get; set; }

    /// <summary><c>CHumanRealView::DisableZoomMode()</c> — zoom off and both FoVs
    /// back to wide.</summary>
    public void DisableZoomMode()
    {
        IsZoomMode = false;
        FieldOfView = DefaultFieldOfView;
        ObjectFieldOfView = DefaultObjectFieldOfView; // 0.577350259
    }

    public float ImpactOffset { get; set; }
    public float ImpactAngle { get; set; }
    public bool IsLockOrientation { get; set; }

    /// <summary>Whether an animation override pose is in effect.</summary>
    public bool IsOverride { get; private set; }

    /// <summary>The override position, valid only while <see cref="IsOverride"/>.</summary>
    public Vector3d OverridePosition { get; private set; }

    /// <summary>The override orientation, valid only while <see cref="IsOverride"/>.</summary>
    public Matrix3f OverrideOrientation { get; private set; } = Matrix3f.Identity;

    /// <summary><c>OverrideView</c>.</summary>
    public void OverrideView(Vector3d position, Matrix3f orientation)
    {
        IsOverride = true;
        OverridePosition = position;
        OverrideOrientation = orientation;
    }

    /// <summary>Clears the animation override pose.</summary>
    public void ClearOverrideView() => IsOverride = false;

    /// <summary>Current zoom field of view.</summary>
    public float FieldOfView { get; set; } = DefaultFieldOfView;

    public float IdealFieldOfView { get; set; }
    public float FieldOfViewSpeed { get; set; }
    public float ObjectFieldOfView { get; set; } = DefaultObjectFieldOfView;

    /// <summary>Stage <c>539b1b</c>: <c>CHumanView::RunZoom()</c>. Steps the field of
    /// view toward <see cref="IdealFieldOfView"/> at <see cref="FieldOfViewSpeed"/>,
    /// snapping onto the target rather than overshooting.</summary>
    public void RunZoom()
    {
        // Zoom stepping only runs while zoom mode is on. Turning zoom off through DisableZoomMode
        // resets both fields of view straight away instead of stepping them back.
        if (!IsZoomMode) return;

        if (FieldOfView < IdealFieldOfView)
        {
            // Adds the step first and clamps after, so a speed larger than the remaining gap lands
            // exactly on the ideal. A zero speed leaves the field of view where it is for good.
            var fov = (new X87Single(FieldOfViewSpeed) + (X87Single)FieldOfView).F;
            FieldOfView = fov;
            if (fov > IdealFieldOfView)
            {
                FieldOfView = IdealFieldOfView;
            }
        }
        else if (FieldOfView > IdealFieldOfView)
        {
            // This mirrors the widening branch: subtract, then clamp from below so the value never
            // ends up past the ideal.
            var fov = (new X87Single(FieldOfView) - (X87Single)FieldOfViewSpeed).F;
            FieldOfView = fov;
            if (fov < IdealFieldOfView)
            {
                FieldOfView = IdealFieldOfView;
            }
        }
    }

    /// <summary>Stage <c>5400a0</c>: <c>CHumanRealView::AimZoom(float)</c>. Sets the
    /// target field of view and the speed it approaches it at, over 3 frames.</summary>
    public void AimZoom(float ideal)
    {
        IdealFieldOfView = ideal;
        // The speed is a third of the gap, taken as an absolute value, so RunZoom reaches the
        // ideal in three calls. For example, going from 1.0 to 0.4 gives a speed of 0.2, which
        // steps through 0.8, 0.6 and 0.4.
        var speed = ((new X87Single(FieldOfView) - (X87Single)ideal) * (X87Single)(1f / 3f)).F;
        FieldOfViewSpeed = speed < 0 ? -speed : speed;
    }

    public float IdealPitch { get; set; }
    public float Pitch { get; set; }
    public float PitchOffset { get; set; }
    public float BreathPitchOffset { get; set; }
    public float ShouldersPitch { get; set; }
    public float IdealYaw { get; set; }
    public float Yaw { get; private set; }
    public float YawOffset { get; set; }

    /// <summary>
    /// Snaps the head back to looking straight ahead at the body, clearing pitch,
    /// yaw and all look offsets.
    /// </summary>
    public void LookAhead()
    {
        ShouldersPitch = 0f;
        Pitch = 0f;
        IdealPitch = 0f;
        PitchOffset = 0f;
        BreathPitchOffset = 0f;

        Yaw = 0f;
        IdealYaw = 0f;
        YawOffset = 0f;
    }
    public float OffsetDamping { get; set; }
    public Vector3d Position { get; set; }
    public Matrix3f Orientation { get; set; } = Matrix3f.Identity;
    public Vector3f PeekOffset { get; set; }
    public Vector3f PeekSpeed { get; set; }
    public float ShakeFactor { get; set; }
    public float ShakeAngle { get; set; }
    public float ShakeRange { get; set; }
    public float ShakeTime { get; set; }
    public float ObjectPitch { get; set; }
    public float IdealObjectPitch { get; set; }
    public float ObjectPitchStep { get; set; }
    public float ObjectYaw { get; set; }
    public float IdealObjectYaw { get; set; }
    public float ObjectYawStep { get; set; }

    /// <summary>
    /// Stage <c>53b5f2</c>: <c>CHumanRealView::UpdateView(CInputChannels*)</c>. Reads
    /// the mouse look channel, scales it down at fine-aim zoom, accumulates the
    /// pitch/yaw orientation, clamps both axes, then applies the zoom keys and
    /// gates on the already-clamped Pitch/Yaw directly (no unclamped re-check).
    /// </summary>
    public void UpdateView(Igi2HumanChannels channels, bool unfilteredMouse = false)
    {
        ArgumentNullException.ThrowIfNull(channels);

        var looking = (X87Single)channels[Igi2HumanChannel.LookY];
        // At the default field of view the look input is averaged with the previous sample
        // (Last[1]), which smooths it. Once the view is zoomed, or the mouse is unfiltered, the
        // raw sample is used.
        if (!unfilteredMouse && FieldOfView == DefaultFieldOfView)
        {
            looking = (looking + (X87Single)channels.Last[1]) * (X87Single)0.5;
        }

        if (IsLockOrientation)
        {
            looking = (X87Single)0f;
        }

        // The pitch change scales with the field of view, so a narrower view turns more slowly for
        // the same input.
        var created = ((X87Single)MathF.PI * looking * (X87Single)FieldOfView).F;
        var vertical = looking.Value < 0d ? -looking : looking;
        // Small inputs below the fine-aim threshold (0.06) are divided by 2 − |v|·16⅔. That
        // divisor goes from 2 at zero input to 1 at the threshold. For example, at v = 0.03 it is
        // 1.5, so the pitch change is two thirds of its usual size.
        if (!unfilteredMouse && vertical.Value < 0.059999998658895493d)
        {
            created = ((X87Single)created / ((X87Single)2d - vertical * (X87Single)FineAimSlope)).F;
        }

        var idealPitch = (X87Single)created + (X87Single)IdealPitch;
        // IdealPitch is clamped to ±PitchLimit before the offsets are added. This way accumulated
        // input cannot wind up beyond the limit.
        IdealPitch = idealPitch.Value < -PitchLimit ? -PitchLimit : idealPitch.Value > PitchLimit ? PitchLimit : idealPitch.F;
        // The sum here still includes the offsets, so it may go out of range. It is clamped only
        // after the zoom keys are handled below.
        var pitch = (X87Single)BreathPitchOffset + (X87Single)PitchOffset + (X87Single)IdealPitch;
        Pitch = pitch.F;

        var yaw = ((X87Single)YawOffset + (X87Single)IdealYaw).F;
        Yaw = yaw;

        // Each frame the narrow key is held shrinks both fields of view by 24/25, and the widen
        // key grows them by the exact inverse. If both are held in the same frame, the two cancel
        // out.
        if (channels.IsHeld(Igi2HumanChannel.FieldOfViewNarrow))
        {
            FieldOfView = ((X87Single)FieldOfView * (X87Single)(24f / 25f)).F;
            ObjectFieldOfView = ((X87Single)ObjectFieldOfView * (X87Single)(24f / 25f)).F;
        }

        if (channels.IsHeld(Igi2HumanChannel.FieldOfViewWiden))
        {
            FieldOfView = ((X87Single)FieldOfView * (X87Single)(25f / 24f)).F;
            ObjectFieldOfView = ((X87Single)ObjectFieldOfView * (X87Single)(25f / 24f)).F;
        }

        // The reset key is checked after narrow and widen, so it wins when several of these keys
        // are held together.
        if (channels.IsHeld(Igi2HumanChannel.FieldOfViewReset))
        {
            FieldOfView = DefaultFieldOfView;
            ObjectFieldOfView = DefaultObjectFieldOfView;
        }

        // The clamp tests the unclamped sum, but Pitch has already been assigned that same value,
        // so the result matches either way.
        if (pitch.Value < -PitchLimit)
        {
            Pitch = -PitchLimit;
        }
        else if (pitch.Value > PitchLimit)
        {
            Pitch = PitchLimit;
        }

        // IdealYaw is never clamped here, only the displayed Yaw. An offset that decays can
        // therefore bring Yaw back inside the range.
        if (yaw < -SideLimit)
        {
            Yaw = -SideLimit;
            return;
        }

        if (yaw > SideLimit)
        {
            Yaw = SideLimit;
        }
    }

    /// <summary><c>CHumanRealView::PlaceObject(const CVector&amp;, const CMatrix3&amp;)</c>.</summary>
    internal void PlaceObject(Vector3d position, Matrix3f orientation)
    {
        ObjectPosition = position;
        ObjectOrientation = orientation;
    }

    /// <summary>
    /// Port of <c>CHumanRealView::StepObject()</c>: steps the held object's
    /// pitch/yaw toward their ideals, clamping the overshoot.
    /// </summary>
    internal void StepObject()
    {
        // This exits early once both axes sit on their ideals. Toward would also leave them
        // unchanged, so the check only skips that work.
        if (ObjectPitch == IdealObjectPitch && ObjectYaw == IdealObjectYaw)
        {
            return;
        }

        ObjectPitch = Toward(ObjectPitch, IdealObjectPitch, ObjectPitchStep);
        ObjectYaw = Toward(ObjectYaw, IdealObjectYaw, ObjectYawStep);
    }

    /// <summary>Steps from <paramref name="value"/> toward <paramref name="ideal"/>,
    /// not passing it.</summary>
    private static float Toward(float value, float ideal, float step)
    {
        if (value < ideal)
        {
            float next = ((X87Single)step + (X87Single)value).F;
            return next > ideal ? ideal : next;
        }

        if (value > ideal)
        {
            float next = ((X87Single)value - (X87Single)step).F;
            return next < ideal ? ideal : next;
        }

        return value;
    }

    /// <summary>
    /// Decays each view offset by the configured damping rate, so the per-channel
    /// recoil/kick offsets fade over several frames instead of snapping back.
    /// Mirrors <c>CHumanRealView::UpdateOffsets()</c>.
    /// </summary>
    public void DampenOffsets()
    {
        // Each call removes the damping fraction from the offset: x − x·d. With d = 0.25, an
        // offset of 1.0 becomes 0.75, then 0.5625. A d of 0 leaves it unchanged, and a d of 1
        // zeroes it.
        PitchOffset = (-(X87Single)PitchOffset * (X87Single)OffsetDamping + (X87Single)PitchOffset).F;
        YawOffset = (-(X87Single)YawOffset * (X87Single)OffsetDamping + (X87Single)YawOffset).F;
    }

    /// <summary>
    /// Writes the view's networked fields in the authoritative order. Pitch and yaw
    /// are <b>radians</b> here.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var o = Orientation;
        // The model flag is written twice and read back twice. The stream layout must stay the
        // same in both methods.
        writer.Bool(ObjectModel.Length > 0);
        writer.Bool(ObjectModel.Length > 0);
        writer.Real64x3(Position);
        writer.Real9([o.M11, o.M12, o.M13, o.M21, o.M22, o.M23, o.M31, o.M32, o.M33]);
        writer.Real(Pitch);
        writer.Real(IdealPitch);
        writer.Real(PitchOffset);
        writer.Real(Yaw);
        writer.Real(IdealYaw);
        writer.Real(YawOffset);
        writer.Bool(IsLockOrientation);
        // The fields written as constants (this flag and the two zero vectors below) keep their
        // slots in the layout. ReadState reads and discards them, so they must stay in place to
        // keep the fields that follow aligned.
        writer.Bool(false);
        // The override flag and position are written here, but ReadState skips both. A restored
        // view keeps whatever override it already had.
        writer.Bool(IsOverride);
        writer.Real64x3(OverridePosition);
        writer.Real3(PeekOffset);
        writer.Real3(PeekSpeed);
        writer.Real(ShakeFactor);
        writer.Real(ShakeRange);
        writer.Real(ShakeAngle);
        writer.Real(ShakeTime);
        writer.Real(ImpactOffset);
        writer.Real(ImpactAngle);
        writer.Real(ObjectPitch);
        writer.Real(IdealObjectPitch);
        writer.Real(ObjectPitchStep);
        writer.Real(ObjectYaw);
        writer.Real(IdealObjectYaw);
        writer.Real(ObjectYawStep);
        writer.Real(FieldOfView);
        writer.Real(ObjectFieldOfView);
        writer.Bool(IsZoomMode);
        writer.Real3(new Vector3f());
        writer.Real3(new Vector3f());
        writer.Real(RetractIdeal);
        writer.Real(RetractReal);
    }

    /// <summary>Restores the view's networked fields.</summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The order must match WriteState field for field. Reordering either method without the
        // other shifts every value after that point.
        reader.Bool();
        reader.Bool();
        Position = reader.Real64x3();
        var r = reader.Real9();
        Orientation = new Matrix3f(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8]);
        Pitch = reader.Real();
        IdealPitch = reader.Real();
        PitchOffset = reader.Real();
        Yaw = reader.Real();
        IdealYaw = reader.Real();
        YawOffset = reader.Real();
        IsLockOrientation = reader.Bool();
        reader.Bool();
        reader.Bool();
        reader.Real64x3();
        PeekOffset = reader.Real3();
        PeekSpeed = reader.Real3();
        ShakeFactor = reader.Real();
        ShakeRange = reader.Real();
        ShakeAngle = reader.Real();
        ShakeTime = reader.Real();
        ImpactOffset = reader.Real();
        ImpactAngle = reader.Real();
        ObjectPitch = reader.Real();
        IdealObjectPitch = reader.Real();
        ObjectPitchStep = reader.Real();
        ObjectYaw = reader.Real();
        IdealObjectYaw = reader.Real();
        ObjectYawStep = reader.Real();
        FieldOfView = reader.Real();
        ObjectFieldOfView = reader.Real();
        IsZoomMode = reader.Bool();
        reader.Real3();
        reader.Real3();
        RetractIdeal = reader.Real();
        RetractReal = reader.Real();
    }

    /// <summary>
    /// Tan of 45°, which is 1 or very close to it. The degrees are rounded to float before taking
    /// the tangent.
    /// </summary>
    public static float DefaultFieldOfView { get; } =
        X87.ToFloat(Math.Tan((float)(45d * (Math.PI / 180d))));

    /// <summary>
    /// Tan of 30°, about 0.57735, used as the wide field of view for the held object.
    /// </summary>
    public static float DefaultObjectFieldOfView { get; } =
        X87.ToFloat(Math.Tan((float)(30d * (Math.PI / 180d))));
}
