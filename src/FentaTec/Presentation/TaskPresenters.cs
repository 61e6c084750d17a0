using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Presentation.Hud;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Fixed-function lighting: the ambient tint, the sun colour and the sun
/// direction.</summary>
public readonly record struct FixedFunctionSun(Vector3f Ambient, Vector3f Colour, Vector3f Direction);

/// <summary>Lighting a task presenter may apply to objects before drawing: a lightmap gain
/// and an optional sun.</summary>
public readonly record struct ObjectShading(float LightmapGain, FixedFunctionSun? Sun)
{
    /// <summary>No extra shading: unit gain and no sun.</summary>
    public static ObjectShading Default => new(1f, null);
}

/// <summary>What a registered task factory receives when one of its tasks spawns: the live
/// device, the shared resources, the level's root task, and the logger.</summary>
public readonly record struct TaskPresenterRequest(
    IGraphicsDevice Device, ResourceRegistry Resources, GameTask LevelRoot, IFentaTecLogger Logger);

/// <summary>Visual state for one task: per-frame <see cref="Draw"/> and disposal behind a
/// contract.</summary>
public interface ITaskPresenter : IDisposable
{
    /// <param name="camera">The render camera.</param>
    /// <param name="projection">The frame's projection.</param>
    /// <param name="blend">The fixed-step blend for the root pose.</param>
    void Draw(in Camera3D camera, in Matrix4f projection, float blend);

    /// <summary>Draws muzzle flashes; nothing by default.</summary>
    void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection)
    {
    }

    /// <summary>Draws particles; nothing by default.</summary>
    void DrawParticles(in Camera3D camera, in Matrix4f projection, float blend)
    {
    }

    /// <summary>Whether this presenter casts a shadow; false by default.</summary>
    bool CastsShadow => false;

    /// <summary>Draws outlines for the marked tasks; nothing by default.</summary>
    void DrawOutlines(
        System.Collections.Generic.IReadOnlyDictionary<object, Game.Player.BinocularMarkerColor> marked,
        in Camera3D camera, float radiusPixels)
    {
    }
}

/// <summary>
/// The presentation registry: presenter factories by request/presenter pair, per task type,
/// per level, and for HUD overlays.
/// </summary>
public sealed class PresenterRegistry
{
    private readonly Dictionary<(Type Request, Type Presenter), Delegate> _factories = new();
    private readonly Dictionary<Type, Func<GameTask, TaskPresenterRequest, ITaskPresenter?>> _taskFactories = new();
    private readonly List<Func<TaskPresenterRequest, ITaskPresenter?>> _levelFactories = new();
    private readonly List<Func<TaskPresenterRequest, IHudOverlay?>> _hudFactories = new();

    public int TaskTypeCount => _taskFactories.Count;
    public int LevelPresenterCount => _levelFactories.Count;

