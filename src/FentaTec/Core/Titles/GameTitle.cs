namespace FentaTec.Core.Titles;

/// <summary>
/// Describes one IGI title: what it is called, how far it is supported, and
/// where its files live.
/// </summary>
/// <param name="Id">
/// Stable lowercase identifier, e.g. <c>igi1</c>.
/// </param>
/// <param name="DisplayName">
/// Human-readable name shown in menus and logs.
/// </param>
/// <param name="Support">
/// How far the title is supported.
/// </param>
/// <param name="SignatureFile">
/// The file whose presence identifies the install, relative to the game
/// root, e.g. <c>config.qvm</c> for IGI 1 or <c>igi2.exe</c> for IGI 2.
/// </param>
/// <param name="AssetRoots">
/// The top-level directories holding asset packages.
/// </param>
/// <param name="GamePathVariable">
/// The environment variable the game root is read from.
/// </param>
public sealed record GameTitle(
    string Id,
    string DisplayName,
    GameAvailability Support,
    string SignatureFile,
    IReadOnlyList<string> AssetRoots,
    string GamePathVariable)
{
    /// <summary>
    /// Project I.G.I. - the 2000 original.
    /// </summary>
    public static GameTitle Igi1 { get; } = new(
        Id: "igi1",
        DisplayName: "Project I.G.I.",
        Support: GameAvailability.Available,
        SignatureFile: "config.qvm",

        AssetRoots: ["missions", "common", "language", "menusystem"],
        GamePathVariable: "IGI_GAME_PATH");

    /// <summary>
    /// I.G.I. 2: Covert Strike.
    /// </summary>
    public static GameTitle Igi2 { get; } = new(
        Id: "igi2",
        DisplayName: "I.G.I. 2: Covert Strike",
        Support: GameAvailability.Available,
        SignatureFile: "igi2.exe",

        AssetRoots: ["missions", "common", "language", "menusystem"],
        GamePathVariable: "IGI2_GAME_PATH");

    /// <summary>
    /// Every title, in the order the pickers present them.
    /// </summary>
    public static IReadOnlyList<GameTitle> All { get; } = [Igi1, Igi2];
}
