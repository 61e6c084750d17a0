using FentaTec.Formats.Animation;

namespace FentaTec.Presentation.Rendering;

/// <summary>Retail-style pose upload latch for playback previews: CA_CAr.cpp rebuilds
/// the CODA only when InitModel swaps the CHAR. A fresh savegame pose means a new or
/// replaced instance; the uploaded duplicate lets the first predicted tick proceed.</summary>
public sealed class PoseUploadLatch
{
    private BonePose? _lastPose;
    /// <summary>
    /// Set on a new pose so the same pose is uploaded once more on the next call.
    /// </summary>
    private bool _duplicatePending;

    public bool ShouldUpload(BonePose pose)
    {
        ArgumentNullException.ThrowIfNull(pose);
        // Identity comparison: a different BonePose object with equal values still counts as new.
        if (!ReferenceEquals(_lastPose, pose))
        {
            _lastPose = pose;
            _duplicatePending = true;
            return true;
        }
        if (_duplicatePending)
        {
            _duplicatePending = false;
            return true;
        }
        return false;
    }
}
