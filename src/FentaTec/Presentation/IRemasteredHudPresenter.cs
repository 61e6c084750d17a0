using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Presentation.Hud;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Player presentation fields readable without depending on Game.Player.</summary>
public readonly record struct RemasteredHudSnapshot(
    float HealthFraction,
    float HeadingRadians,
    Game.Weapons.WeaponType Weapon,
    int RoundsInClip,
    int ReserveAmmo,
    Game.Player.HumanWeaponState WeaponState,
    string ActionSprite,
    IReadOnlyList<MissionObjective> Objectives,
    bool SniperScoped = false,
    bool WorldInteractionPrompt = false);

/// <summary>The source label and progress of one interaction prompt; Presentation receives no raw input enumerator.</summary>
public readonly record struct InteractionPromptView(Core.Numerics.Vector3d AnchorMetres, float Opacity, float Pop, string KeyLabel, string Title, string Detail, float? Progress = null);

/// <summary>
/// HUD presenter contract. Only IsReady, MessageTopInset, Load, Draw and the two interaction draws
/// must be implemented. Every other member has a default body: the multiplayer, menu, vote, chat
/// and overlay draws do nothing, and the rectangle lists are empty. A presenter can therefore cover
/// just the single-player HUD and still satisfy the contract. Callers of the hit-test lists such as
/// ScoreboardRemoveButtons must handle an empty list, because the default always returns one.
/// </summary>
public interface IRemasteredHudPresenter : IDisposable
{
    /// <summary>
    /// Reports whether the presenter can draw. Callers should read this rather than keep the result
    /// of Load, so they are not drawing from a presenter whose textures never built.
    /// </summary>
    bool IsReady { get; }
    /// <summary>
    /// The vertical space the HUD keeps at the top of the screen, so message text can be placed
    /// below it. The unit is left to the implementation, so callers should use the value as given
    /// and not rescale it.
    /// </summary>
    float MessageTopInset { get; }
    /// <summary>
    /// Builds the presenter's resources and returns whether that succeeded. The same outcome should
    /// then show through IsReady.
    /// </summary>
    bool Load();
    /// <summary>
    /// Draws the per-frame player HUD. The snapshot is a readonly record struct passed by in, so it
    /// goes by reference and the presenter cannot change the caller's value. Screen width and
    /// height are passed on every call, so a presenter should lay out from these arguments each
    /// frame rather than cache a size.
    /// </summary>
    void Draw(SpriteBatch batch, in RemasteredHudSnapshot snapshot, int screenWidth, int screenHeight);

    /// <summary>The contextual interaction prompt anchored in the world.</summary>
    void DrawInteractionPrompt(SpriteBatch batch, in InteractionPromptView view, in Camera3D eye, float horizontalTangent, float aspectRatio, int screenWidth, int screenHeight);

    /// <summary>A running interaction's progress band.</summary>
    void DrawInteractionProgress(SpriteBatch batch, float progress, int screenWidth, int screenHeight);

    /// <summary>
    /// The optional live scoreboard. It is held only for the duration of its input and runs across
    /// the frozen match, never into a game-over overlay.
    /// <paramref name="controls"/> bears the host page's rows under the places. Null draws nothing there.
    /// </summary>
    void DrawScoreboard(SpriteBatch batch, Game.Multiplayer.Scoreboard board, int? localEntity, string roomCode, string place, int screenWidth, int screenHeight, ScoreboardControls? controls = null, bool relayed = false, string mode = "", bool besideVote = false) { }

    /// <summary>
    /// The scoreboard's kick buttons as (index, x, y, w, h) rect fractions in the same units DrawScoreboard draws
    /// them. Empty until the board is shown this frame.
    /// </summary>
    IReadOnlyList<(int Index, float X, float Y, float W, float H)> ScoreboardRemoveButtons => Array.Empty<(int, float, float, float, float)>();

    /// <summary>The downed state's progress.</summary>
    void DrawDowned(SpriteBatch batch, float progress, int screenWidth, int screenHeight) { }

    /// <summary>The match banner with its optional warning line.</summary>
    void DrawMatchBanner(SpriteBatch batch, Game.Multiplayer.Modes.MatchBanner banner, string? warning, int screenWidth, int screenHeight) { }

