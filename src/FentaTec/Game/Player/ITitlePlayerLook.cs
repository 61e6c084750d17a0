using FentaTec.Core.Numerics;
namespace FentaTec.Game.Player;

/// <summary>
/// A player that can preview a look that has not been committed yet.
/// </summary>
public interface ITitlePlayerLook
{
    bool CanPreviewLook { get; }
    Matrix3f LookOrientation { get; }
    /// <summary>
    /// Returns the orientation the given mouse motion would give, without committing it to
    /// LookOrientation.
    /// </summary>
    Matrix3f PreviewLook(float mouseX, float mouseY, float sensitivity, bool invertMouse);

    /// <summary>
    /// GatherLook and ResetLook default to no-ops.
    /// </summary>
    void GatherLook(float mouseX, float mouseY, float sensitivity, bool invertMouse) { }
    void ResetLook() { }
}
