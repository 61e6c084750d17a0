/*
 * Collects every breakable pane in a level. Build walks the collision world and makes a pane for
 * each solid whose owner carries a glass key, then registers it with the explosion world. Panes
 * are kept in a list, which fixes the order for Run and saving, and in a dictionary by key. Run
 * and Restore both finish by rebuilding the list of removed panes that IsGone searches.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// The level's breakable panes.
/// </summary>
public sealed class Igi2GlassContainer
{
    public const string Call = "GlassContainer";

    private readonly List<Igi2Glass> _panes = [];
    private readonly Dictionary<string, Igi2Glass> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// A snapshot of the removed panes, refreshed only by NoteGone.
    /// </summary>
    private readonly List<Igi2Glass> _gone = [];

    public IReadOnlyList<Igi2Glass> Panes => _panes;

    public static Igi2GlassContainer Build(
        Igi2CollisionWorld world, Func<string, MefModel?> models,
        IgiRandom random, Igi2ExplosionWorld? explosions)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(models);

        var container = new Igi2GlassContainer();
        foreach (var solid in world.Objects)
        {
            if (solid.Owner is not Igi2CollisionOwner { GlassKey: { } key } owner)
                continue;
            // The model lookup may return null; such a pane then ignores explosion hits.
            var glass = new Igi2Glass(solid, key, models(owner.Model), random)
            {
                Explosions = explosions,
            };
            explosions?.AddTarget(glass);
            container.Add(glass);
        }
        return container;
    }

    public void Add(Igi2Glass glass)
    {
        ArgumentNullException.ThrowIfNull(glass);
        _panes.Add(glass);
        // With a duplicate key the later pane wins in Find, but both stay in _panes and both are
        // saved.
        _byKey[glass.Key] = glass;
    }

    public Igi2Glass? Find(string key) => _byKey.GetValueOrDefault(key);

    public void Run()
    {
        foreach (var pane in _panes)
            pane.Run();
        NoteGone();
    }

    public string SaveLines()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var pane in _panes)
        {
            // Each line records IsRemoved rather than IsBroken, so a pane broken this frame but
            // not yet removed saves as 0.
            builder.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"{Call}(\"{pane.Key}\", {(pane.IsRemoved ? 1 : 0)});\r\n");
        }
        return builder.ToString();
    }

    public void Restore(IReadOnlyDictionary<string, int> saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        foreach (var pane in _panes)
            pane.SetBroken(saved.TryGetValue(pane.Key, out var broken) && broken != 0);
        NoteGone();
    }

    public bool IsGone(int levelId, Vector3d position)
    {
        foreach (var pane in _gone)
        {
            if (pane.Solid.Owner is not Igi2CollisionOwner owner
                || owner.LevelId != levelId)
            {
                continue;
            }
            // A match requires every axis to lie strictly within 1 unit of the given position.
            if (Math.Abs(pane.Solid.Position.X - position.X) < 1d
                && Math.Abs(pane.Solid.Position.Y - position.Y) < 1d
                && Math.Abs(pane.Solid.Position.Z - position.Z) < 1d)
            {
                return true;
            }
        }
        return false;
    }

    private void NoteGone()
    {
        _gone.Clear();
        _gone.AddRange(_panes.Where(static g => g.IsRemoved));
    }
}