    /// <summary>The mode's match HUD; every figure arrives made.</summary>
    void DrawMatchHud(SpriteBatch batch, Game.Multiplayer.Modes.MatchHud hud, string? warning, string useKey, int screenWidth, int screenHeight, string buyKey = "G") { }

    /// <summary>The buy page: the armoury's items, the player's money, the buy clock and the pointer.</summary>
    void DrawBuyMenu(SpriteBatch batch, IReadOnlyList<Game.Multiplayer.Modes.ArmouryItem> items, int? money, string buyClock, (float X, float Y) pointer, int screenWidth, int screenHeight) { }

    /// <summary>
    /// The mode's team picker: every figure arrives made. Held while the key is, like the scoreboard.
    /// </summary>
    void DrawTeamMenu(SpriteBatch batch, Game.Multiplayer.Modes.TeamPick pick, string modeTitle, string key, (float X, float Y) pointer, int screenWidth, int screenHeight) { }

    /// <summary>Team picker card rectangles as screen fractions. Empty outside the held picker.</summary>
    IReadOnlyList<(int Index, float X, float Y, float W, float H)> TeamMenuCards => Array.Empty<(int, float, float, float, float)>();

    /// <summary>Buy menu rows as screen fractions. Empty while no buy page owns this frame.</summary>
    IReadOnlyList<(int Index, float X, float Y, float W, float H)> BuyMenuRows => Array.Empty<(int, float, float, float, float)>();

    /// <summary>
    /// The between-rounds map choice: the candidate maps with their votes, the closing clock and the
    /// pointer. Every figure arrives made — the tallying and the draw order are Game's and the caller's.
    /// </summary>
    void DrawMapVote(SpriteBatch batch, Game.Multiplayer.Modes.NextMapVote vote, string clock, (float X, float Y) pointer, int screenWidth, int screenHeight, bool besideBoard = false) { }

    /// <summary>Map vote card slots as fractions (index, x, y, w, h) in DrawMapVote's units. Empty until the vote is drawn.</summary>
    IReadOnlyList<(int Index, float X, float Y, float W, float H)> MapVoteCards => Array.Empty<(int, float, float, float, float)>();

    /// <summary>The overlay shown while a spectator watches another player.</summary>
    void DrawSpectating(SpriteBatch batch, Game.Multiplayer.Modes.SpectateTarget watched, int screenWidth, int screenHeight) { }

    /// <summary>The hint for the held controls key.</summary>
    void DrawControlsHint(SpriteBatch batch, string? holdKey, float opacity, int screenWidth, int screenHeight) { }

    /// <summary>The controls page.</summary>
    void DrawControls(SpriteBatch batch, ControlsHelp help, int screenWidth, int screenHeight) { }

    /// <summary>The network statistics lines.</summary>
    void DrawNetGraph(SpriteBatch batch, IReadOnlyList<string> lines, int screenWidth, int screenHeight) { }

    /// <summary>
    /// The combat HUD in whatever form each mode supplies it. Every figure arrives made.
    /// </summary>
    void DrawCombat(SpriteBatch batch, Game.Multiplayer.Modes.CombatHud hud, int screenWidth, int screenHeight) { }

    /// <summary>The kill feed.</summary>
    void DrawKillFeed(SpriteBatch batch, IReadOnlyList<Game.Multiplayer.Modes.KillNote> kills, int screenWidth, int screenHeight) { }

    /// <summary>
    /// World nameplates for every visible ped.
    /// </summary>
    void DrawNameTags(SpriteBatch batch, IReadOnlyList<WorldNameTag> tags, in Camera3D eye, float horizontalTangent, float aspectRatio, int screenWidth, int screenHeight) { }

    /// <summary>
    /// Co-op chat, the chat entry line, an optional warning, who is talking and the world marks.
    /// </summary>
    void DrawCoopTalk(SpriteBatch batch,
        IReadOnlyList<HudChatLine> chat,
        HudChatEntry entry,
        string? warning,
        IReadOnlyList<string> talking,
        IReadOnlyList<HudMark> marks,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight) { }
}
