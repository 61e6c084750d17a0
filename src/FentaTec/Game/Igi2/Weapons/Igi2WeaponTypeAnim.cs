using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// One animation to play, with nothing else attached: the clip, and the time-scale the
/// weapon was authored for.
/// </summary>
public readonly record struct Igi2WeaponAnim(Igi2AnimationClip Clip, float TimeScale)
{
	/// <summary>The weapon's time-step: 160 timer units, scaled by <see cref="TimeScale"/>.</summary>
	public int TimeStep => X87Single.ToInt32(new X87Single(160.0) * (X87Single)TimeScale);
}

/// <summary>
/// The fire animation's rotation through its clips.
/// </summary>
public sealed class Igi2KnifeClipCycle
{
    /// <summary>The index of the clip the next throw plays.</summary>
    public int Next { get; set; }
}

/// <summary>
/// The choice of animation for one weapon request and the speed it plays at.
/// </summary>
public static class Igi2WeaponTypeAnim
{
    /// <summary>How many clips a knife's fire animation rotates through.</summary>
    public const int KnifeFireClips = 3;

    /// <summary>
    /// Seconds in one timer unit of a clip's time (1/4800 s).
    /// </summary>
    private const float SecondsPerTick = 0.00020833334f;

    /// <summary>The animation-table row the gun-independent reload clips begin at.</summary>
    private const int ReloadStartRow = 79;

    /// <summary>
    /// How far past <see cref="ReloadStartRow"/> a flat-aim ("no scope") reload's clips begin:
    /// rows 122..124 hold its start, loop and end.
    /// </summary>
    private const int FlatReloadRows = 43;

    /// <summary>The body-table row of the third-person activate clip.</summary>
    private const int TableRowActivate = 233;

