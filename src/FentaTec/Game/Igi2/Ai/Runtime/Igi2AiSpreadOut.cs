/*
 * Chooses where a squad gathers and moves one of its members sideways relative to a target.
 * FindCenter starts from the squad's first member and pushes that point away from other live
 * squads whose areas reach it. SpreadSideways fills eight places on either side of Center, across
 * the line to the target. If its gating checks pass, it sends the member at the squad's fire index
 * to the graph node nearest that member's place. SaveState and LoadState must keep the same field
 * order.
 */
using System;
using System.Linq;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSpreadOut
{
    private readonly Vector3d[] _places = new Vector3d[8];

    public Vector3d Center { get; set; }
    public int UpdateTimer { get; set; }
    public int Turn { get; set; }

    public void SaveState(Igi2AiSquadWords words)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(Center);
        foreach (Vector3d place in _places) words.Add(place);
        words.Add(UpdateTimer);
        words.Add(Turn);
    }

    public void LoadState(Igi2AiSquadWords words)
    {
        ArgumentNullException.ThrowIfNull(words);
        Center = words.Double3();
        for (int i = 0; i < _places.Length; i++) _places[i] = words.Double3();
        UpdateTimer = words.Int();
        Turn = words.Int();
    }

    public static Vector3d FindCenter(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        Igi2HumanAi? first = squad.FirstMember;
        Vector3d?  firstPos = first == null ? null : first.Soldier.Position;
        Vector3d center = firstPos ?? default;
        float radius = squad.AreaRadius(center);

        float cx = 0f, cy = 0f, cz = 0f;
        int count = 0;
        foreach (Igi2AiSquad other in squad.World.Squads)
        {
            if (ReferenceEquals(other, squad) || other.IsDead) continue;
            Igi2HumanAi? otherFirst = other.FirstMember;
            Vector3d?  otherPos = otherFirst == null ? null : otherFirst.Soldier.Position;
            Vector3d o = otherPos ?? default;
            float otherRadius = other.AreaRadius(o);
            float dx = ((X87Single)center.X - (X87Single)o.X).F;
            float dy = ((X87Single)center.Y - (X87Single)o.Y).F;
            float dz = ((X87Single)center.Z - (X87Single)o.Z).F;
            float dist = X87Single.Sqrt((X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy
                + ((X87Single)center.Z - (X87Single)o.Z) * ((X87Single)center.Z - (X87Single)o.Z)).F;
            // Squads within 4096 are skipped, which also keeps the division below from using a
            // zero distance.
            if (dist > 4096f)
            {
                X87Single reach = (X87Single)otherRadius + (X87Single)radius;
                if (dist < reach.Value)
                {
                    // Stretches the offset from the other squad to the sum of both radii: an
                    // offset (3000, 4000, 0) at distance 5000 with reach 6000 gives scale 1.2 and
                    // a push of (3600, 4800, 0).
                    X87Single scale = reach / (X87Single)dist;
                    count++;
                    dy = (scale * (X87Single)dy).F;
                    dz = (scale * (X87Single)dz).F;
                    cx = ((X87Single)dx * scale + (X87Single)cx).F;
                    cy = ((X87Single)dy + (X87Single)cy).F;
                    cz = ((X87Single)dz + (X87Single)cz).F;
                }
            }
        }

        // The pushes are averaged over count and added to the start point.
        if (count == 0) return center;

        X87Single inv = (X87Single)(1d / count);
        cy = (inv * (X87Single)cy).F;
        cz = (inv * (X87Single)cz).F;
        return new Vector3d(
            ((X87Single)cx * inv + (X87Single)center.X).Value,
            ((X87Single)cy + (X87Single)center.Y).Value,
            ((X87Single)cz + (X87Single)center.Z).Value);
    }

    public void SpreadSideways(Igi2AiSquad squad, Vector3d target, int team)
    {
        ArgumentNullException.ThrowIfNull(squad);

        int fireIndex = squad.FireIndex;
        Igi2HumanAi? member =
            fireIndex < squad.Teams[team].Members.Count ? squad.Teams[team].Members[fireIndex] : null;
        if (member == null) return;

        // Set to 150 after a move, so the next 150 calls only count down.
        if (UpdateTimer > 0)
        {
            UpdateTimer--;
            return;
        }

        // Continues only if MemberTimer is at least 150 and a random draw reaches 0.5 (about half
        // the time). The member must not be at or heading to a cover node, must not run either
        // listed init content, must not carry a shotgun, and must have under 30 percent ammo.
        if (member.MemberTimer < 150
            || squad.World.Random.NextSingle() < 0.5f
            || member.IsOnCoverNode()
            || member.IsOnTheWayToCoverNode()
            || member.IsTop(Igi2AiContent.ActivateInit)
            || member.IsTop(Igi2AiContent.MoveToNodeSquadOrderInit)
            || member.IsShotgunSoldier()
            || !member.IsLessThanPercentageAmmoLeftInWeapon(30f))
        {
            return;
        }

        // At least two team members must have a target.
        if (squad.Teams[team].Members.Count(m => m.GetTarget(true) is not null) < 2) return;

        double diffX = target.X - Center.X;
        float diffY = ((X87Single)target.Y - (X87Single)Center.Y).F;
        // When the target matches Center in X and Y, the places keep their previous values.
        if (diffX != 0.0 || diffY != 0f)
        {
            double offY = -diffX;
            X87Single mag = X87Single.Sqrt((X87Single)diffY * (X87Single)diffY + (X87Single)offY * (X87Single)offY);
            // (sinT, cosT) is (diffY, -diffX) divided by its length, the unit vector perpendicular
            // to Center-to-target in the XY plane. A target 10 along X gives (0, -1), so with
            // formation 1 even places land at Y +4096 and odd places at Y -4096, all at Center's
            // height.
            float sinT = ((X87Single)diffY * ((X87Single)1d / mag)).F;
            X87Single cosT = (X87Single)offY * ((X87Single)1d / mag);
            float formation = squad.Task.FormationDistance;
            for (int i = 0; i < 8; i++)
            {
                double side = (i & 1) == 0 ? -4096d : 4096d;
                _places[i] = new Vector3d(
                    ((X87Single)sinT * (X87Single)formation * (X87Single)side + (X87Single)Center.X).Value,
                    (cosT * (X87Single)formation * (X87Single)side + (X87Single)Center.Y).Value,
                    Center.Z);
            }
        }

        Igi2AiGraph graph = member.Graph;
        if (graph is null || graph.NodeAt(member.CurrentNode) is not { } node) return;
        Igi2AiGraphNode? dest = graph.ClosestNodeFromStartingNode(node, _places[squad.FireIndex], 50);
        if (dest == null) return;
        // Gives up if any teammate already stands on the chosen node.
        foreach (Igi2HumanAi other in squad.Teams[team].Members)
        {
            if (other.CurrentNode == dest.Id) return;
        }

        member.DestinationNode = dest.Id;
        member.MemberTimer = 0;
        UpdateTimer = 150;
    }
}
