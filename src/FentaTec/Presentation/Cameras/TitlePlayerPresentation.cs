/*
 * Keeps the last two captured player frames and blends between them by a render alpha, so the
 * title camera, field of view and first-person hands move smoothly between ticks. Reset or
 * CaptureTick must run before Camera or FieldOfView, which throw when nothing has been captured.
 * CaptureTick collapses the pair to one frame on cutscenes and large jumps, so no blend crosses a
 * cut. When a look preview is set and both frames carry a captured look, the captured look is
 * removed from each frame and the preview look is applied in its place.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;

namespace FentaTec.Presentation.Cameras;

public sealed class TitlePlayerPresentation
{
    /// <summary>
    /// Captured eye positions are divided by this, while hand origins keep the undivided units, so
    /// FirstPerson multiplies eye positions back before mixing the two.
    /// </summary>
    private const double EngineScale = 4096d;
    private const double DetachDistance = 32d;

    private Frame? _previous;
    private Frame? _current;
    private Matrix3f? _previewLook;

    public void SetLookPreview(Matrix3f? orientation) => _previewLook = orientation;

    /// <summary>Whether a previewed look is steering the view, so the blended eye is not the captured one.</summary>
    public bool HasLookPreview => _previewLook is not null;

    public void Reset(TitlePlayerFeatures player)
    {
        ArgumentNullException.ThrowIfNull(player);

        _current = Capture(player);
        _previous = _current;
        _previewLook = null;
    }

    public void CaptureTick(TitlePlayerFeatures player)
    {
        ArgumentNullException.ThrowIfNull(player);

        var captured = Capture(player);
        _previous = _current;
        // Setting previous to the captured frame makes every alpha return the new frame. This
        // happens for the first capture, any cutscene frame, a change into or out of a cutscene,
        // or an eye move longer than DetachDistance in divided units.
        if (_previous is null || captured.Cutscene || _previous.Cutscene != captured.Cutscene
            || (captured.Eye.Position - _previous.Eye.Position).Length > DetachDistance)
        {
            _previous = captured;
        }

        _current = captured;
    }

    public Camera3D Camera(float alpha)
    {
        var current = _current ?? throw new InvalidOperationException("No title frame captured.");
        var previous = _previous ?? current;
        // Each eye orientation is multiplied by the transpose of its own reordered captured look
        // to remove that look. What remains is blended between the two frames, and the preview
        // look is applied last.
        if (_previewLook is { } look && current.Look is { } currentLook && previous.Look is { } previousLook)
        {
            var previousWorldYaw = previous.Eye.Orientation * CameraOrientation(previousLook).Transposed();
            var currentWorldYaw = current.Eye.Orientation * CameraOrientation(currentLook).Transposed();
            var worldYaw = alpha >= 1f ? currentWorldYaw
                : alpha <= 0f ? previousWorldYaw : Interpolation.InterpolateRotation(ref previousWorldYaw, ref currentWorldYaw, alpha);
            return new Camera3D(alpha >= 1f ? current.Eye.Position : alpha <= 0f ? previous.Eye.Position
                : Vector3d.Lerp(previous.Eye.Position, current.Eye.Position, alpha), worldYaw * CameraOrientation(look));
        }
        if (alpha >= 1f)
        {
            return current.Eye;
        }
        if (alpha <= 0f)
        {
            return previous.Eye;
        }
        // Rows are blended separately. Left is then made perpendicular to forward by removing its
        // forward component, and up is rebuilt from their cross product, so the rows stay unit
        // length and perpendicular after linear blending.
        var forward = Vector3f.Lerp(previous.Eye.Orientation.Row3, current.Eye.Orientation.Row3, alpha).Normalized();
        var left = Vector3f.Lerp(previous.Eye.Orientation.Row1, current.Eye.Orientation.Row1, alpha);
        left = (left - forward * Vector3f.Dot(left, forward)).Normalized();
        var up = Vector3f.Cross(left, forward);

        return new Camera3D(Vector3d.Lerp(previous.Eye.Position, current.Eye.Position, alpha), Matrix3f.FromRows(left, up, forward));
    }

    public float FieldOfView(float alpha)
    {
        var current = _current ?? throw new InvalidOperationException("No title frame captured.");
        if (alpha >= 1f)
        {
            return current.FieldOfView;
        }
        var previous = _previous ?? current;
        // Alpha is clamped, so a negative alpha gives the previous value; a blend from 60 to 70 at
        // alpha 0.25 gives 62.5.
        return previous.FieldOfView + (current.FieldOfView - previous.FieldOfView) * Math.Clamp(alpha, 0f, 1f);
    }

    public TitleFirstPersonView? FirstPerson(float alpha)
    {
        var blended = BlendFirstPerson(alpha);
        var current = _current;
        var previous = _previous;
        // Without a preview, or without a captured look in both frames, the plain blend from
        // BlendFirstPerson is returned unchanged.
        if (blended is null || _previewLook is not { } look || current?.Look is not { } currentLook
            || previous?.Look is not { } previousLook)
        {
            return blended;
        }
        alpha = Math.Clamp(alpha, 0f, 1f);
        var eye = Vector3d.Lerp(previous.Eye.Position, current.Eye.Position, alpha) * EngineScale;
        var previousHands = previous.Hands;
        var currentHands = current.Hands;
        if (previousHands is null || currentHands is null)
        {
            return blended;
        }
        // The hands are carried through each frame's look space so they follow the previewed look.
        var previousHand = previousHands.Origin - previous.Eye.Position * EngineScale;
        var currentHand = currentHands.Origin - current.Eye.Position * EngineScale;
        var lookHand = Vector3f.Lerp(previousLook.Transform(ToFloat(previousHand)),
            currentLook.Transform(ToFloat(currentHand)), alpha);
        var previousRotation = previousLook.Transposed() * previousHands.Orientation;
        var currentRotation = currentLook.Transposed() * currentHands.Orientation;
        var rotation = Interpolation.InterpolateRotation(ref previousRotation, ref currentRotation, alpha);
        // The blended offset and rotation are in look space; the transposed preview look maps the
        // offset out of it, and the preview look is applied to the rotation.
        var inverseLook = look.Transposed();
        var offset = inverseLook.Transform(lookHand);
        return blended with
        {
            Origin = eye + new Vector3d(offset.X, offset.Y, offset.Z),
            Orientation = look * rotation,
        };
    }

    private TitleFirstPersonView? BlendFirstPerson(float alpha)
    {
        var current = _current?.Hands;
        var previous = _previous?.Hands;
        // Blending only happens when both frames list the same models in the same order with equal
        // bone counts; otherwise the current hands are returned as they are, so unrelated parts
        // are never mixed.
        if (current is null || previous is null || alpha >= 1f || current.Parts.Count != previous.Parts.Count)
        {
            return current;
        }
        for (var i = 0; i < current.Parts.Count; i++)
        {
            if (!string.Equals(current.Parts[i].Model, previous.Parts[i].Model, StringComparison.Ordinal)
                || current.Parts[i].Pose?.BoneCount != previous.Parts[i].Pose?.BoneCount)
            {
                return current;
            }
        }
        alpha = Math.Clamp(alpha, 0f, 1f);
        var parts = new TitleViewModelPart[current.Parts.Count];
        for (var i = 0; i < parts.Length; i++)
        {
            var before = previous.Parts[i];
            var now = current.Parts[i];
            var beforeOrientation = before.Orientation;
            var nowOrientation = now.Orientation;
            // Poses are not blended here: the previous pose travels with each part, and
            // PoseInterpolation below records the alpha used.
            parts[i] = now with
            {
                Position = Vector3f.Lerp(before.Position, now.Position, alpha),
                Orientation = Interpolation.InterpolateRotation(ref beforeOrientation, ref nowOrientation, alpha),
                PreviousPose = before.Pose,
            };
        }
        var previousOrientation = previous.Orientation;
        var currentOrientation = current.Orientation;
        return current with
        {
            Origin = Vector3d.Lerp(previous.Origin, current.Origin, alpha),
            Orientation = Interpolation.InterpolateRotation(ref previousOrientation, ref currentOrientation, alpha),
            ObjectFieldOfView = previous.ObjectFieldOfView + (current.ObjectFieldOfView - previous.ObjectFieldOfView) * alpha,
            Parts = parts,
            PoseInterpolation = alpha,
        };
    }

    private static Frame Capture(TitlePlayerFeatures features)
    {
        var player = features.Player;
        return new Frame(
            new Camera3D(player.EyePosition * (1d / EngineScale), player.ViewOrientation),
            player.FieldOfViewScale,
            features.FirstPerson?.FirstPerson,
            player.IsCutscenePlaying,
            features.Look is { CanPreviewLook: true, LookOrientation: var look } ? look : null);
    }

    /// <summary>
    /// Builds rows from the look's first, third and second columns, swapping its second and third
    /// axes.
    /// </summary>
    private static Matrix3f CameraOrientation(Matrix3f look) => Matrix3f.FromRows(look.Column1, look.Column3, look.Column2);

    private static Vector3f ToFloat(Vector3d value) => new(
        (float)value.X,
        (float)value.Y,
        (float)value.Z);

    private sealed record Frame(Camera3D Eye, float FieldOfView, TitleFirstPersonView? Hands, bool Cutscene, Matrix3f? Look);
}
