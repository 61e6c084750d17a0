using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The host's running account of a match: which phase it is in, when that
/// phase runs out, which round it is on and who won.
/// </summary>
public sealed class MatchFlow
{
    private readonly int _tickRate;

    /// <summary>The deadline of a phase that has none.</summary>
    public const long Untimed = long.MaxValue;

    /// <summary>
    /// A new flow starts live on round 1 with no deadline and no winner, so a match without a
    /// warmup can be played straight away.
    /// </summary>
    public MatchFlow(int tickRate)
    {
        _tickRate = tickRate;
        Phase = MatchPhase.Live;
        EndsAt = Untimed;
        Round = 1;
        Winner = -1;
    }

    public MatchPhase Phase { get; private set; }

    /// <summary>The tick the current phase runs out at, or <see cref="Untimed"/>.</summary>
    public long EndsAt { get; private set; }

    public int Round { get; private set; }

    public int Winner { get; private set; }

    /// <summary>Goes up with every change, so a change can be noticed and sent.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// Moves to a phase lasting the given seconds (none when not positive),
    /// counting rounds as it goes; the winner is kept only where a phase has one.
    /// </summary>
    public void Enter(MatchPhase phase, long tick, double seconds, int winner = -1)
    {
        // A round is counted only when play resumes after a round ends. Warmup, or a return to
        // play after an intermission, starts the count again at 1.
        if (phase == MatchPhase.Live && Phase == MatchPhase.RoundOver)
        {
            Round++;
        }
        else if (phase == MatchPhase.Warmup || (phase == MatchPhase.Live && Phase == MatchPhase.Intermission))
        {
            Round = 1;
        }

        Phase = phase;
        // Seconds are rounded up to whole ticks, so a short phase never ends early: 2.5 s at 30
        // ticks per second gives 75 ticks, and 0.01 s at 60 gives 1.
        EndsAt = seconds > 0 ? tick + (long)Math.Ceiling(seconds * _tickRate) : Untimed;
        // Only RoundOver and Final keep a winner; every other phase resets it to -1.
        Winner = phase is MatchPhase.RoundOver or MatchPhase.Final ? winner : -1;
        Version++;
    }

    /// <summary>Brings a timed phase's end forward, never back.</summary>
    public void Hasten(long tick, double seconds)
    {
        var endsAt = tick + (long)Math.Ceiling(seconds * _tickRate);
        // An untimed phase is never given a deadline here, and a later deadline is ignored.
        // Version only goes up when the end actually moves.
        if (EndsAt != Untimed && EndsAt > endsAt)
        {
            EndsAt = endsAt;
            Version++;
        }
    }

    /// <summary>Whether a timed phase has run out by the given tick.</summary>
    public bool IsDue(long tick) => EndsAt != Untimed && tick >= EndsAt;

    /// <summary>Seconds until the phase runs out, or <c>null</c> when untimed.</summary>
    public double? SecondsLeft(long tick)
    {
        if (EndsAt == Untimed)
        {
            return null;
        }

        // Once the deadline has passed this reports 0 rather than a negative value.
        return Math.Max(0, (double)(EndsAt - tick) / _tickRate);
    }

    /// <summary>Writes the state players are sent.</summary>
    public void Write(BitWriter writer, string mode, long tick, string winnerName = "", ModeReport report = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteString(mode, 16);
        writer.WriteBits((byte)Phase, 8);
        // Round and winner are clamped to the ranges their fields can carry.
        writer.WriteRanged(Math.Clamp(Round, 0, 255), 0, 255);
        writer.WriteRanged(Math.Clamp(Winner, -1, 254), -1, 254);
        var left = SecondsLeft(tick);
        writer.WriteBool(left.HasValue);
        if (left is { } seconds)
        {
            // Time left is sent in tenths of a second, rounded up and capped at 65535: 12.34 s is
            // sent as 124 and read back as 12.4.
            writer.WriteRanged((int)Math.Min(Math.Ceiling(seconds * 10), 65535), 0, 65535);
        }

        writer.WriteString(winnerName ?? string.Empty, 32);
        (report ?? ModeReport.None).Write(writer);
    }

    /// <summary>Reads the form <see cref="Write"/> produced.</summary>
    public static MatchState Read(ref BitReader reader)
    {
        var mode = reader.ReadString(16);
        var phase = (MatchPhase)reader.ReadBits(8);
        var round = reader.ReadRanged(0, 255);
        var winner = reader.ReadRanged(-1, 254);
        // The flag says whether any time was sent at all, so an untimed phase reads back as null
        // rather than zero.
        double? secondsLeft = reader.ReadBool() ? reader.ReadRanged(0, 65535) / 10d : null;
        var winnerName = reader.ReadString(32);
        var report = ModeReport.Read(ref reader);
        // A report matching None's key is treated as having no report.
        return new MatchState(mode, phase, round, winner, secondsLeft, winnerName, report.Key == ModeReport.None.Key ? null : report);
    }
}