    /// <summary>
    /// Returns null when the request has no clip for this weapon, or when the named clip or table
    /// row cannot be found.
    /// </summary>
    public static Igi2WeaponAnim? Get(
        Igi2WeaponTypeTask weaponType,
        Igi2WeaponAnimRequest request,
        Igi2BoneHierarchy rig,
        Igi2AnimationLibrary library,
        IReadOnlyList<Igi2AnimationClip>? bodyTable,
        int fireType,
        Igi2KnifeClipCycle? knifeClips = null,
        int roundsCarried = 0)
    {
        ArgumentNullException.ThrowIfNull(weaponType);

        // An empty name, or a missing rig or library, yields no clip instead of a lookup.
        Igi2AnimationClip? Find(string name) =>
            rig is null || library is null || name.Length == 0 ? null : library.Find(rig, name);

        Igi2WeaponAnim? Named(string name)
        {
            var clip = Find(name);
            return clip is null ? null : new Igi2WeaponAnim(clip, 1f);
        }

        // The uint cast sends negative rows out of range as well, so a row of -1 yields null
        // instead of throwing.
        Igi2AnimationClip? BodyRow(int row) =>
            bodyTable is not null && unchecked((uint)row) < (uint)bodyTable.Count ? bodyTable[row] : null;

        // The clips the weapon type names, and the body-table rows of the activate and deactivate.
        var owned = request switch
        {
            Igi2WeaponAnimRequest.FirstStand => Named(weaponType.FirstPersonStandAnim),
            Igi2WeaponAnimRequest.FirstMove => Named(weaponType.FirstPersonMoveAnim),
            Igi2WeaponAnimRequest.FirstActivate
                => Scaled(Find(weaponType.FirstPersonActivateAnim), weaponType.DeActivateTime, alwaysScale: true),
            Igi2WeaponAnimRequest.FirstDeactivate
                => Scaled(Find(weaponType.FirstPersonDeActivateAnim), weaponType.DeActivateTime, alwaysScale: true),

            Igi2WeaponAnimRequest.ThirdStand => Named(weaponType.ThirdPersonStandAnim),
            Igi2WeaponAnimRequest.ThirdWalk => Named(weaponType.ThirdPersonWalkAnim),
            Igi2WeaponAnimRequest.ThirdRun => Named(weaponType.ThirdPersonRunAnim),
            Igi2WeaponAnimRequest.ThirdCrouchStand => Named(weaponType.ThirdPersonCrouchStandAnim),
            Igi2WeaponAnimRequest.ThirdCrouchWalk => Named(weaponType.ThirdPersonCrouchWalkAnim),
            Igi2WeaponAnimRequest.ThirdActivate
                => Scaled(BodyRow(TableRowActivate), weaponType.DeActivateTime, alwaysScale: false),
            Igi2WeaponAnimRequest.ThirdDeactivate
                => Scaled(BodyRow(234), weaponType.DeActivateTime, alwaysScale: false),
            // The flat-aim ("no scope") activate and deactivate rows.
            Igi2WeaponAnimRequest.ThirdActivateFlat
                => Scaled(BodyRow(235), weaponType.DeActivateTime, alwaysScale: false),
            Igi2WeaponAnimRequest.ThirdDeactivateFlat
                => Scaled(BodyRow(236), weaponType.DeActivateTime, alwaysScale: false),

            _ => null,
        };
        // A clip the weapon type owns wins outright. With no fire type (-1) or a melee fire type,
        // there is no fire task to read, so the owned result, possibly null, is final.
        if (owned is not null || fireType == -1 || weaponType.FireType(fireType) is Igi2KnifeTask)
            return owned;

        // The fire and the reload read the weapon's fire task.
        return weaponType.FireType(fireType) switch
        {
            Igi2GunTask gun => GunAnim(gun, request, Find, BodyRow),
            Igi2KnifeTask knife => KnifeAnim(knife, request, Find, knifeClips ?? new Igi2KnifeClipCycle()),
            Igi2PullPinTask pullPin => request switch
            {
                Igi2WeaponAnimRequest.FirstFire => Named(pullPin.FirstFireAnim),
                Igi2WeaponAnimRequest.ThirdFire => Named(pullPin.ThirdFireAnim),
                _ => null,
            },
            // With no rounds carried, the fire plays the last-round animation when one is named.
            Igi2ProjectileLauncherTask launcher => request switch
            {
                Igi2WeaponAnimRequest.FirstFire
                    => Named(roundsCarried == 0 && launcher.FirstFireLastAnim.Length > 0
                        ? launcher.FirstFireLastAnim
                        : launcher.FirstFireAnim),
                Igi2WeaponAnimRequest.ThirdFire
                    => Named(roundsCarried == 0 && launcher.ThirdFireLastAnim.Length > 0
                        ? launcher.ThirdFireLastAnim
                        : launcher.ThirdFireAnim),
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>Which of the three reload clips a reload step plays.</summary>
    private enum ReloadStep
    {
        /// <summary>The start clip.</summary>
        Start,

        /// <summary>The loop clip.</summary>
        Loop,

        /// <summary>The end clip.</summary>
        End,
    }

    private static Igi2WeaponAnim? GunAnim(
        Igi2GunTask gun,
        Igi2WeaponAnimRequest request,
        Func<string, Igi2AnimationClip?> find,
        Func<int, Igi2AnimationClip?> row)
    {
        // Fire, hold and release clips always play at their own speed (scale 1).
        Igi2WeaponAnim? AtOwnSpeed(Igi2AnimationClip? clip) => clip is null ? (Igi2WeaponAnim?)null : new Igi2WeaponAnim(clip, 1f);

        ReloadStep Step(Igi2WeaponAnimRequest request) => request switch
        {
            Igi2WeaponAnimRequest.FirstReloadStart or Igi2WeaponAnimRequest.ThirdReloadStart
                or Igi2WeaponAnimRequest.ThirdReloadStartFlat => ReloadStep.Start,
            Igi2WeaponAnimRequest.FirstReloadLoop or Igi2WeaponAnimRequest.ThirdReloadLoop
                or Igi2WeaponAnimRequest.ThirdReloadLoopFlat => ReloadStep.Loop,
            _ => ReloadStep.End,
        };

        var holdNamed = gun.FirstPersonReloadHoldAnim.Length > 0;
        var flat = request is Igi2WeaponAnimRequest.ThirdReloadStartFlat
            or Igi2WeaponAnimRequest.ThirdReloadLoopFlat
            or Igi2WeaponAnimRequest.ThirdReloadEndFlat;
        // Flat-aim reloads move from rows 79..81 to rows 122..124 (79 + 43).
        var flatRow = flat ? FlatReloadRows : 0;

        return request switch
        {
            Igi2WeaponAnimRequest.FirstFire => AtOwnSpeed(find(gun.FirstPersonFireAnim)),
            Igi2WeaponAnimRequest.FirstFireHold => AtOwnSpeed(find(gun.FirstPersonFireHoldAnim)),
            Igi2WeaponAnimRequest.FirstFireRelease => AtOwnSpeed(find(gun.FirstPersonFireReleaseAnim)),
            Igi2WeaponAnimRequest.FirstReloadStart or Igi2WeaponAnimRequest.FirstReloadLoop
                or Igi2WeaponAnimRequest.FirstReloadEnd
                => Reload(
                    gun,
                    Step(request),
                    namesLoop: holdNamed,
                    find(gun.FirstPersonReloadStartAnim),
                    find(gun.FirstPersonReloadHoldAnim),
                    find(gun.FirstPersonReloadEndAnim)),

            Igi2WeaponAnimRequest.ThirdFire => AtOwnSpeed(find(gun.ThirdPersonFireAnim)),
            Igi2WeaponAnimRequest.ThirdFireHold => AtOwnSpeed(find(gun.ThirdPersonFireHoldAnim)),
            Igi2WeaponAnimRequest.ThirdFireRelease => AtOwnSpeed(find(gun.ThirdPersonFireReleaseAnim)),
            Igi2WeaponAnimRequest.ThirdReloadStart or Igi2WeaponAnimRequest.ThirdReloadLoop
                or Igi2WeaponAnimRequest.ThirdReloadEnd or Igi2WeaponAnimRequest.ThirdReloadStartFlat
                or Igi2WeaponAnimRequest.ThirdReloadLoopFlat or Igi2WeaponAnimRequest.ThirdReloadEndFlat
                => Reload(
                    gun,
                    Step(request),
                    namesLoop: holdNamed,
                    row(ReloadStartRow + flatRow),
                    row(ReloadStartRow + 1 + flatRow),
                    row(ReloadStartRow + 2 + flatRow)),

            _ => null,
        };
    }

    private static Igi2WeaponAnim? KnifeAnim(Igi2KnifeTask knife, Igi2WeaponAnimRequest request, Func<string, Igi2AnimationClip?> find, Igi2KnifeClipCycle cycle)
    {
		switch (request)
        {
            case Igi2WeaponAnimRequest.FirstFire:
            {
                // Only the leading named clips count: the count stops at the first empty name, so
                // an empty second name leaves just one clip in the rotation even if the third is
                // named.
                var names = new[] { knife.FirstFireAnim, knife.FirstFireAnim1, knife.FirstFireAnim2 };
                int fired = 0;
                while (fired < Igi2WeaponTypeAnim.KnifeFireClips && names[fired].Length > 0)
                    fired++;
                // An index out of range, including one left over from a weapon with more clips,
                // restarts the rotation at the first clip. With no names at all, the empty name
                // finds no clip.
                if (cycle.Next < 0 || cycle.Next >= fired)
                    cycle.Next = 0;
                var clip = find(names[cycle.Next]);
                // Advances even when the clip is missing, so the rotation keeps moving. A caller
                // that passes no cycle gets a fresh one each time and always plays the first clip.
                cycle.Next++;
                return clip is null ? (Igi2WeaponAnim?)null : new Igi2WeaponAnim(clip, 1f);
            }

            case Igi2WeaponAnimRequest.ThirdFire:
            {
                var clip = find(knife.ThirdFireAnim);
                return clip is null ? (Igi2WeaponAnim?)null : new Igi2WeaponAnim(clip, 1f);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// The reload step's one clip, scaled so that the reload's clips together span the gun's
    /// reload time, the loop once per round but the last.
    /// </summary>
    private static Igi2WeaponAnim? Reload(
        Igi2GunTask gun,
        ReloadStep step,
        bool namesLoop,
        Igi2AnimationClip? start,
        Igi2AnimationClip? loop,
        Igi2AnimationClip? end)
    {
        // The loop plays once per round but the last. For example, 5 rounds per clip gives 4
        // loops.
        var wholeRounds = gun.RoundsPerClip - 1;
        X87Single total = 0.0;

        // Clip time is in 1/4800 s ticks. For example, 9600 ticks adds 2 s per play.
        X87Single Add(X87Single sum, Igi2AnimationClip? clip, int times) =>
            clip is null ? sum : sum + new X87Single(clip.TotalTime) * SecondsPerTick * times;

        Igi2AnimationClip? clip;
        switch (step)
        {
            case ReloadStep.Start:
                // Without a named hold clip, the start clip is scaled against its own length
                // alone.
                if (namesLoop)
                    total = Add(Add(total, loop, wholeRounds), end, 1);
                total = Add(total, start, 1);
                clip = start;
                break;

            case ReloadStep.Loop:
                // The loop and end steps always count the whole reload: start, every loop and end.
                total = Add(Add(Add(total, end, 1), start, 1), loop, wholeRounds);
                clip = loop;
                break;

            default:
                total = Add(Add(Add(total, start, 1), loop, wholeRounds), end, 1);
                clip = end;
                break;
        }

        // The scale is total seconds divided by the reload time. For example, start 1 s + 4 loops
        // of 0.5 s + end 1 s gives 4 s; a 2 s reload time makes the scale 2.
        return clip is null ? (Igi2WeaponAnim?)null : new Igi2WeaponAnim(clip, (total / gun.ReloadTimeSeconds).F);
    }

    /// <summary>
    /// The clip scaled to span <paramref name="seconds"/>; unless <paramref name="alwaysScale"/>,
    /// a zero interval plays the clip at its own speed.
    /// </summary>
    private static Igi2WeaponAnim? Scaled(Igi2AnimationClip? clip, float seconds, bool alwaysScale)
    {
        if (clip is null)
            return null;
        // Only the third-person rows fall back to their own speed when the time is zero;
        // first-person clips are always scaled.
        if (!alwaysScale && seconds == 0.0f)
            return new Igi2WeaponAnim(clip, 1f);
        var natural = new X87Single(clip.TotalTime) * SecondsPerTick;
        // For example, a 9600-tick clip (2 s) fitted to 0.5 s plays at scale 4.
        return new Igi2WeaponAnim(clip, (natural / seconds).F);
    }
}
