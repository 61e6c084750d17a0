/*
 * FourCC tags naming the groups and chunks of the bone animation IFF layout, which the BOBJ reader
 * uses to find each part.
 */
using FentaTec.Core;

namespace FentaTec.Formats.Animation;

/// <summary>Tags of the bone animation payload.</summary>
public static class BoneAnimationTags
{
    /// <summary>The IFF <c>BOBJ</c> form carrying a skeleton and its animation list.</summary>
    public static readonly FourCc BoneObject = FourCc.FromString("BOBJ");

    /// <summary>
    /// The BOBH group holds a BOSH header, PLST parent ids and TLST per-bone translations, which
    /// are read into one BoneSkeleton.
    /// </summary>
    public static readonly FourCc BoneHierarchy = FourCc.FromString("BOBH");
    public static readonly FourCc SkeletonHeader = FourCc.FromString("BOSH");
    public static readonly FourCc ParentList = FourCc.FromString("PLST");
    public static readonly FourCc TranslationList = FourCc.FromString("TLST");

    /// <summary>
    /// The BOAL group holds a BALH header, then BOAN groups. Each BOAN holds BOAH, optional
    /// BOTH/BOTD and BOEH/BOED pairs, and one BORH/BORD pair per bone.
    /// </summary>
    public static readonly FourCc AnimationList = FourCc.FromString("BOAL");
    public static readonly FourCc AnimationListHeader = FourCc.FromString("BALH");
    public static readonly FourCc Animation = FourCc.FromString("BOAN");
    public static readonly FourCc AnimationHeader = FourCc.FromString("BOAH");
    public static readonly FourCc TranslationHeader = FourCc.FromString("BOTH");
    public static readonly FourCc TranslationData = FourCc.FromString("BOTD");
    public static readonly FourCc RotationHeader = FourCc.FromString("BORH");
    public static readonly FourCc RotationData = FourCc.FromString("BORD");
    public static readonly FourCc EventHeader = FourCc.FromString("BOEH");
    public static readonly FourCc EventData = FourCc.FromString("BOED");

    public static readonly FourCc PackAnimationNames = FourCc.FromString("BANM");
}
