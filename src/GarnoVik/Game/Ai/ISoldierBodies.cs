/*
 * Declares the contract for a level's soldier bodies: loading, arming, per-frame drawing, picking,
 * binocular targeting and snapshots, plus the player's own body. Default members let an
 * implementation skip visibility, ground shadows, tracers and marked-others without extra code.
 * The two record structs carry soldiers and the player into a security camera check.
 * SecurityCamera.Tick consumes a list of SecurityCameraSubject values from it.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Ai;

/// <summary>
/// The level's soldiers, each with their own animated body.
/// </summary>
public interface ISoldierBodies : IDisposable
{
    /// <summary>
    /// One shared empty dictionary that the BinocularMarkedOthers default returns, so callers get
    /// an empty map rather than null.
    /// </summary>
    private static readonly IReadOnlyDictionary<object, BinocularMarkerColor> NoneMarked = new Dictionary<object, BinocularMarkerColor>();

    bool PlayerBodyFollowVisible { get; set; }

    void DrawBinocularOutlines(in Camera3D camera, float radiusPixels);

    int Load(LoadedMission mission, GameTask? levelRoot, IGroundHeightField? terrain = null, WorldRayCast? cast = null);

    /// <summary>
    /// The default getter returns null and the default setter discards the value, so
    /// implementations without visibility support need no code here.
    /// </summary>
    IPlacementVisibility? Visibility
    {
        get => null;
        set { }
    }

    /// <summary>
    /// The default does nothing, so implementations without ground shadows may leave it out.
    /// </summary>
    void DrawGroundShadows(in Camera3D camera, in Matrix4f projection)
    {
    }

    bool TryPick(Vector3d originUnits, Vector3d direction, double reachUnits, out string name, out double distanceUnits, out Vector3d feetUnits, out int zone);

    int Arm(LoadedMission mission, Game.Weapons.WeaponTypeRegistry roster);

    void ObserveView(in Camera3D camera, in Matrix4f projection);

    void BeginFrame(float tickFraction, bool smooth);

    void Draw(in Camera3D camera, in Matrix4f projection);

    void DrawPlayerBody(in Camera3D camera, in Matrix4f projection);

    void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection);

    BoneAttachment? PlayerBodyHandAttachment();

    bool DrawOutline(int index, in Camera3D camera, Bgra32 colour, float radius, bool throughWalls);

    void Snapshot(List<SoldierSnapshot> into);

    bool LoadPlayerBody(LoadedMission mission, string model, BoneAnimationSet animations, Vector3d position, float gamma);

    void StandPlayerBodyAt(Vector3d feetUnits, float facing);

    void HidePlayerBody();

    IReadOnlyList<EnemyOverlayBox> BinocularTargets(Camera3D camera, float horizontalTangent, int screenWidth, int screenHeight, int tick, float maxDetectionMetres, int simulationTick);

    bool TryDetectionInfo(Vector3d originUnits, Vector3d direction, double reachUnits, Vector3d enemyEyeUnits, out string? info);

    /// <summary>
    /// Defaults to the shared empty map when an implementation marks nobody.
    /// </summary>
    IReadOnlyDictionary<object, BinocularMarkerColor> BinocularMarkedOthers => NoneMarked;

    /// <summary>
    /// The default does nothing, so tracers only appear where an implementation overrides this.
    /// </summary>
    void DrawGunShotTracers(in Camera3D camera, in Matrix4f projection, int renderHeight, bool retailLine)
    {
    }

    IReadOnlyList<Vector3d> MapContacts();
    void LogAiSummary();
    IEnumerable<HumanOccupant> LiveOccupants();
}

/// <summary>
/// Key is compared with Equals to tell whether a camera's target changed. Task is compared by
/// reference so a camera skips its own task. Mark is the point tested against the view cone and for
/// occlusion, and it is the point the camera turns toward.
/// </summary>
public readonly record struct SecurityCameraSubject(object Key, Vector3d Mark, bool CamerasSide, bool Alive, GameTask? Task = null)
{
    public object Key
    {
        get;
        init;
    } = Key;
    public Vector3d Mark
    {
        get;
        init;
    } = Mark;
    public bool CamerasSide
    {
        get;
        init;
    } = CamerasSide;
    public bool Alive
    {
        get;
        init;
    } = Alive;
    public GameTask? Task
    {
        get;
        init;
    } = Task;
}

/// <summary>
/// Bundles the player's feet, posture and side with the soldiers as subjects, as one value for a
/// camera check.
/// </summary>
public readonly record struct SecurityCameraScan(Vector3d TargetFeet, bool TargetCrouching, bool TargetAlive, bool PlayerOnCamerasSide, IReadOnlyList<SecurityCameraSubject> Soldiers)
{
    public Vector3d TargetFeet
    {
        get;
        init;
    } = TargetFeet;
    public bool TargetCrouching
    {
        get;
        init;
    } = TargetCrouching;
    public bool TargetAlive
    {
        get;
        init;
    } = TargetAlive;
    public bool PlayerOnCamerasSide
    {
        get;
        init;
    } = PlayerOnCamerasSide;
    public IReadOnlyList<SecurityCameraSubject> Soldiers
    {
        get;
        init;
    } = Soldiers;
}
