/*
 * Represents a weapon definition task in the script tree. It holds the weapon's script parameters
 * as typed properties and resolves per-slot fire behaviour from its child tasks. Parameters enter
 * three ways: BindScriptParameters reads them by position from a ScriptArgumentReader, while
 * TryGetScriptValue and TrySetScriptValue reach them by display name and pass unknown names to the
 * base class. GeneratedScriptParameters, the ScriptParam attributes, the read sequence and both
 * switch statements all list the same names and types, so a parameter added, renamed or moved in
 * one must change in all of them. Slot helpers pick primary or secondary values, mode helpers pick
 * one of three firemode values, and AmmoInfo combines the FireType lookup with the weapon tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Apart from Children and whatever the base class keeps, an instance's state is its parameter
/// properties; the parameter table is static and shared by every instance of this type.
/// </summary>
public sealed class Igi2WeaponTypeTask : Igi2Task
{
    /// <summary>
    /// Two fire-type slots, 0 and 1. The flag and task-type helpers below only test for 0, so slot
    /// 1 and any other value, such as 2 or -1, resolve to the secondary settings. FireType is
    /// stricter: it matches the container ParameterId exactly and returns null for a slot with no
    /// container.
    /// </summary>
    public const int FireTypeSlots = 2;
    public const string TypeName = "WeaponType";

    /// <summary>
    /// Returns the fire-type task for a slot. It scans Children in order for the first
    /// Igi2WeaponTypeParameterContainerTask whose ParameterId equals slot, then takes that
    /// container's first child. Children of any other type are skipped. The search stops at the
    /// first matching container, so if that container is empty the result is null even when a later
    /// container carries the same ParameterId.
    /// </summary>
    public GameTask? FireType(int slot)
    {
        foreach (GameTask child in Children)
        {
            if (child is Igi2WeaponTypeParameterContainerTask container && container.ParameterId == slot)
                return container.Children.FirstOrDefault();
        }
        // Reached only when no container matched, for example slot 5 on a weapon whose containers
        // use ParameterId 0 and 1; AmmoInfo treats this null as Absent.
        return null;
    }

    /// <summary>
    /// Slot 0 reads the primary flag and every other slot value, not just 1, reads the secondary
    /// flag, so IsForceReload(1) and IsForceReload(7) both return SecondaryForceReload.
    /// </summary>
    public bool IsForceReload(int slot) => slot == 0 ? PrimaryForceReload : SecondaryForceReload;

    /// <summary>
    /// Same 0-versus-everything-else split as IsForceReload, applied to the flags for reloading
    /// rounds one at a time.
    /// </summary>
    public bool IsReloadRoundsIndividually(int slot) => slot == 0 ? PrimaryReloadRoundsIndividually : SecondaryReloadRoundsIndividually;

    /// <summary>
    /// Returns the raw EnumInt32 value stored for the slot: FireTaskType(0) gives
    /// PrimaryFireTaskType and FireTaskType(1) gives SecondaryFireTaskType. The integer is not
    /// checked against any enum here.
    /// </summary>
    public int FireTaskType(int slot) => slot == 0 ? PrimaryFireTaskType : SecondaryFireTaskType;

    /// <summary>
    /// Selects one of the three firemode round counts by mode index. Modes 0 and 1 pick the first
    /// two, and the discard arm sends 2 and every other value, including negatives, to
    /// FiremodeRoundsInSuccession2. Mode is not compared with AvailableFireModes, so mode 2 returns
    /// the third count even when fewer modes are available.
    /// </summary>
    public int RoundsInSuccession(int mode) => mode switch
    {
        0 => FiremodeRoundsInSuccession,
        1 => FiremodeRoundsInSuccession1,
        _ => FiremodeRoundsInSuccession2,
    };

    /// <summary>
    /// Same three-way mode selection as RoundsInSuccession, applied to the firesound stop times;
    /// mode 2 and any out-of-range mode fall to FiremodeFiresoundStopTime2.
    /// </summary>
    public float FireSoundStopTime(int mode) => mode switch
    {
        0 => FiremodeFiresoundStopTime,
        1 => FiremodeFiresoundStopTime1,
        _ => FiremodeFiresoundStopTime2,
    };

    /// <summary>
    /// Produces ammo information for a slot with three outcomes. It returns Absent when FireType
    /// finds no task, and None when a task exists but does not implement IIgi2FireTypeAmmo.
    /// Otherwise it returns whatever that task computes from the tables.
    /// </summary>
    public Igi2FireTypeAmmo AmmoInfo(int slot, Igi2WeaponTables tables)
    {
        // Checked before the slot lookup, so a null tables argument throws even for a slot that
        // would have returned Absent.
        ArgumentNullException.ThrowIfNull(tables);
        GameTask? fireType = FireType(slot);
        // Covers both a slot with no container and a matching container with no children; both
        // report Absent rather than None.
        if (fireType is null)
            return Igi2FireTypeAmmo.Absent;
        // The tables are passed to the fire type unchanged; which entries it reads is decided by
        // the fire type's own implementation.
        return fireType is IIgi2FireTypeAmmo ammo ? ammo.AmmoInfo(tables) : Igi2FireTypeAmmo.None;
    }

    /// <summary>
    /// Every instance returns the same static array, so its order and types act as the shared
    /// schema for this task type.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Each property carries a ScriptParam attribute that repeats the type and display name of its
    /// GeneratedScriptParameters entry. That display name is also the key TryGetScriptValue and
    /// TrySetScriptValue match. String properties start as empty rather than null.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Weapon ID")]
    public string WeaponId { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Weapon Name")]
    public string WeaponName { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Weapon Animation Name")]
    public string WeaponAnimationName { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Weapon Sprite")]
    public string WeaponSprite { get; set; } = string.Empty;
    /// <summary>
    /// The three EnumInt32 parameters are stored as plain int; no range check happens when they are
    /// bound or set.
    /// </summary>
    [ScriptParam(ScriptParamType.EnumInt32, "Weapon Type")]
    public int WeaponType { get; set; }
    [ScriptParam(ScriptParamType.EnumInt32, "Weapon Category")]
    public int WeaponCategory { get; set; }
    [ScriptParam(ScriptParamType.EnumInt32, "Sight Display Type")]
    public int SightDisplayType { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Fixed Model (Used by GunPickup)")]
    public string FixedModel { get; set; } = string.Empty;
    /// <summary>
    /// Stored as read; RoundsInSuccession and FireSoundStopTime do not consult it when picking a
    /// mode.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Available FireModes")]
    public int AvailableFireModes { get; set; }
    /// <summary>
    /// The unsuffixed, 1 and 2 variants back modes 0, 1 and 2 of RoundsInSuccession; the firemode
    /// name and stop-time trios below use the same suffix pattern.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Firemode Rounds In Succession")]
    public int FiremodeRoundsInSuccession { get; set; }
    [ScriptParam(ScriptParamType.Int32, "Firemode Rounds In Succession1")]
    public int FiremodeRoundsInSuccession1 { get; set; }
    [ScriptParam(ScriptParamType.Int32, "Firemode Rounds In Succession2")]
    public int FiremodeRoundsInSuccession2 { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Firemode Name")]
    public string FiremodeName { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Firemode Name1")]
    public string FiremodeName1 { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Firemode Name2")]
    public string FiremodeName2 { get; set; } = string.Empty;
    /// <summary>
    /// Returned by FireSoundStopTime for modes 0, 1 and 2, in that order.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Firemode Firesound Stop Time")]
    public float FiremodeFiresoundStopTime { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Firemode Firesound Stop Time1")]
    public float FiremodeFiresoundStopTime1 { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Firemode Firesound Stop Time2")]
    public float FiremodeFiresoundStopTime2 { get; set; }
    /// <summary>
    /// Seven per-stance precision values, each declared Real32 in the parameter table and bound
    /// with ReadReal32 in this declaration order.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Standing Precision (Degrees)")]
    public float StandingPrecisionDegrees { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Running Precision (Degrees)")]
    public float RunningPrecisionDegrees { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Walking Precision (Degrees)")]
    public float WalkingPrecisionDegrees { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Crouching Precision (Degrees)")]
    public float CrouchingPrecisionDegrees { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Crouch Walking Precision (Degrees)")]
    public float CrouchWalkingPrecisionDegrees { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Lying Flat Precision (Degrees)")]
    public float LyingFlatPrecisionDegrees { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Crawling Precision (Degrees)")]
    public float CrawlingPrecisionDegrees { get; set; }
    /// <summary>
    /// Like the precision values, the jumping, turning and movement modifiers are stored as given,
    /// with no range check in this class.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Jumping Precision Modifier")]
    public float JumpingPrecisionModifier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Turning Precision Modifier")]
    public float TurningPrecisionModifier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Movement Speed Modifier")]
    public float MovementSpeedModifier { get; set; }
    /// <summary>
    /// The property name drops the parentheses, but by-name access must use the display form
    /// "(De)Activate Time", parentheses included.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "(De)Activate Time")]
    public float DeActivateTime { get; set; }
    /// <summary>
    /// The "1st Person" and "3rd Person" display names map to FirstPerson and ThirdPerson
    /// properties; by-name access needs the display spelling, for example "1st Person Stand Anim".
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "1st Person Stand Anim")]
    public string FirstPersonStandAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "1st Person Move Anim")]
    public string FirstPersonMoveAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "1st Person Activate Anim")]
    public string FirstPersonActivateAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "1st Person DeActivate Anim")]
    public string FirstPersonDeActivateAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person Stand Anim")]
    public string ThirdPersonStandAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person Walk Anim")]
    public string ThirdPersonWalkAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person Run Anim")]
    public string ThirdPersonRunAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person Crouch Stand Anim")]
    public string ThirdPersonCrouchStandAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person Crouch Walk Anim")]
    public string ThirdPersonCrouchWalkAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person Activate Anim")]
    public string ThirdPersonActivateAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "3rd Person DeActivate Anim")]
    public string ThirdPersonDeActivateAnim { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Activate Sound")]
    public string ActivateSound { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "DeActivate Sound")]
    public string DeActivateSound { get; set; } = string.Empty;
    /// <summary>
    /// TrySetScriptValue accepts any string for this String256 entry; no length check is made in
    /// this class.
    /// </summary>
    [ScriptParam(ScriptParamType.String256, "TracerTexture")]
    public string TracerTexture { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Real32, "TracerVelocity(m/s)")]
    public float TracerVelocityMps { get; set; }
    /// <summary>
    /// The primary and secondary fire settings are chosen by slot through FireTaskType,
    /// IsForceReload and IsReloadRoundsIndividually: primary for slot 0, secondary for any other
    /// slot.
    /// </summary>
    [ScriptParam(ScriptParamType.EnumInt32, "Primary Fire TaskType")]
    public int PrimaryFireTaskType { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Primary Force Reload")]
    public bool PrimaryForceReload { get; set; }
    /// <summary>
    /// The display name spelled "individiually" is the key both by-name methods compare against, so
    /// callers must use that exact spelling.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Primary Reload rounds individiually")]
    public bool PrimaryReloadRoundsIndividually { get; set; }
    [ScriptParam(ScriptParamType.EnumInt32, "Secondary Fire TaskType")]
    public int SecondaryFireTaskType { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Secondary Force Reload")]
    public bool SecondaryForceReload { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Secondary Reload rounds individiually")]
    public bool SecondaryReloadRoundsIndividually { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Selectable When Empty")]
    public bool SelectableWhenEmpty { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Pickup sprite")]
    public string PickupSprite { get; set; } = string.Empty;
    /// <summary>
    /// LaserDot and LaserDotAlwaysOn are separate flags; nothing in this class makes one depend on
    /// the other.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Laser Dot")]
    public bool LaserDot { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Laser Dot Always On")]
    public bool LaserDotAlwaysOn { get; set; }
    /// <summary>
    /// The Netshop price, category and slot position are Int32, and the two buyer flags sit between
    /// them as Bool8. BindScriptParameters must read them in exactly this interleaved order.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Netshop price")]
    public int NetshopPrice { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Bad Guys can buy")]
    public bool BadGuysCanBuy { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Good Guys can buy")]
    public bool GoodGuysCanBuy { get; set; }
    [ScriptParam(ScriptParamType.Int32, "Netshop category")]
    public int NetshopCategory { get; set; }
    [ScriptParam(ScriptParamType.Int32, "Netshop slot position")]
    public int NetshopSlotPosition { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Smoke Particle Size")]
    public float SmokeParticleSize { get; set; }
    /// <summary>
    /// The display name says "1P" while the property spells out SinglePlayer; the display string is
    /// the key for by-name access.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Can weapon be dropped in 1P game")]
    public bool CanWeaponBeDroppedInSinglePlayerGame { get; set; }


    /// <summary>
    /// Fills every parameter property from the reader in table order. The read calls take no names,
    /// so a value reaches its property only through its position in this sequence. Swapping two
    /// lines, or adding a parameter here but not at the same place in GeneratedScriptParameters,
    /// puts values into the wrong properties or reads them with the wrong type.
    /// </summary>
    protected override void BindScriptParameters(FentaTec.Engine.Tasks.ScriptArgumentReader reader)
    {
        // Thrown before any property is assigned, so a null reader leaves the task exactly as it
        // was.
        ArgumentNullException.ThrowIfNull(reader);

        // Order MUST match the ScriptParameters declaration above exactly
        WeaponId = reader.ReadString();  // byte array
        WeaponName = reader.ReadString();  // string
        WeaponAnimationName = reader.ReadString();  // string
        WeaponSprite = reader.ReadString();  // string
        WeaponType = reader.ReadInt32();  // int32
        WeaponCategory = reader.ReadInt32();  // int32
        SightDisplayType = reader.ReadInt32();  // int32
        FixedModel = reader.ReadString();  // byte array
        AvailableFireModes = reader.ReadInt32();  // int32
        FiremodeRoundsInSuccession = reader.ReadInt32();  // int32
        FiremodeRoundsInSuccession1 = reader.ReadInt32();  // int32
        FiremodeRoundsInSuccession2 = reader.ReadInt32();  // int32
        FiremodeName = reader.ReadString();  // byte array
        FiremodeName1 = reader.ReadString();  // byte array
        FiremodeName2 = reader.ReadString();  // byte array
        FiremodeFiresoundStopTime = reader.ReadReal32();  // real
        FiremodeFiresoundStopTime1 = reader.ReadReal32();  // real
        FiremodeFiresoundStopTime2 = reader.ReadReal32();  // real
        // Seven consecutive ReadReal32 calls for the stance precision values, following the stance
        // order of the parameter table.
        StandingPrecisionDegrees = reader.ReadReal32();  // color
        RunningPrecisionDegrees = reader.ReadReal32();  // color
        WalkingPrecisionDegrees = reader.ReadReal32();  // color
        CrouchingPrecisionDegrees = reader.ReadReal32();  // color
        CrouchWalkingPrecisionDegrees = reader.ReadReal32();  // color
        LyingFlatPrecisionDegrees = reader.ReadReal32();  // color
        CrawlingPrecisionDegrees = reader.ReadReal32();  // color
        JumpingPrecisionModifier = reader.ReadReal32();  // real
        TurningPrecisionModifier = reader.ReadReal32();  // real
        MovementSpeedModifier = reader.ReadReal32();  // real
        DeActivateTime = reader.ReadReal32();  // real
        FirstPersonStandAnim = reader.ReadString();  // byte array
        FirstPersonMoveAnim = reader.ReadString();  // byte array
        FirstPersonActivateAnim = reader.ReadString();  // byte array
        FirstPersonDeActivateAnim = reader.ReadString();  // byte array
        ThirdPersonStandAnim = reader.ReadString();  // byte array
        ThirdPersonWalkAnim = reader.ReadString();  // byte array
        ThirdPersonRunAnim = reader.ReadString();  // byte array
        ThirdPersonCrouchStandAnim = reader.ReadString();  // byte array
        ThirdPersonCrouchWalkAnim = reader.ReadString();  // byte array
        ThirdPersonActivateAnim = reader.ReadString();  // byte array
        ThirdPersonDeActivateAnim = reader.ReadString();  // byte array
        ActivateSound = reader.ReadString();  // byte array
        DeActivateSound = reader.ReadString();  // byte array
        // Read through the same ReadString call as the VarString entries, although its table type
        // is String256.
        TracerTexture = reader.ReadString();  // texture
        TracerVelocityMps = reader.ReadReal32();  // real
        // Each slot group is one int followed by two bool flags, primary group first. ReadInt32
        // and ReadBool8 must alternate exactly as written here.
        PrimaryFireTaskType = reader.ReadInt32();  // int32
        PrimaryForceReload = reader.ReadBool8();  // bool
        PrimaryReloadRoundsIndividually = reader.ReadBool8();  // bool
        SecondaryFireTaskType = reader.ReadInt32();  // int32
        SecondaryForceReload = reader.ReadBool8();  // bool
        SecondaryReloadRoundsIndividually = reader.ReadBool8();  // bool
        SelectableWhenEmpty = reader.ReadBool8();  // bool
        PickupSprite = reader.ReadString();  // string
        LaserDot = reader.ReadBool8();  // bool
        LaserDotAlwaysOn = reader.ReadBool8();  // bool
        // Int32 and Bool8 reads alternate through the Netshop group in the same order as the
        // property declarations.
        NetshopPrice = reader.ReadInt32();  // int32
        BadGuysCanBuy = reader.ReadBool8();  // bool
        GoodGuysCanBuy = reader.ReadBool8();  // bool
        NetshopCategory = reader.ReadInt32();  // int32
        NetshopSlotPosition = reader.ReadInt32();  // int32
        SmokeParticleSize = reader.ReadReal32();  // real
        // If an earlier read throws, the properties already assigned keep their new values and the
        // rest keep their old ones; this method does not roll them back.
        CanWeaponBeDroppedInSinglePlayerGame = reader.ReadBool8();  // bool

    }

    /// <summary>
    /// Returns a parameter by display name, boxed as string, int, float or bool to match its
    /// property. The switch compares names ordinally and case-sensitively, so "weapon id" matches
    /// no case and goes to the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)  // arg names
        {
            case "Weapon ID":  value = this.WeaponId; return true;
            case "Weapon Name":  value = this.WeaponName; return true;
            case "Weapon Animation Name":  value = this.WeaponAnimationName; return true;
            case "Weapon Sprite":  value = this.WeaponSprite; return true;
            // Enum-typed parameters come back as boxed int, not as any enum type.
            case "Weapon Type":  value = this.WeaponType; return true;
            case "Weapon Category":  value = this.WeaponCategory; return true;
            case "Sight Display Type":  value = this.SightDisplayType; return true;
            case "Fixed Model (Used by GunPickup)":  value = this.FixedModel; return true;
            case "Available FireModes":  value = this.AvailableFireModes; return true;
            case "Firemode Rounds In Succession":  value = this.FiremodeRoundsInSuccession; return true;
            case "Firemode Rounds In Succession1":  value = this.FiremodeRoundsInSuccession1; return true;
            case "Firemode Rounds In Succession2":  value = this.FiremodeRoundsInSuccession2; return true;
            case "Firemode Name":  value = this.FiremodeName; return true;
            case "Firemode Name1":  value = this.FiremodeName1; return true;
            case "Firemode Name2":  value = this.FiremodeName2; return true;
            case "Firemode Firesound Stop Time":  value = this.FiremodeFiresoundStopTime; return true;
            case "Firemode Firesound Stop Time1":  value = this.FiremodeFiresoundStopTime1; return true;
            case "Firemode Firesound Stop Time2":  value = this.FiremodeFiresoundStopTime2; return true;
            case "Standing Precision (Degrees)":  value = this.StandingPrecisionDegrees; return true;
            case "Running Precision (Degrees)":  value = this.RunningPrecisionDegrees; return true;
            case "Walking Precision (Degrees)":  value = this.WalkingPrecisionDegrees; return true;
            case "Crouching Precision (Degrees)":  value = this.CrouchingPrecisionDegrees; return true;
            case "Crouch Walking Precision (Degrees)":  value = this.CrouchWalkingPrecisionDegrees; return true;
            case "Lying Flat Precision (Degrees)":  value = this.LyingFlatPrecisionDegrees; return true;
            case "Crawling Precision (Degrees)":  value = this.CrawlingPrecisionDegrees; return true;
            case "Jumping Precision Modifier":  value = this.JumpingPrecisionModifier; return true;
            case "Turning Precision Modifier":  value = this.TurningPrecisionModifier; return true;
            case "Movement Speed Modifier":  value = this.MovementSpeedModifier; return true;
            case "(De)Activate Time":  value = this.DeActivateTime; return true;
            case "1st Person Stand Anim":  value = this.FirstPersonStandAnim; return true;
            case "1st Person Move Anim":  value = this.FirstPersonMoveAnim; return true;
            case "1st Person Activate Anim":  value = this.FirstPersonActivateAnim; return true;
            case "1st Person DeActivate Anim":  value = this.FirstPersonDeActivateAnim; return true;
            case "3rd Person Stand Anim":  value = this.ThirdPersonStandAnim; return true;
            case "3rd Person Walk Anim":  value = this.ThirdPersonWalkAnim; return true;
            case "3rd Person Run Anim":  value = this.ThirdPersonRunAnim; return true;
            case "3rd Person Crouch Stand Anim":  value = this.ThirdPersonCrouchStandAnim; return true;
            case "3rd Person Crouch Walk Anim":  value = this.ThirdPersonCrouchWalkAnim; return true;
            case "3rd Person Activate Anim":  value = this.ThirdPersonActivateAnim; return true;
            case "3rd Person DeActivate Anim":  value = this.ThirdPersonDeActivateAnim; return true;
            case "Activate Sound":  value = this.ActivateSound; return true;
            case "DeActivate Sound":  value = this.DeActivateSound; return true;
            case "TracerTexture":  value = this.TracerTexture; return true;
            case "TracerVelocity(m/s)":  value = this.TracerVelocityMps; return true;
            case "Primary Fire TaskType":  value = this.PrimaryFireTaskType; return true;
            case "Primary Force Reload":  value = this.PrimaryForceReload; return true;
            case "Primary Reload rounds individiually":  value = this.PrimaryReloadRoundsIndividually; return true;
            case "Secondary Fire TaskType":  value = this.SecondaryFireTaskType; return true;
            case "Secondary Force Reload":  value = this.SecondaryForceReload; return true;
            case "Secondary Reload rounds individiually":  value = this.SecondaryReloadRoundsIndividually; return true;
            case "Selectable When Empty":  value = this.SelectableWhenEmpty; return true;
            case "Pickup sprite":  value = this.PickupSprite; return true;
            case "Laser Dot":  value = this.LaserDot; return true;
            case "Laser Dot Always On":  value = this.LaserDotAlwaysOn; return true;
            case "Netshop price":  value = this.NetshopPrice; return true;
            case "Bad Guys can buy":  value = this.BadGuysCanBuy; return true;
            case "Good Guys can buy":  value = this.GoodGuysCanBuy; return true;
            case "Netshop category":  value = this.NetshopCategory; return true;
            case "Netshop slot position":  value = this.NetshopSlotPosition; return true;
            case "Smoke Particle Size":  value = this.SmokeParticleSize; return true;
            case "Can weapon be dropped in 1P game":  value = this.CanWeaponBeDroppedInSinglePlayerGame; return true;
            // Names not listed above go to the base class, which sets both the result and the out
            // value.
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Sets a parameter by display name only when the boxed value has exactly the property's type;
    /// otherwise it returns false and leaves the property unchanged. No conversion is tried: a
    /// boxed double 1.5 for a Real32 entry fails, and so does a long 3 for an Int32 entry. Null
    /// fails every string pattern, so this method cannot set a string property to null.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)  // arg names
        {
            // A known name with a wrongly typed value returns false here instead of falling
            // through to the base class.
            case "Weapon ID": if (value is string v0) { this.WeaponId = v0; return true; } return false;
            case "Weapon Name": if (value is string v1) { this.WeaponName = v1; return true; } return false;
            case "Weapon Animation Name": if (value is string v2) { this.WeaponAnimationName = v2; return true; } return false;
            case "Weapon Sprite": if (value is string v3) { this.WeaponSprite = v3; return true; } return false;
            case "Weapon Type": if (value is int v4) { this.WeaponType = v4; return true; } return false;
            case "Weapon Category": if (value is int v5) { this.WeaponCategory = v5; return true; } return false;
            case "Sight Display Type": if (value is int v6) { this.SightDisplayType = v6; return true; } return false;
            case "Fixed Model (Used by GunPickup)": if (value is string v7) { this.FixedModel = v7; return true; } return false;
            case "Available FireModes": if (value is int v8) { this.AvailableFireModes = v8; return true; } return false;
            case "Firemode Rounds In Succession": if (value is int v10) { this.FiremodeRoundsInSuccession = v10; return true; } return false;
            case "Firemode Rounds In Succession1": if (value is int v12) { this.FiremodeRoundsInSuccession1 = v12; return true; } return false;
            case "Firemode Rounds In Succession2": if (value is int v13) { this.FiremodeRoundsInSuccession2 = v13; return true; } return false;
            case "Firemode Name": if (value is string v14) { this.FiremodeName = v14; return true; } return false;
            case "Firemode Name1": if (value is string v15) { this.FiremodeName1 = v15; return true; } return false;
            case "Firemode Name2": if (value is string v16) { this.FiremodeName2 = v16; return true; } return false;
            // Real32 entries need a boxed float; a double such as 0.5 without the f suffix is
            // rejected.
            case "Firemode Firesound Stop Time": if (value is float v17) { this.FiremodeFiresoundStopTime = v17; return true; } return false;
            case "Firemode Firesound Stop Time1": if (value is float v18) { this.FiremodeFiresoundStopTime1 = v18; return true; } return false;
            case "Firemode Firesound Stop Time2": if (value is float v19) { this.FiremodeFiresoundStopTime2 = v19; return true; } return false;
            case "Standing Precision (Degrees)": if (value is float v20) { this.StandingPrecisionDegrees = v20; return true; } return false;
            case "Running Precision (Degrees)": if (value is float v21) { this.RunningPrecisionDegrees = v21; return true; } return false;
            case "Walking Precision (Degrees)": if (value is float v22) { this.WalkingPrecisionDegrees = v22; return true; } return false;
            case "Crouching Precision (Degrees)": if (value is float v23) { this.CrouchingPrecisionDegrees = v23; return true; } return false;
            case "Crouch Walking Precision (Degrees)": if (value is float v24) { this.CrouchWalkingPrecisionDegrees = v24; return true; } return false;
            case "Lying Flat Precision (Degrees)": if (value is float v25) { this.LyingFlatPrecisionDegrees = v25; return true; } return false;
            case "Crawling Precision (Degrees)": if (value is float v26) { this.CrawlingPrecisionDegrees = v26; return true; } return false;
            case "Jumping Precision Modifier": if (value is float v27) { this.JumpingPrecisionModifier = v27; return true; } return false;
            case "Turning Precision Modifier": if (value is float v28) { this.TurningPrecisionModifier = v28; return true; } return false;
            case "Movement Speed Modifier": if (value is float v29) { this.MovementSpeedModifier = v29; return true; } return false;
            case "(De)Activate Time": if (value is float v30) { this.DeActivateTime = v30; return true; } return false;
            case "1st Person Stand Anim": if (value is string v31) { this.FirstPersonStandAnim = v31; return true; } return false;
            case "1st Person Move Anim": if (value is string v32) { this.FirstPersonMoveAnim = v32; return true; } return false;
            case "1st Person Activate Anim": if (value is string v33) { this.FirstPersonActivateAnim = v33; return true; } return false;
            case "1st Person DeActivate Anim": if (value is string v34) { this.FirstPersonDeActivateAnim = v34; return true; } return false;
            case "3rd Person Stand Anim": if (value is string v35) { this.ThirdPersonStandAnim = v35; return true; } return false;
            case "3rd Person Walk Anim": if (value is string v36) { this.ThirdPersonWalkAnim = v36; return true; } return false;
            case "3rd Person Run Anim": if (value is string v37) { this.ThirdPersonRunAnim = v37; return true; } return false;
            case "3rd Person Crouch Stand Anim": if (value is string v38) { this.ThirdPersonCrouchStandAnim = v38; return true; } return false;
            case "3rd Person Crouch Walk Anim": if (value is string v39) { this.ThirdPersonCrouchWalkAnim = v39; return true; } return false;
            case "3rd Person Activate Anim": if (value is string v40) { this.ThirdPersonActivateAnim = v40; return true; } return false;
            case "3rd Person DeActivate Anim": if (value is string v41) { this.ThirdPersonDeActivateAnim = v41; return true; } return false;
            case "Activate Sound": if (value is string v42) { this.ActivateSound = v42; return true; } return false;
            case "DeActivate Sound": if (value is string v43) { this.DeActivateSound = v43; return true; } return false;
            case "TracerTexture": if (value is string v44) { this.TracerTexture = v44; return true; } return false;
            case "TracerVelocity(m/s)": if (value is float v45) { this.TracerVelocityMps = v45; return true; } return false;
            // EnumInt32 entries accept only a boxed int, so an enum-typed value of any kind fails
            // the pattern and returns false.
            case "Primary Fire TaskType": if (value is int v46) { this.PrimaryFireTaskType = v46; return true; } return false;
            case "Primary Force Reload": if (value is bool v47) { this.PrimaryForceReload = v47; return true; } return false;
            case "Primary Reload rounds individiually": if (value is bool v48) { this.PrimaryReloadRoundsIndividually = v48; return true; } return false;
            case "Secondary Fire TaskType": if (value is int v49) { this.SecondaryFireTaskType = v49; return true; } return false;
            case "Secondary Force Reload": if (value is bool v50) { this.SecondaryForceReload = v50; return true; } return false;
            case "Secondary Reload rounds individiually": if (value is bool v51) { this.SecondaryReloadRoundsIndividually = v51; return true; } return false;
            case "Selectable When Empty": if (value is bool v52) { this.SelectableWhenEmpty = v52; return true; } return false;
            case "Pickup sprite": if (value is string v53) { this.PickupSprite = v53; return true; } return false;
            case "Laser Dot": if (value is bool v54) { this.LaserDot = v54; return true; } return false;
            case "Laser Dot Always On": if (value is bool v55) { this.LaserDotAlwaysOn = v55; return true; } return false;
            case "Netshop price": if (value is int v56) { this.NetshopPrice = v56; return true; } return false;
            case "Bad Guys can buy": if (value is bool v57) { this.BadGuysCanBuy = v57; return true; } return false;
            case "Good Guys can buy": if (value is bool v58) { this.GoodGuysCanBuy = v58; return true; } return false;
            case "Netshop category": if (value is int v59) { this.NetshopCategory = v59; return true; } return false;
            case "Netshop slot position": if (value is int v60) { this.NetshopSlotPosition = v60; return true; } return false;
            case "Smoke Particle Size": if (value is float v61) { this.SmokeParticleSize = v61; return true; } return false;
            case "Can weapon be dropped in 1P game": if (value is bool v62) { this.CanWeaponBeDroppedInSinglePlayerGame = v62; return true; } return false;
            // Only names that match no case above reach the base class.
            default: return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Static parameter schema pairing each display name with its ScriptParamType; ScriptParameters
    /// returns it. Its order is the order BindScriptParameters reads, and its names are the case
    /// labels in both switches. The VarString, String256, EnumInt32, Int32, Real32 and Bool8 types
    /// here correspond to string, string, int, int, float and bool properties respectively.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("Weapon ID", ScriptParamType.VarString),
        new TaskParameter("Weapon Name", ScriptParamType.VarString),
        new TaskParameter("Weapon Animation Name", ScriptParamType.VarString),
        new TaskParameter("Weapon Sprite", ScriptParamType.VarString),
        new TaskParameter("Weapon Type", ScriptParamType.EnumInt32),
        new TaskParameter("Weapon Category", ScriptParamType.EnumInt32),
        new TaskParameter("Sight Display Type", ScriptParamType.EnumInt32),
        new TaskParameter("Fixed Model (Used by GunPickup)", ScriptParamType.VarString),
        new TaskParameter("Available FireModes", ScriptParamType.Int32),
        new TaskParameter("Firemode Rounds In Succession", ScriptParamType.Int32),
        new TaskParameter("Firemode Rounds In Succession1", ScriptParamType.Int32),
        new TaskParameter("Firemode Rounds In Succession2", ScriptParamType.Int32),
        new TaskParameter("Firemode Name", ScriptParamType.VarString),
        new TaskParameter("Firemode Name1", ScriptParamType.VarString),
        new TaskParameter("Firemode Name2", ScriptParamType.VarString),
        new TaskParameter("Firemode Firesound Stop Time", ScriptParamType.Real32),
        new TaskParameter("Firemode Firesound Stop Time1", ScriptParamType.Real32),
        new TaskParameter("Firemode Firesound Stop Time2", ScriptParamType.Real32),
        new TaskParameter("Standing Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Running Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Walking Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Crouching Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Crouch Walking Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Lying Flat Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Crawling Precision (Degrees)", ScriptParamType.Real32),
        new TaskParameter("Jumping Precision Modifier", ScriptParamType.Real32),
        new TaskParameter("Turning Precision Modifier", ScriptParamType.Real32),
        new TaskParameter("Movement Speed Modifier", ScriptParamType.Real32),
        new TaskParameter("(De)Activate Time", ScriptParamType.Real32),
        new TaskParameter("1st Person Stand Anim", ScriptParamType.VarString),
        new TaskParameter("1st Person Move Anim", ScriptParamType.VarString),
        new TaskParameter("1st Person Activate Anim", ScriptParamType.VarString),
        new TaskParameter("1st Person DeActivate Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person Stand Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person Walk Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person Run Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person Crouch Stand Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person Crouch Walk Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person Activate Anim", ScriptParamType.VarString),
        new TaskParameter("3rd Person DeActivate Anim", ScriptParamType.VarString),
        new TaskParameter("Activate Sound", ScriptParamType.VarString),
        new TaskParameter("DeActivate Sound", ScriptParamType.VarString),
        new TaskParameter("TracerTexture", ScriptParamType.String256),
        new TaskParameter("TracerVelocity(m/s)", ScriptParamType.Real32),
        new TaskParameter("Primary Fire TaskType", ScriptParamType.EnumInt32),
        new TaskParameter("Primary Force Reload", ScriptParamType.Bool8),
        new TaskParameter("Primary Reload rounds individiually", ScriptParamType.Bool8),
        new TaskParameter("Secondary Fire TaskType", ScriptParamType.EnumInt32),
        new TaskParameter("Secondary Force Reload", ScriptParamType.Bool8),
        new TaskParameter("Secondary Reload rounds individiually", ScriptParamType.Bool8),
        new TaskParameter("Selectable When Empty", ScriptParamType.Bool8),
        new TaskParameter("Pickup sprite", ScriptParamType.VarString),
        new TaskParameter("Laser Dot", ScriptParamType.Bool8),
        new TaskParameter("Laser Dot Always On", ScriptParamType.Bool8),
        new TaskParameter("Netshop price", ScriptParamType.Int32),
        new TaskParameter("Bad Guys can buy", ScriptParamType.Bool8),
        new TaskParameter("Good Guys can buy", ScriptParamType.Bool8),
        new TaskParameter("Netshop category", ScriptParamType.Int32),
        new TaskParameter("Netshop slot position", ScriptParamType.Int32),
        new TaskParameter("Smoke Particle Size", ScriptParamType.Real32),
        new TaskParameter("Can weapon be dropped in 1P game", ScriptParamType.Bool8),
    };
}
