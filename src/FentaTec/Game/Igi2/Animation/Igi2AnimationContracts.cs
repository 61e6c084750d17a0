namespace FentaTec.Game.Igi2.Animation;

/// <summary>Code run on a bone as the pose is built.</summary>
public interface IIgi2BoneCallbacks
{
    /// <summary>Runs on one bone, given its parent.</summary>
    void Run(Igi2BoneBuffer bones, int bone, int parent);
}

/// <summary>A model whose shape blends between morph targets.</summary>
public interface IIgi2MorphTargets
{
    /// <summary>The weight of each morph target.</summary>
    float[] MorphWeights { get; }
}

/// <summary>A source of bone poses.</summary>
public interface IIgi2PoseSource
{
    /// <summary>The bones this source drives.</summary>
    bool[] Mask { get; }

    /// <summary>Whether the source is free of clipping.</summary>
    bool IsNoClip { get; }

    /// <summary>Writes the interpolated pose into the masked bones.</summary>
    void Interpolate(Igi2BoneBuffer bones, bool[] mask);
}

/// <summary>The flags of an animation controller.</summary>
[Flags]
public enum Igi2AnimControllerBits
{
    /// <summary>
    /// Each flag is a separate bit, so any set can be combined. None means no flag is set.
    /// </summary>
    None = 0,
    Loop = 1 << 0,
    AutoStep = 1 << 1,
    Ended = 1 << 2,
    Spline = 1 << 3,
    NoClip = 1 << 4,
    SuppressTriggers = 1 << 5,
    NoRootTranslation = 1 << 6,
    /// <summary>The clip is held at a set frame instead of stepping; setting an animation clears it.</summary>
    UseFrame = 1 << 7,
}
