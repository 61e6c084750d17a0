/*
 * Declares, for each task type name, the field names that type carries, and turns that table into
 * the Fields lookup once. Each entry gives the type name, then either the name of another entry or
 * null, then the field names and a number, all passed unchanged to DeclaredTaskFields.Build. The
 * Smoke entry supplies vGenerateFactor, which Igi1SmokePlumes.Build binds to each plume's
 * GenerateFactor.
 */
using System.Collections.Frozen;
using FentaTec.Game.World;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// A new task type is declared by adding an entry to Table; Fields picks it up when it is built,
/// and nothing else in the class needs to change.
/// </summary>
public static class Igi1TaskFields
{
    /// <summary>
    /// Every second name is ExplodeObject, Terminal or GenericTBA, each of which is itself an entry
    /// listed before the entries that name it. No type name appears twice among the 44 entries, and
    /// PlaceExplosiveTBA is the only entry with an empty field list.
    /// </summary>
    private static readonly TaskFieldDeclaration[] Table =
    [
        new("ExplodeObject", null,
            new[] { "isExploded" }, 0x481F90),
        new("Generator", "ExplodeObject",
            new[] { "isOn", "nBackupTimer", }, 0x43B6E0),
        new("Radio", "ExplodeObject",
            new[] { "isOn" }, 0x43B1C0),
        new("Terminal", "ExplodeObject",
            new[]
            {
                "isOn", "isInUse", "isLastInUse",
                "isHacked", "isHackedThisTick",
            }, 0x443A60),
        new("AlarmControl", "Terminal",
            new[]
            {
                "isTrigger", "isAlarm", "nTriggerLastTick",
            }, 0x440A40),
        new("SCameraControl", "Terminal",
            new[] { "isDetection" }, 0x440EA0),
        new("Car", null, new[] { "isExploded" }, 0x42FCE0),
    new("SCamera", null, new[]
        {
            "isExploded", "isDetection", "isLastDetection",
            "nDetectionTime",
        }, 0x442890),
    new("AlarmLight", null, new[]
    {
        "isOn", "isDestroyed",
    }, 0x43A710),
    new("Switch", null, new[]
    {
        "isOn", "isDestroyed", "isLastDestroyed",
        "isPressed", "isLastPressed", "isLastOn",
    }, 0x445860),
    new("Siren", null, new[]
    {
        "isOn", "isLastOn",
    }, 0x449660),
    new("GenericTBA", "ExplodeObject", new[]
    {
        "isOn", "isInUse", "isLastInUse",
        "isFinished", "isFinishedThisTick",
    }, 0x4482D0),
    new("PlaceExplosiveTBA", "GenericTBA",
        Array.Empty<string>(), 0x4388B0),
    new("Wire", null, new[] { "isInUse", "isLastInUse" }, 0x43F700),
    new("Cabinet", null, new[]
    {
        "isInUse", "isLastInUse", "isSearched",
    }, 0x4449C0),
    new("Door", null, new[]
    {
        "isLocked", "isOpen", "isClosed", "isLastClosed",
        "isLastOpen", "isPicked", "nDoorOpenTicks",
    }, 0x447A90),
    new("Elevator", null, new[]
    {
        "vFloor", "vLastFloor", "nInactive", "nWantedFloor",
        "isMoving", "isStart", "isStop",
    }, 0x43DF20),
    new("GuardGenerator", null, new[]
    {
        "isOn", "isSpawned", "nSpawns",
    }, 0x488430),
    new("EditVariable", null, new[]
    {
        "nValue",
    }, 0x488AD0),
    new("ConditionalContainer", null, new[]
    {
        "isRun",
    }, 0x487920),
    new("ConditionalSound", null, new[]
    {
        "isRun", "isLastRun", "isPlaying", "nPlayTick",
    }, 0x4253C0),
    new("AnimTask", null, new[] { "isRun", "nTick" }, 0x4F3BA0),
    new("CutScene", null, new[]
    {
        "isRun", "isFinished", "nTick",
    }, 0x4F4FB0),
    new("LevelTimer", null, new[]
    {
        "isRun", "nTick",
    }, 0x51BCC0),
    new("LevelFlow", null, new[]
    {
        "isComplete", "isFailed", "nTick", "eDifficulty",
    }, 0x488F90),
    new("StatusMessage", null, new[]
    {
        "isSendt", "nTickSendt", "isFinishedDisplay",
        "nFinishedDisplay", "nTicksSinceFinishedDisplay",
    }, 0x485770),
    new("AreaActivate", null, new[]
    {
        "nActive",
    }, 0x504530),
    new("Smoke", null, new[]
    {
        "vGenerateFactor",
    }, 0x437CA0),
    new("HumanAI", null, new[]
    {
        "isDetection",
    }, 0x450770),
    new("Human", null, new[]
    {
        "isDead", "eTeam",
    }, 0x460850),
    new("GenericPickup", null, new[]
    {
        "isPickedUp",
    }, 0x46C570),
    new("GunPickup", null, new[]
    {
        "isPickedUp",
    }, 0x46D170),
    new("AmmoPickup", null, new[]
    {
        "isPickedUp",
    }, 0x46D8D0),
    new("MoveRigidObj", null, new[]
    {
        "vValue",
    }, 0x51F980),
    new("NoiseQTask", null, new[]
    {
        "vValue",
    }, 0x5202F0),
    new("SmoothQTask", null, new[]
    {
        "vRealValue", "vIdealValue",
    }, 0x51F1F0),
    new("SlideBar", null, new[]
    {
        "nValue", "vValue",
    }, 0x4200C0),
    new("ScrollListBox", null, new[]
    {
        "nActiveID",
    }, 0x41C5A0),
    new("ListBox", null, new[]
    {
        "nActiveID",
    }, 0x41F1E0),
    new("InputBox", null, new[]
    {
        "zData",
    }, 0x41DB30),
    new("ToggleBox", null, new[]
    {
        "isOn",
    }, 0x41E5A0),
    new("ModelViewBox", null, new[]
    {
        "isOn",
    }, 0x422FC0),
    new("MenuScreen", null, new[]
    {
        "nUserData",
    }, 0x422190),
    new("ControlsMenu", null, new[]
    {
        "isReset", "nOffset",
    }, 0x423CB0),
    ];

    /// <summary>
    /// Static initializers run in textual order, so Table must stay declared above this property;
    /// if it were moved below, Build would receive null. The dictionary is built once during type
    /// initialization and then shared by every reader.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<NativeParameter>> Fields { get; } =
        DeclaredTaskFields.Build(Table);
}