/// <summary>
/// A match's current state: what it is running, what stage it is at, and why
/// it ended there.
/// </summary>
/// <remarks>
/// Sits alongside <see cref="ModeReport"/> rather than replacing it — that is
/// the round a match is <i>on</i>, this is where the match <i>is</i>.
/// </remarks>
public sealed record MatchState(
    string Mode,
    MatchPhase Phase,
    int Round,
    int Winner,
    double? SecondsLeft,
    string WinnerName = "",
    ModeReport Report = null)
{
    /// <summary>
    /// The bomb's standing, where a round has one and it has been planted —
    /// naming where, and when it will go, so the strip can show the fuse
    /// running down rather than only that one is running.
    /// </summary>
    public string Status(double secondsSince)
    {
        // Report may be null, in which case there is no bomb status to show.
        var planted = Report?.Planted;
        if (string.IsNullOrEmpty(planted))
        {
            return string.Empty;
        }

        // secondsSince is the time since this state was received, so the fuse keeps counting down
        // between updates and stops at zero.
        var left = Math.Max(0, Report.FuseLeft - secondsSince);
        return $"BOMB PLANTED AT {planted}  ·  {Clock(left)}";
    }

    /// <summary>
    /// A team's name as a match line wants it — `Nobody` rather than the
    /// attacker/defender names, which mean nothing once a match is decided.
    /// </summary>
    public static string TeamName(int team) => team switch
    {
        0 => "IGI",
        1 => "Conspiracy",
        _ => "Nobody",
    };

    /// <summary>
    /// What the page title strip wants to show, or <c>null</c> to show
    /// nothing — a cooperative play has no match to be at any point in.
    /// </summary>
    public MatchBanner Banner(double secondsSince)
    {
        // A missing mode is treated like coop and shows no strip.
        if (Mode == "coop" || string.IsNullOrEmpty(Mode))
        {
            return null;
        }

        // Like the fuse, the clock is counted down locally from SecondsLeft and never shown below
        // zero.
        var clock = SecondsLeft is { } left ? Clock(Math.Max(0, left - secondsSince)) : null;
        var title = GameModes.Title(Mode);
        return Phase switch
        {
            MatchPhase.Warmup => new MatchBanner("WARMUP", clock, "The match begins when the clock runs out"),
            MatchPhase.RoundOver or MatchPhase.Final => new MatchBanner(
                title,
                clock,
                Winner < 0 || WinnerName.Length == 0 ? "DRAW" : $"{WinnerName.ToUpperInvariant()} WINS"),
            _ when Round > 0 && Mode is "elim" or "sd" => new MatchBanner(
                $"{title}  ·  ROUND {Round}",
                clock,
                Status(secondsSince) is { Length: > 0 } status ? status : null),
            _ => new MatchBanner(title, clock, null),
        };
    }

    /// <summary>`m:ss` for the strip's clock, rounding <i>up</i> so its last
    /// second reads as a second rather than zero.</summary>
    public static string Clock(double seconds)
    {
        // Rounding up makes 59.2 s read as 1:00 and 0.1 s as 0:01.
        var total = (int)Math.Ceiling(seconds);
        return string.Create(CultureInfo.InvariantCulture, $"{total / 60}:{total % 60:00}");
    }
}

/// <summary>
/// What the page title strip shows for a match — the game mode, the clock,
/// and how the round stands.
/// </summary>
/// <remarks>
/// A display record rather than a colour, so the strip can be drawn from one
/// that has been built without holding a renderer.
/// </remarks>
public sealed record MatchBanner(string Title, string Clock, string Headline);

/// <summary>
/// One team's strip, seen from one player: its score, its name, and who on it
/// is likely still fighting.
/// </summary>
/// <remarks>
/// A display record rather than a colour or a widget, so the page title strip
/// can be drawn from one that has been built without holding a renderer — and
/// so what is shown is testable as values.
/// </remarks>
public sealed record TeamStrip(int Team, string Name, int Score, IReadOnlyList<bool> Alive, bool IsOwn);

/// <summary>
/// What is shown when a match is decided: a title, a detail line, and the
/// outcome.
/// </summary>
public sealed record ResultCard(string Title, string Detail, int Outcome);
