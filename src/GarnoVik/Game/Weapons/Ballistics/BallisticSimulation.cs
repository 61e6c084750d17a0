/*
 * Keeps a pool of fired rounds, moves them under gravity and drag each tick, and reports where
 * they hit. Spawn and SpawnVisual add rounds after checking for a per-weapon profile and the
 * live-round cap. Tick then moves every live round in fixed substeps, clips the move to the range
 * it has left, and traces that segment against walls and humans through delegates the caller
 * passes in. Tick rebuilds the Impacts list from scratch, so callers must read it after each Tick
 * and before the next. Rounds that stop or run out of range stay in the pool while their trail
 * fades, then are removed.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
namespace GarnoVik.Game.Weapons.Ballistics;
public sealed class BallisticSimulation
{
    // Four 120 Hz simulation substeps for each tick, giving fast rounds enough
    // spatial resolution for collision checks.
    public const int MaximumLiveRounds=64; public const int SubstepsPerTick=4; public const int FadeLifetimeTicks=90; public const int FadeShrinkInterval=2; public const int TrailCapacity=48; public const float GravityUnitsPerSecondSquared=40_140.797f;
    /// <summary>
    /// Rounds holds live rounds and also dead ones that are still fading; Impacts holds only the
    /// contacts from the latest Tick.
    /// </summary>
    private readonly List<BallisticRound> _rounds=new(); private readonly List<BallisticImpact> _impacts=new(); public IReadOnlyList<BallisticRound> Rounds=>_rounds; public IReadOnlyList<BallisticImpact> Impacts=>_impacts;
    /// <summary>
    /// Returns false when the weapon and ammo pair has no profile or the live-round cap is reached.
    /// The round's range is at least its speed times minimumFlightSeconds: at 1000 units per second
    /// and the default 3 s, it can fly 3000 units even when the shot's own range is shorter.
    /// </summary>
    public bool Spawn(in GunProjectile shot, WeaponType weapon, AmmoType ammo, float damageFactor, WeaponCategory category, Vector3d? visualOffset=null, float minimumFlightSeconds=3f) {
        ArgumentNullException.ThrowIfNull(weapon);
        if (BallisticProfile.TryCreate(weapon,ammo) is not{ } profile || !HasRoom()) return false;
        float speed=profile.UnitsPerSecond;
        // Hurled things (grenades) use the owner's authored throw speed outright; a gun's muzzle
        // velocity is taken only when it is below the profile's speed.
        if(shot.SpeedMetresPerSecond>0f&&(weapon.Category==WeaponCategory.Grenade||shot.SpeedMetresPerSecond*4096f<profile.UnitsPerSecond))speed=shot.SpeedMetresPerSecond*4096f;
        Vector3d velocity=new(shot.Direction.X*speed,shot.Direction.Y*speed,shot.Direction.Z*speed);
        _rounds.Add(new BallisticRound(shot.Origin,velocity,profile,weapon,ammo)
        {DamageFactor=damageFactor,Category=category,RemainingRange=Math.Max(shot.RangeInUnits,speed*Math.Max(0f,minimumFlightSeconds)),VisualOffset=visualOffset}); return true;
    }
    /// <summary>
    /// Adds a tracer that flies in a straight line and hits nothing. It stops once it has covered
    /// the origin-to-end distance, and the weapon's normal range caps it as well.
    /// </summary>
    public bool SpawnVisual(Vector3d origin, Vector3f direction, Vector3d end, WeaponType weapon, AmmoType ammo) {
        ArgumentNullException.ThrowIfNull(weapon);
        if (BallisticProfile.TryCreate(weapon,ammo) is not{ } profile || !HasRoom()) return false;
        Vector3d velocity=new(direction.X*profile.UnitsPerSecond,direction.Y*profile.UnitsPerSecond,direction.Z*profile.UnitsPerSecond);
        _rounds.Add(new BallisticRound(origin,velocity,profile,weapon,ammo)
        {IsVisualOnly=true,VisualEndDistance=(end-origin).Length,RemainingRange=GunShotBallistics.RangeInUnits(weapon)}); return true;
    }
    /// <summary>
    /// A null delegate skips that kind of check. gravityScale and dragScale multiply the gravity
    /// and drag terms in every substep.
    /// </summary>
    public void Tick(WorldRayCast? walls, HumanShot? humans, float gravityScale=1f, float dragScale=1f, WorldTraceCast? richWalls=null, BallisticEntry? entry=null)
    {
        _impacts.Clear();
        // Walks the list backward so that RemoveAt does not shift rounds that are still to be
        // visited.
        for(int index=_rounds.Count-1;index>=0;index--)
        {
            BallisticRound round=_rounds[index];
            // Dead rounds only fade. FadeTicks starts at 90, the trail shrinks on every even
            // count, and the round leaves the pool on the 90th tick after it stopped.
            if(!round.Alive){if(round.FadeTicks%FadeShrinkInterval==0)round.ShrinkTrail();if(--round.FadeTicks<=0)_rounds.RemoveAt(index);continue;}
            round.PreviousPosition=round.Position;
            Vector3d origin=round.Position;
            Vector3d velocity=round.Velocity;
            Vector3d end=origin;
            const double substepSeconds=0.008_333_333_3333333333333333;    // 120 Hz, fps-independent.
            for(int step=0;step<SubstepsPerTick;step++)
            {
                // Visual-only rounds travel a straight, authored line with no gravity.
                if(!round.IsVisualOnly)velocity=new Vector3d(velocity.X,velocity.Y,velocity.Z-GravityUnitsPerSecondSquared*gravityScale*substepSeconds);
                // Drag takes off a share of velocity that grows with the current speed, and the
                // clamp stops it from reversing the round. With DragPerUnit times dragScale at
                // 1e-6 and a speed of 60000, retained is 1 - 0.0005 = 0.9995 for that substep.
                double speed=velocity.Length; double retained=1.0-round.Profile.DragPerUnit*dragScale*speed*substepSeconds; velocity*=retained<0.0?0.0:retained;
                end+=velocity*substepSeconds;
            }
            round.Velocity=velocity;
            // A non-finite position or velocity drops the round at once, with no fade and no
            // impact.
            if(!IsFinite(end)||!IsFinite(velocity)){_rounds.RemoveAt(index);continue;}
            Vector3d movement=end-origin; double distance=movement.Length; bool reachedAuthoredEnd=false;
            // Clips the move to the range left. A 300-unit move with 120 units remaining is scaled
            // by 0.4, and the round is marked to end this tick.
            if(distance>=round.RemainingRange&&distance>0.0){end=origin+movement*(round.RemainingRange/distance);distance=round.RemainingRange;reachedAuthoredEnd=true;}
            // Visual rounds also end at their authored distance. The clamp to zero covers a round
            // that has already travelled that far.
            if(round.IsVisualOnly&&round.TravelledUnits+distance>=round.VisualEndDistance)
            {
                double visualDistance=round.VisualEndDistance-round.TravelledUnits;
                if(distance>0.0)end=origin+movement*(visualDistance/distance);
                distance=visualDistance>0.0?visualDistance:0.0;
                reachedAuthoredEnd=true;
            }
            bool expired=reachedAuthoredEnd;
            // Only real rounds collide; visual rounds just advance and expire.
            if(!round.IsVisualOnly)
            {
                // The unit direction of the clipped segment is zero for a near-zero move. It is
                // used to step past surfaces and is stored on each impact.
                Vector3d segment=end-origin; double segmentLength=segment.Length; Vector3d unit=segmentLength>1e-9?segment/segmentLength:default; Vector3f outgoingDirection=new((float)unit.X,(float)unit.Y,(float)unit.Z);
                Vector3d segmentStart=origin; bool stopped=false;
                // Each pass finds the nearest contact on the rest of the segment, so at most ten
                // surfaces are handled per tick.
                for(int pass=0;pass<10;pass++)
                {
                    WorldRayHit wallHit=default;
                    WorldTraceHit traceHit=default;
                    bool wallStruck=false;
                    // When both tracers are given, the nearer hit wins. A win by the plain ray
                    // clears the rich trace, so its owner and placement are not reported.
                    if(richWalls!=null)
                    {
                        WorldTraceRequest request=new(segmentStart,end,WorldTraceMask.World,null,null,false,false,null,false);
                        wallStruck=richWalls(in request,out traceHit);
                    }
                    if(wallStruck)wallHit=traceHit.RayHit;
                    if(walls!=null&&walls(segmentStart,end,out WorldRayHit rayHit))
                    {
                        if(!wallStruck||rayHit.Distance<wallHit.Distance){wallStruck=true;wallHit=rayHit;traceHit=default;}
                    }
                    HumanHit humanHit=default;
                    // The human check gets the wall distance as a limit and a flag for later
                    // passes. A human counts only when it is nearer than the wall.
                    bool humanStruck=humans!=null
                        &&humans(segmentStart,end,round.DamageFactor,round.Category,wallStruck?wallHit.Distance:double.PositiveInfinity,pass>0,out humanHit)
                        &&(!wallStruck||humanHit.Distance<wallHit.Distance);
                    if(!humanStruck&&!wallStruck)break;
                    Vector3d point=humanStruck?humanHit.Position:wallHit.Position;
                    bool isExit=humanStruck?humanHit.IsExit:wallHit.IsExit;
                    bool passThrough;
                    // Leaving a surface always lets the round carry on, but marks it so that every
                    // later entry stops it.
                    if(isExit){round.HasLeftASurface=true;passThrough=true;}
                    else
                    {
                        WorldRayHit surface=humanStruck?new WorldRayHit(humanHit.Position,humanHit.Normal,humanHit.Distance,humanHit.Material,false,false):wallHit;
                        // The entry delegate decides penetration. A human hit with a negative
                        // material never penetrates. The flag passed in says whether the surface
                        // is a human or an owned world object.
                        passThrough=!round.HasLeftASurface&&entry!=null&&(!humanStruck||humanHit.Material>=0)
                            &&entry(round,in surface,humanStruck||traceHit.Owner is not null,unit)==GunShotImpact.Penetrated;
                    }
                    // Every contact except a human exit is recorded, including walls the round
                    // passes through.
                    if(!(humanStruck&&isExit))_impacts.Add(new BallisticImpact(point,humanStruck,humanHit,!humanStruck,wallHit,RangeOf(round),outgoingDirection,humanStruck?null:traceHit.Owner,humanStruck?null:traceHit.Placement));
                    if(!passThrough){end=point;stopped=true;break;}
                    // Step just past the surface before tracing the rest of the segment.
                    segmentStart=point+unit*20.48f;
                    // Stops tracing once the step past the surface has gone beyond the segment
                    // end.
                    if(Vector3d.Dot(end-segmentStart,unit)<=0.0)break;
                }
                // A round that runs out of range without a blocking hit still reports an impact at
                // its final point, with both the human and wall flags false.
                if(stopped)expired=true;
                else if(reachedAuthoredEnd)_impacts.Add(new BallisticImpact(end,false,default,false,default,RangeOf(round),outgoingDirection,null,null));
            }
            round.Position=end;
            // distance is the length of the clipped move, measured before collision tracing.
            round.TravelledUnits+=distance;
            round.RemainingRange-=(float)distance;
            round.PushTrail(end);
            // A spent round keeps its final trail point and enters the fade that the top of the
            // loop handles.
            if(expired){round.Alive=false;round.FadeTicks=FadeLifetimeTicks;}
        }
    }
    /// <summary>
    /// Impacts report the weapon's full range, not the range the round has left.
    /// </summary>
    private static float RangeOf(BallisticRound round)=>GunShotBallistics.RangeInUnits(round.Weapon);
    private static bool IsFinite(Vector3d v)=>double.IsFinite(v.X)&&double.IsFinite(v.Y)&&double.IsFinite(v.Z);
    /// <summary>
    /// Counts only live rounds, so fading rounds stay in the list but take no slot from the cap of
    /// 64.
    /// </summary>
    private bool HasRoom()
    {
        int live=0;
        foreach(BallisticRound round in _rounds)if(round.Alive)live++;
        return live<MaximumLiveRounds;
    }
}
