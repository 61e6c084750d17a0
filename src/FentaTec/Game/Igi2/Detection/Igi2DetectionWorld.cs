/*
 * Gathers what detection reads from the game: the list of detectables, two clocks and the ray
 * queries. Clocks and filters are delegates the host replaces; until then both clocks read 0. Each
 * line-of-sight call builds a WorldLineOfSight, attaches an owner filter and hands it to the sight
 * query with a group mask. When no sight query was given, every call reports a clear line with
 * full transparency.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Detection;

/// <summary>The game state detection reads, wrapping the engine seams it has no direct handle on.</summary>
public sealed class Igi2DetectionWorld
{
    private readonly IIgi2SightQuery? sight;
    private readonly Igi2GameMaterials? materials;

    public Igi2DetectionWorld(IIgi2SightQuery? sight, Igi2GameMaterials? materials)
    {
        this.sight = sight;
        this.materials = materials;
        // While FlowTicks reads 0, only detections holding slot 0 pass the tick test in Run.
        FlowTicks = static () => 0;
        LevelTick = static () => 0;
        // By default, collision owners carrying a GlassKey are left out of the query and every
        // other owner is included.
        SightIncludes = static owner => owner is not Igi2CollisionOwner { GlassKey: not null };
    }

    /// <summary>Live targets. Dead ones are culled by their objects, not here.</summary>
    public List<IAiDetectable> Detectables { get; } = new();

    private int _nextDisplace;

    public void Register(IAiDetectable detectable)
    {
        // Registering the same detectable twice leaves a single entry.
        if (!Detectables.Contains(detectable))
        {
            Detectables.Add(detectable);
        }
    }

    public void Remove(IAiDetectable detectable)
    {
        int index = Detectables.IndexOf(detectable);
        if (index < 0)
        {
            return;
        }
        // The last entry is moved into the hole, which avoids shifting but changes the order Run
        // walks.
        int last = Detectables.Count - 1;
        Detectables[index] = Detectables[last];
        Detectables.RemoveAt(last);
    }

    public Func<int> FlowTicks { get; set; }

    /// <summary>The level's own clock, not the interface's.</summary>
    public Func<int> LevelTick { get; set; }

    public Func<object, bool> SightIncludes { get; set; }

    /// <summary>The owner whose shot this is, if any, so their gun is not their own blocker.</summary>
    public Func<object, object?>? GunOperatorOf { get; set; }

    internal int TakeDisplaceTick()
    {
        int value = _nextDisplace;
        _nextDisplace = (_nextDisplace + 1) % 4;
        return value;
    }

    public Igi2GameMaterials? Materials => materials;

    /// <summary>No fixture means nothing can block.</summary>
    public bool LineOfSight(
        Vector3d from,
        Vector3d to,
        uint groups,
        out float transparency,
        object? passes = null)
    {
        transparency = 1f;
        if (sight is null)
        {
            return true;
        }
        // passes stands as both viewer and target, so it is left out of the query, and so is any
        // owner GunOperatorOf maps to it.
        var query = new WorldLineOfSight(from, to, materials!) { Includes = Through(passes, passes) };
        bool hit = sight.LineOfSight(query, groups);
        transparency = query.Transparency;
        return hit;
    }

    /// <summary>For callers with no body to pierce, or a count to keep.</summary>
    public bool LineOfSight(
        Vector3d from,
        Vector3d to,
        uint groups,
        Func<object, bool> passes,
        out float transparency)
    {
        ArgumentNullException.ThrowIfNull(passes);
        transparency = 1f;
        if (sight is null)
        {
            return true;
        }
        // The filter is read now, so a later change to SightIncludes does not reach this query;
        // owners that passes accepts are also left out.
        Func<object, bool> includes = SightIncludes;
        var query = new WorldLineOfSight(
            from,
            to,
            materials!)
        {
            Includes = owner => !passes(owner) && includes(owner)
        };
        bool hit = sight.LineOfSight(query, groups);
        transparency = query.Transparency;
        return hit;
    }

    /// <summary>The query, plus the thresholds that count a crossing as visible.</summary>
    internal bool CanSee(Vector3d from, Vector3d to, object? viewer, object? target, out int? material)
    {
        material = null;
        if (sight is null)
        {
            return true;
        }
        var query = new WorldLineOfSight(from, to, materials!) { Includes = Through(viewer, target) };
        // A true answer is taken as a clear line, with no material. Otherwise the crossing still
        // counts as seen when its transparency is at least ClearEnough, and its material is
        // reported: 0.7 is seen, 0.3 is not.
        if (sight.LineOfSight(query, Igi2DetectionWorld.SightGroups))
        {
            return true;
        }
        if (query.Transparency < Igi2DetectionWorld.ClearEnough)
        {
            return false;
        }
        material = query.Material;
        return true;
    }

    private Func<object, bool> Through(object? viewer, object? target)
    {
        Func<object, bool> includes = SightIncludes;
        Func<object, object?>? gunner = GunOperatorOf;
        // Without a viewer or a target the plain filter is returned. Otherwise an owner is left
        // out when it is the viewer or the target, or when GunOperatorOf maps it to either.
        if (viewer is null && target is null)
        {
            return includes;
        }
        return owner =>
        {
            if (!ReferenceEquals(owner, viewer) && !ReferenceEquals(owner, target))
            {
                object? shooter = gunner?.Invoke(owner);
                if (shooter is null || (!ReferenceEquals(shooter, viewer) && !ReferenceEquals(shooter, target)))
                {
                    return includes(owner);
                }
            }
            return false;
        };
    }

    public const uint SightGroups = 0x982D_F002u;
    public const float ClearEnough = 0.5f;
}
