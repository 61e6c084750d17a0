using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
/// One organic model's animation for the viewer: its <see cref="Igi2BoneSkin"/> and the clips
/// that play on its bone layout (<see cref="Igi2AnimationLibrary.ClipsOf"/>).
/// </summary>
public sealed class Igi2ModelAnimator : IModelAnimator
{
    /// <summary>The clock: 4800 time units per second.</summary>
    private const float TimePerSecond = 4800;

    private readonly Igi2BoneSkin _skin;
    private readonly BoneSkeleton _skeleton;
    private readonly Igi2AnimationClip[] _clips;
    private readonly Quaternion32[] _rotations;

    private Igi2ModelAnimator(Igi2BoneSkin skin, Igi2BoneHierarchy rig, Igi2AnimationClip[] clips)
    {
        _skin = skin;
        // The skeleton is built from the rig; _rotations holds one reused entry per bone and is
        // overwritten by each Pose call.
        _skeleton = rig.CreateSkeleton();
        _clips = clips;
        _rotations = new Quaternion32[rig.BoneCount];
        var names = new List<string>();
        names.AddRange(clips.Select(c => c.Loops ? c.Name + " (loops)" : c.Name));
        Clips = names.AsReadOnly();
    }

    public IReadOnlyList<string> Clips { get; }

    /// <summary>A model's animator, or null when it carries no hierarchy or its pack plays
    /// nothing on its bone layout.</summary>
    public static Igi2ModelAnimator? For(MefModel model, Igi2AnimationLibrary library)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(library);
        if (model.BoneHierarchy is { } rig && Igi2BoneSkin.Create(model) is { } skin)
        {
            // The clips are filtered to those with exactly the rig's bone count, so _rotations is
            // always large enough.
            Igi2AnimationClip[] clips = library.ClipsOf(rig).Where(c => c.BoneCount == rig.BoneCount).ToArray();
            if (clips.Length != 0) return new Igi2ModelAnimator(skin, rig, clips);
        }
        return null;
    }

    /// <summary>
    /// A standalone clip file played on the first pack model whose bone layout the clip's
    /// hierarchy carries -- the clip first, then that model's own clips.  Null when no model in
    /// the packs matches the clip's layout.
    /// </summary>
    public static AnimationFilePreview? PreviewFile(ReadOnlyMemory<byte> file, IEnumerable<LoadedPack> packs,
        Igi2AnimationLibrary library)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(library);
        Igi2AnimationClip clip = Igi2AnimationClip.Read(file);
        // Matching compares each bone's child count in order, not bone names, so different models
        // with the same tree shape all match.
        System.Collections.Generic.IReadOnlyList<byte> layout = clip.Hierarchy.ChildCounts;
        foreach (LoadedPack pack in packs)
        {
            // Model names are deduplicated and sorted case-insensitively, which makes the chosen
            // "first model" deterministic within each pack.
            foreach (string name in pack.Instances.Select(i => i.Name).Distinct()
                         .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                if (!pack.TryGetModel(name, out MefModel? model)) continue;
                if (model?.BoneHierarchy is not { } rig) continue;
                if (!rig.ChildCounts.SequenceEqual(layout)) continue;
                if (Igi2BoneSkin.Create(model) is not { } skin) continue;
                // The file's clip goes at index 0, and a library clip with the same name is
                // skipped so it does not appear twice.
                Igi2AnimationClip[] clips = new[] { clip }.Concat(library.ClipsOf(rig)
                    .Where(c => c.Name != clip.Name && c.BoneCount == rig.BoneCount)).ToArray();
                var animator = new Igi2ModelAnimator(skin, rig, clips);
                string notes = string.Create(CultureInfo.InvariantCulture,
                    $"clip {clip.Name}, {clip.BoneCount} bones, {clip.TotalTime / TimePerSecond:0.##} s  •  played on {name}");
                // The index 0 selects the file's clip.
                return new AnimationFilePreview(model!, name, animator, 0, notes);
            }
        }
        return null;
    }

    public float Seconds(int clip) => _clips[clip].TotalTime / TimePerSecond;

    public int Pose(int clip, float seconds, Span<Vertex3D> destination)
    {
        // The time is truncated to whole ticks of 1/4800 s and always loops; for example, 1.5 s
        // gives 7200.
        Vector3f translation = Igi2ClipSampler.Sample(_clips[clip], (int)(seconds * TimePerSecond), true, _rotations);
        // Only the Z part of the sampled translation is kept, while X and Y are pinned to zero.
        BonePose pose = BonePose.Evaluate(_skeleton, _rotations, new Vector3f(0, 0, translation.Z));
        return _skin.Skin(pose, 1, destination);
    }
}
