namespace FentaTec.Presentation;

/// <summary>
/// Constructs one concrete <typeparamref name="TPresenter"/> from its declared
/// <typeparamref name="TRequest"/>.
/// </summary>
public delegate TPresenter PresenterFactory<TRequest, out TPresenter>(in TRequest request)
    where TPresenter : class;

/// <summary>
/// Which parts of a weapon model draw. <see cref="All"/> is the ordinary whole-model draw.
/// </summary>
public enum WeaponDrawParts
{
    /// <summary>
    /// BodyOnly and FlameOnly split the model so the two parts can be drawn in separate passes.
    /// </summary>
    All,
    BodyOnly,
    FlameOnly,
}

/// <summary>
/// Which shadow casters the pass renders: all, only static geometry, or only
/// movable geometry.
/// </summary>
public enum WorldCasterMobility
{
    /// <summary>
    /// StaticOnly and MovableOnly split the casters so they can be rendered in separate passes.
    /// </summary>
    All,
    StaticOnly,
    MovableOnly,
}
