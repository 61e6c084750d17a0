using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>An occupant the area counts: a human player slot or a placed human.</summary>
public interface IIgi2AreaOccupant
{
    /// <summary>Gets the team.</summary>
    int Team { get; }

    /// <summary>Gets a value indicating whether the body is dead.</summary>
    bool IsDead { get; }

    /// <summary>Gets a value indicating whether the occupant is active.</summary>
    bool IsActive { get; }

    /// <summary>Gets a value indicating whether the occupant is an AI.</summary>
    bool IsAi { get; }

    /// <summary>Gets the occupant's root position.</summary>
    Vector3d RootPosition { get; }

    /// <summary>Gets a value indicating whether the bodyguard is awake.</summary>
    bool IsSideKick => false;

    /// <summary>Gets the bodyguard's position. Falls back on the human's.</summary>
    Vector3d SideKickPosition => RootPosition;
}

/// <summary>The criterion bits of the activate area.</summary>
public static class Igi2AreaCriteria
{
    /// <summary>Vehicles.</summary>
    public const int Vehicle = 1;

    /// <summary>The camera.</summary>
    public const int Camera = 2;

    /// <summary>Humans.</summary>
    public const int Human = 4;

    /// <summary>The bit for team 0.</summary>
    public const int FirstTeam = 8;

    /// <summary>The team count.</summary>
    public const int Teams = 8;

    /// <summary>The human players.</summary>
    public const int HumanPlayer = 2048;

    /// <summary>The awake bodyguards.</summary>
    public const int SideKick = 4096;

    /// <summary>The number of criterion bits.</summary>
    public const int Count = 13;

    /// <summary>The bit for a team.</summary>
    /// <remarks><c>8 * 2^team</c>. A team outside 0..7 tests nothing.</remarks>
    public static int Team(int team) => team is < 0 or >= 8 ? 0 : FirstTeam << team;

    /// <summary>Exports the criteria as flow constants.</summary>
    public static void Register(NativeRegistry natives)
    {
        System.ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterConstant("CRITERIA_VEHICLE", Vehicle);
        natives.RegisterConstant("CRITERIA_CAMERA", Camera);
        natives.RegisterConstant("CRITERIA_HUMAN", Human);
        for (var team = 0; team < 8; team++)
        {
            // The team bits run from 8 (team 0) to 1024 (team 7), so they sit between Human and
            // HumanPlayer.
            natives.RegisterConstant("CRITERIA_HUMAN" + team, Team(team));
        }

        natives.RegisterConstant("CRITERIA_HUMANPLAYER", HumanPlayer);
        natives.RegisterConstant("CRITERIA_HUMANAI_SIDEKICK", SideKick);
    }
}

/// <summary>The IGI 2 activate area: an oriented box over a set of occupants.</summary>
/// <remarks>
/// An area with <see cref="Igi2AreaActivateTask.IsDetectionDisabled"/> set counts its occupants but
/// does not store the count in <see cref="AreaActivateTask.Active"/>.
/// </remarks>
public sealed class Igi2AreaActivateTask : AreaActivateTask
{
    private Igi2OrientedBox _box;
    private int _clientId;

    /// <summary>Gets or sets a value indicating whether detection is off for this area.</summary>
    public bool IsDetectionDisabled { get; set; }

    /// <summary>Gets the humans the <see cref="Igi2AreaCriteria.Human"/> test reads.</summary>
    public System.Collections.Generic.IReadOnlyList<IIgi2AreaOccupant> Humans { get; set; } = [];

    /// <summary>Gets the human players.</summary>
    public PlayerRoster<IIgi2AreaOccupant> Players { get; } = new();

    /// <summary>Gets or sets the camera's position, or <c>null</c> when unavailable.</summary>
    public System.Func<Vector3d?> CameraPosition { get; set; } = () => null;

    /// <summary>Gets or sets the vehicle positions the vehicle criterion enumerates.</summary>
    public System.Func<System.Collections.Generic.IEnumerable<Vector3d>> VehiclePositions { get; set; } =
        () => [];

    /// <inheritdoc/>
    public override void Prepare() => _box = Igi2OrientedBox.From(Position, Orientation, Dimensions);

    /// <inheritdoc/>
    public override bool IsInside(Vector3d point) => _box.IsInside(point, Position);

    /// <inheritdoc/>
    protected override bool CountsUnder(LevelRun level) => true;

    /// <inheritdoc/>
    protected override void Count(LevelRun level, int mask)
    {
        // Each criterion bit in the mask adds its own count, so one object matching two bits is
        // counted twice.
        var count = 0;
        for (var bit = 0; bit < Igi2AreaCriteria.Count; bit++)
        {
            var criterion = 1 << bit;
            if ((mask & criterion) != 0)
            {
                count += Count(criterion, mask);
            }
        }

        // The count is still computed while detection is off, so disabling detection leaves the
        // last stored Active value in place.
        if (!IsDetectionDisabled)
        {
            Active = count;
        }
    }

    /// <inheritdoc/>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        base.OnExportVars(variables);
        variables.BindInt(this, "nClientID", () => _clientId, value => _clientId = value, 4);
    }

    private int Count(int criterion, int mask)
    {
        if (criterion == Igi2AreaCriteria.HumanPlayer)
        {
            // Human players give at most 1 together, however many of them are inside.
            foreach (var player in Players)
            {
                if (IsInside(player.RootPosition))
                {
                    return 1;
                }
            }

            return 0;
        }

        if (criterion == Igi2AreaCriteria.Camera)
        {
            // A camera with no position never counts.
            return CameraPosition() is { } camera && IsInside(camera) ? 1 : 0;
        }

        if (criterion == Igi2AreaCriteria.Vehicle)
        {
            var count = 0;
            foreach (var position in VehiclePositions())
            {
                if (IsInside(position))
                {
                    count++;
                }
            }

            return count;
        }

        if (criterion == Igi2AreaCriteria.SideKick)
        {
            var count = 0;
            foreach (var human in Humans)
            {
                // Only awake bodyguards count, and each is tested at its own position instead of
                // the human's.
                if (human.IsSideKick && IsInside(human.SideKickPosition))
                {
                    count++;
                }
            }

            return count;
        }

        if (criterion == Igi2AreaCriteria.Human)
        {
            var count = 0;
            foreach (var human in Humans)
            {
                // Humans count when they are active, dead or not, while the team test below skips
                // only dead AIs.
                if (human.IsActive && IsInside(human.RootPosition))
                {
                    count++;
                }
            }

            return count;
        }

        // Every team bit lands here, and each one counts all the teams in the mask. A mask with
        // teams 0 and 1 therefore counts each matching human twice.
        if (criterion is >= Igi2AreaCriteria.FirstTeam and < Igi2AreaCriteria.HumanPlayer)
        {
            var count = 0;
            var team = Igi2AreaCriteria.Team;
            foreach (var human in Humans)
            {
                // Any team bit in the mask matches the human's team.
                if ((team(human.Team) & mask) == 0)
                {
                    continue;
                }

                // A dead AI is skipped.
                if (human.IsAi && human.IsDead)
                {
                    continue;
                }

                if (IsInside(human.RootPosition))
                {
                    count++;
                }
            }

            return count;
        }

        return 0;
    }
}