    /// <summary>Registers a factory for a request/presenter pair; registering the same pair
    /// twice throws.</summary>
    public PresenterRegistry Add<TRequest, TPresenter>(PresenterFactory<TRequest, TPresenter> factory)
        where TPresenter : class
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Keyed on both generic types, so the same request type can produce different presenter
        // types independently.
        if (!_factories.TryAdd((typeof(TRequest), typeof(TPresenter)), factory))
            throw new InvalidOperationException(
                $"A {typeof(TPresenter).Name} made from a {typeof(TRequest).Name} is already registered.");
        return this;
    }

    /// <summary>Register, or overwrite, a family factory under its request/presenter pair.</summary>
    public PresenterRegistry Replace<TRequest, TPresenter>(
        PresenterFactory<TRequest, TPresenter> factory) where TPresenter : class
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factories[(typeof(TRequest), typeof(TPresenter))] = factory;
        return this;
    }

    /// <summary>Puts a factory in front of the registered one: a non-null result is the
    /// instance, a null result falls through to the previous factory. An unregistered pair
    /// is simply added.</summary>
    public PresenterRegistry Before<TRequest, TPresenter>(
        PresenterFactory<TRequest, TPresenter> factory) where TPresenter : class
    {
        ArgumentNullException.ThrowIfNull(factory);
        // When no factory exists yet, this behaves exactly like Add, with no fallback.
        if (!_factories.TryGetValue((typeof(TRequest), typeof(TPresenter)), out var after))
            return Add(factory);
        // This cast holds because every path that stores into _factories stores a factory of this
        // exact generic pair.
        var fallback = (PresenterFactory<TRequest, TPresenter>)after;
        _factories[(typeof(TRequest), typeof(TPresenter))] = new PresenterFactory<TRequest, TPresenter>(
            (in TRequest request) => factory(in request) ?? fallback(in request));
        return this;
    }

    /// <summary>True when a factory is registered for this request/presenter pair.</summary>
    public bool Has<TRequest, TPresenter>() where TPresenter : class =>
        _factories.ContainsKey((typeof(TRequest), typeof(TPresenter)));

    /// <summary>The registered factory's presenter for <paramref name="request"/>, or null when the pair is
    /// unregistered (the caller chooses fallback).</summary>
    public TPresenter? Create<TRequest, TPresenter>(in TRequest request) where TPresenter : class =>
        _factories.TryGetValue((typeof(TRequest), typeof(TPresenter)), out var factory)
            ? ((PresenterFactory<TRequest, TPresenter>)factory)(request) : null;

    /// <summary>
    /// Registers a presenter factory for <typeparamref name="TTask"/>; it also serves derived task
    /// types that have no registration of their own. Registering the same type again replaces it.
    /// </summary>
    public PresenterRegistry ForTask<TTask>(
        Func<TTask, TaskPresenterRequest, ITaskPresenter?> factory)
        where TTask : GameTask
    {
        ArgumentNullException.ThrowIfNull(factory);
        // The cast cannot fail: CreateForTask only picks this entry when the task's type is TTask
        // or derives from it.
        _taskFactories[typeof(TTask)] = (task, request) => factory((TTask)task, request);
        return this;
    }

    /// <summary>HUD overlay factories registered so far.</summary>
    public int HudOverlayCount => _hudFactories.Count;

    public PresenterRegistry ForHud(Func<TaskPresenterRequest, IHudOverlay?> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Overlays are kept in registration order, and duplicates are allowed.
        _hudFactories.Add(factory);
        return this;
    }

    public IReadOnlyList<IHudOverlay> CreateHudOverlays(in TaskPresenterRequest request)
    {
        var overlays = new List<IHudOverlay>();
        foreach (var factory in _hudFactories)
        {
            var overlay = factory(request);
            // Null results are skipped, so a factory can opt out for the current request.
            if (overlay is not null) overlays.Add(overlay);
        }
        return overlays;
    }

    /// <summary>
    /// Registers a per-level presenter factory; the factory returns null when the level has
    /// nothing to show of that kind.
    /// </summary>
    public PresenterRegistry ForLevel(Func<TaskPresenterRequest, ITaskPresenter?> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Factories run in registration order on every CreateForLevel, so each call builds new
        // presenters.
        _levelFactories.Add(factory);
        return this;
    }

    /// <summary>The built per-level presenters (null results are dropped).</summary>
    public IReadOnlyList<ITaskPresenter> CreateForLevel(in TaskPresenterRequest request)
    {
        var presenters = new List<ITaskPresenter>();
        foreach (var factory in _levelFactories)
        {
            var presenter = factory(request);
            if (presenter is not null) presenters.Add(presenter);
        }
        return presenters;
    }

    /// <summary>Runtime type first, then each base — the derived registration wins. Null when
    /// no factory matches.</summary>
    public ITaskPresenter? CreateForTask(GameTask task, in TaskPresenterRequest request)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (_taskFactories.Count == 0) return null;
        // Interfaces are not searched; only the class chain is, stopping before object.
        for (Type? type = task.GetType(); type is not null && type != typeof(object); type = type.BaseType)
            if (_taskFactories.TryGetValue(type, out var factory))
                return factory(task, request);
        return null;
    }
}
