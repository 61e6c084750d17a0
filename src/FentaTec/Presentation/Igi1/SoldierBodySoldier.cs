namespace FentaTec.Presentation.Igi1;

using Core.Numerics;
using Game.Igi1.Ai;
using Game.Igi1.Player;
using Game.World;

/// <summary>
/// A read-only view of one drawn soldier: his view, his mind, his tick and draw placement,
/// his shot count and where his weapon's muzzle sits.
/// </summary>
public sealed class SoldierBodySoldier
{
    /// <summary>
    /// Wraps live state: every property reads the member at call time, so values change from tick
    /// to tick and from frame to frame.
    /// </summary>
    private readonly SoldierGroup _group;
    private readonly SoldierMember _member;

    internal SoldierBodySoldier(SoldierGroup group, SoldierMember member, SoldierSimulation simulation, FentaTec.Rendering.IGraphicsDevice device)
    {
        _group = group;
        _member = member;
        Simulation = simulation;
        Device = device;
    }

    public SoldierView View => _member.Agent.View;
    /// <summary>
    /// Looked up again on each read rather than held, so the view always reaches the current mind.
    /// </summary>
    public Igi1HumanAi Brain => Simulation.BrainOf(_member.Agent.View);
    public SoldierSimulation Simulation { get; }
    public FentaTec.Rendering.IGraphicsDevice Device { get; }

    public float LowestVertexZ => _group.Body.LowestVertexZ;

    public bool HasTickState => _member.HasTickState;
    public Vector3d TickWhere => _member.TickWhere;
    public Vector3d PrevTickWhere => _member.PrevTickWhere;
    public Matrix3f TickOrientation => _member.TickOrientation;

    public bool HasFrameState => _member.HasFrameState;
    public Vector3d DrawnWhere => _member.DrawnWhere;
    public Matrix3f DrawnOrientation => _member.DrawnOrientation;

    /// <summary>
    /// True on the first frame a soldier is resolved, when no earlier draw placement exists to
    /// blend or trail from.
    /// </summary>
    public bool NoHistoryThisFrame => _member.NoHistoryThisFrame;

    public int ShotSequence => _member.Agent.ShotSequence;

    public Vector3f? HeldWeaponMuzzle => _member.Weapon?.Muzzle;
}

/// <summary>
/// One body's draw group: its mesh, its pack, and the soldiers who wear it.
/// </summary>
internal sealed class SoldierGroup
{
    private readonly List<SoldierMember> _soldiers;

    public SoldierGroup(
        SoldierModelGroup roster, MeshGeometry geometry, FentaTec.Rendering.MeshHandle mesh,
        Formats.World.MtpInstance? instance, LoadedPack pack)
    {
        Roster = roster;
        Geometry = geometry;
        Mesh = mesh;
        Instance = instance;
        Pack = pack;
        // Empty until set, so readers never see null before the level and triangle lists are
        // filled.
        Lower = Array.Empty<SoldierLevel>();
        Triangles = Array.Empty<int>();
        _soldiers = new List<SoldierMember>();
    }

    public SoldierModelGroup Roster { get; }
    public SoldierBodyModel Body => Roster.Body;
    public MeshGeometry Geometry { get; }
    public FentaTec.Rendering.MeshHandle Mesh { get; set; }
    public Formats.World.MtpInstance? Instance { get; }
    public LoadedPack Pack { get; }
    public IReadOnlyList<SoldierLevel> Lower { get; set; }
    public int[] Triangles { get; set; }
    public List<SoldierMember> Soldiers => _soldiers;

    /// <summary>
    /// Adds a member to the draw list only, leaving the roster alone.
    /// </summary>
    public void AddDrawn(SoldierMember member) => _soldiers.Add(member);

    /// <summary>
    /// Adds to both the draw list and the roster.
    /// </summary>
    public void Add(SoldierMember member)
    {
        _soldiers.Add(member);
        Roster.Add(member.Agent);
    }
}

/// <summary>One soldier's held weapon: its own MTP mesh, its pack and its presentation.</summary>
internal sealed class SoldierHeldWeapon
{
    private Vector3f? _magicMuzzle;

    public SoldierHeldWeapon(
        MeshGeometry geometry, FentaTec.Rendering.MeshHandle mesh, Formats.World.MtpInstance? instance,
        LoadedPack pack, IHeldWeaponPresenter presentation, Vector3f? magicMuzzle = null)
    {
        _magicMuzzle = magicMuzzle;
        Geometry = geometry;
        Mesh = mesh;
        Instance = instance;
        Pack = pack;
        Presentation = presentation;
    }

    public MeshGeometry Geometry { get; }
    public FentaTec.Rendering.MeshHandle Mesh { get; }
    public Formats.World.MtpInstance? Instance { get; }
    public LoadedPack Pack { get; }
    public IHeldWeaponPresenter Presentation { get; }

    /// <summary>
    /// The presentation's muzzle point when it has one, else the muzzle given at construction.
    /// </summary>
    public Vector3f? Muzzle => Presentation?.MuzzleMetres ?? _magicMuzzle;
}
