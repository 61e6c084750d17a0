using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi1.World;

/// <summary>The five gradient colours a level gives its <c>FlatSky</c> dome.</summary>
public readonly record struct SkyDomeColours(
    Vector3f Top,
    Vector3f Middle1,
    Vector3f Middle2,
    Vector3f Bottom1,
    Vector3f Bottom2)
{
    /// <summary>The task type a level's dome colours are read from.</summary>
    public const string TaskTypeName = "FlatSky";

    /// <summary>
    /// The dome's mean luminance over its top, middle and bottom bands.
    /// </summary>
    public float MeanLuminance
    {
        // Each band counts a third, so a pair of middle or bottom colours weighs as much as the
        // single top colour.
        get
        {
            var top = Luminance(Top);
            var middle = (Luminance(Middle1) + Luminance(Middle2)) * 0.5f;
            var bottom = (Luminance(Bottom1) + Luminance(Bottom2)) * 0.5f;

            return (top + middle + bottom) / 3f;
        }
    }

    /// <summary>
    /// Rec. 709 luma weights; they sum to 1, so white (1,1,1) gives 1.
    /// </summary>
    private static float Luminance(Vector3f c)
        => c.X * 0.2126f + c.Y * 0.7152f + c.Z * 0.0722f;

    /// <summary>Reads a level's dome out of its first <c>FlatSky</c> task.</summary>
    public static bool TryRead(GameTask? levelRoot, out SkyDomeColours colours)
    {
        // The parameter is nullable, but a null root throws rather than returning false.
        ArgumentNullException.ThrowIfNull(levelRoot);

        // The out value must be set before the early return; callers get default when no task is
        // found.
        colours = default;

        var task = Find(levelRoot);

        if (task is null)
        {
            return false;
        }

        // Read first because snapping reuses them for the first middle and bottom slots.
        var middle2 = Colour(task, "SkyDome Middle Colour 2");
        var bottom2 = Colour(task, "SkyDome Bottom Colour 2");

        // `SkyDome Snap Colours` makes the first middle and bottom colours take the second ones.
        var snap = task.TryGetValue("SkyDome Snap Colours", out var snapValue) && snapValue is true;

        colours = new SkyDomeColours(
            Colour(task, "SkyDome Top Colour"),
            snap ? middle2 : Colour(task, "SkyDome Middle Colour 1"),
            middle2,
            snap ? bottom2 : Colour(task, "SkyDome Bottom Colour 1"),
            bottom2);

        return true;
    }

    /// <summary>
    /// A missing property or a non-Vector3f value reads as default, so a partial task still yields
    /// a dome.
    /// </summary>
    private static Vector3f Colour(DeclaredTask task, string name)
        => task.TryGetValue(name, out var value) && value is Vector3f c ? c : default;

    /// <summary>
    /// Depth-first, pre-order: the first matching task in tree order wins, and a match's own
    /// children are not searched.
    /// </summary>
    private static DeclaredTask? Find(GameTask task)
    {
        if (task is DeclaredTask declared &&
            string.Equals(declared.Type.Name, TaskTypeName, StringComparison.Ordinal))
        {
            return declared;
        }

        foreach (var child in task.Children)
        {
            var found = Find(child);

            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
