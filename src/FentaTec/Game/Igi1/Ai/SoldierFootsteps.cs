using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>The per-foot ground-contact sounds of the soldiers.</summary>
/// <remarks>
/// Each soldier keeps a cursor into the surface's footstep clips, so consecutive steps walk through
/// the clip set of the ground under him. The surface is read by one ray straight down from the
/// soldier's position.
/// </remarks>
internal sealed class SoldierFootsteps
{
    private readonly SoldierContext _context;
    private readonly Dictionary<SoldierView, int> _footCursors = [];
    public SoldierFootsteps(SoldierContext context) => _context = context;

    /// <summary>Where one foot's steps go.</summary>
    public Action<Footstep>? FootstepSound { get; set; }
    /// <summary>
    /// Receives the landing clip name and the world point it plays at.
    /// </summary>
    public Action<string, Vector3d>? LandSound { get; set; }

    /// <summary>The retail game materials, for the surface the footstep walks on.</summary>
    public GameMaterialRegistry? Materials { get; set; }

    /// <summary>The terrain's own material, when it carries one: what a man answers with when the ray
    /// under him finds no walkable material.</summary>
    public int? TerrainGameMaterialIndex { get; set; }

    /// <summary>Plays the landing thud for the surface under the soldier, when the surface names one.</summary>
    public void ReportLanding(SoldierView view)
    {
        // The delegate is read once so the null check and the call use the same handler.
        var landSound = LandSound;
        if (landSound is null || !TryGetGround(view, out var ground, out var worldHitPosition)) return;
        var name = FootstepSounds.LandSound(ground);
        // An empty or null name means the surface has no landing sound, and nothing plays.
        if (name is { Length: > 0 }) landSound(name, worldHitPosition);
    }

    /// <summary>The surface a foot is planted on, for both the steps and the landing thud.</summary>
    /// <remarks>Tries, in order: the walkable material the downward ray hits, the terrain's material,
    /// then the "Ground" material.</remarks>
    private bool TryGetGround(SoldierView view, out GameMaterial? material, out Vector3d worldHitPosition)
    {
        material = null;
        worldHitPosition = view.Position;
        var materials = Materials;
        var cast = _context.Cast;
        // Without materials or a cast function there is no surface, so neither steps nor landings
        // play.
        if (materials is null || cast is null) return false;
        var (top, bottom) = FootstepSounds.Probe(view.Position);
        // A hit counts only when its material is known and names a walk; otherwise the terrain
        // material is tried.
        if (cast(top, bottom, out var hit) && materials.TryGet(hit.Material, out var hitMaterial) && FootstepSounds.NamesAWalk(hitMaterial))
        {
            material = hitMaterial;
            worldHitPosition = hit.Position;
            return true;
        }
        // Terrain and "Ground" fallbacks keep the soldier's own position as the sound position,
        // since the ray gave no usable hit.
        if (TerrainGameMaterialIndex is { } index && materials.TryGet(index, out var terrainMaterial))
        {
            material = terrainMaterial;
            return true;
        }
        if (materials.TryGetByName("Ground", out var ground))
        {
            material = ground;
            return true;
        }
        return false;
    }

    /// <summary>Forgets every soldier's stride cursor.</summary>
    public void Clear() => _footCursors.Clear();
    /// <summary>
    /// Drops this soldier's stride cursor; a later step starts his clip set from the beginning
    /// again.
    /// </summary>
    public void Forget(SoldierView view) => _footCursors.Remove(view);

    /// <param name="crouched">The man is crouching: his steps play at a reduced volume.</param>
    public void ReportFootstep(SoldierView view, bool crouched)
    {
        var footstep = FootstepSound;
        if (footstep is null || !TryGetGround(view, out var ground, out var worldHitPosition)) return;
        // A soldier with no stored cursor starts at zero; TryGetValue leaves the default when the
        // key is absent.
        _footCursors.TryGetValue(view, out var cursor);
        var name = FootstepSounds.Next(ground, ref cursor, out var intensity);
        _footCursors[view] = cursor;
        // The cursor is stored before this check, so a clip with no name still advances the stride
        // and the next step plays the following clip.
        if (name.Length == 0) return; // no sound for this clip, but the cursor still moves on
        footstep(new Footstep(
            Sound: name,
            PositionInUnits: worldHitPosition,
            HearingRadiusInUnits: FootstepSounds.HearingRadiusInUnits(ground),
            CycleSlot: intensity,
            VolumeScale: crouched ? 0.66f : 1f));
    }
}
