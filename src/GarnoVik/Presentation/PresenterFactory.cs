namespace GarnoVik.Presentation;

/// <summary>
/// Builds a presenter from the environment its receiver owns.
/// </summary>
/// <remarks>
/// The request itself fixes which environment is meant (the title demo's own
/// loaders and display, or a mission's), so the two presentations share
/// nothing by accident rather than by care.
/// </remarks>
public delegate TPresenter PresenterFactory<TRequest, out TPresenter>(in TRequest request)
    where TPresenter : class;
