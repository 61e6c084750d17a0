using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// The engine-level netgame natives the menu shells reach for: <c>NetManager_SetMode</c> and the rest of
/// the <c>NETMANAGER_MODE</c> vocabulary, plus inert lobby, shop and slot-selector natives.
/// </summary>
public static class Igi2MultiplayerNatives
{
    /// <summary>The mode constants the set-up scripts pass.</summary>
    public static IReadOnlyList<(string Name, int Value)> Modes { get; } = new (string, int)[]
    {
        ("NETMANAGER_MODE_SELECTTEAM", 0),
        ("NETMANAGER_MODE_SELECTSKIN", 1),
        ("NETMANAGER_MODE_SPECTATE", 2),
        ("NETMANAGER_MODE_SHOP", 3),
        ("NETMANAGER_MODE_SPAWN", 5),
        ("NETMANAGER_MODE_PLAY", 7),
        ("NETMANAGER_MODE_DEAD", 8),
    };

    private static QvmValue Zero(System.Action action)
    {
        action();
        return QvmValue.Zero;
    }

    /// <summary>Binds the natives; the player identity the lobby sets up is carried here so a menu reads
    /// back what it last wrote.</summary>
    public static void Register(NativeRegistry natives, Igi2ScriptFunctions functions, Igi2InGameMenu menu)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(menu);

        // Mode names are registered as constants before any native so set-up scripts can pass them
        // to NetManager_SetMode.
        foreach ((string name, int value) in Modes)
        {
            natives.RegisterConstant(name, value);
        }

        // These locals are captured by the closures below, so they live as long as the registered
        // natives and are shared by every call into them.
        int mode = 0;
        int team = -1;
        string playerName = string.Empty;

        void Column(string name, Igi2ScriptFunction function, int arguments = 0)
            => Igi2ScriptCall.Register(natives, functions, name, function, arguments);

        // --- The identity the set-up lobby edits --------------------------------------------------
        Column("NetManager_SetMode", c => Zero(() => mode = c.GetInt32(0)), 1);
        // The name is pushed into the menu's input box rather than returned; before any SetName
        // this is the empty string.
        Column("NetManager_GetName", _ => Zero(() => menu.SetInputText(playerName)), 0);
        Column("NetManager_SetName", c => Zero(() => playerName = c.GetString(0)), 1);
        Column("NetManager_GetTeam", _ => QvmValue.FromInt32(team), 0);
        Column("NetManager_SetTeam", c => Zero(() => team = c.GetInt32(0)), 1);
        // Reads and writes of this variable hit the same team field that NetManager_GetTeam
        // returns, so both stay in step.
        natives.RegisterVariable("NetManager_eTeam", new QvmIntegerVariable(() => team, value => team = value));

        // The current objective always reads as zero; writes are ignored.
        natives.RegisterVariable("NetMission_eCurrentObjective", new QvmIntegerVariable(() => 0, _ => { }));

        // --- Inert ----------------------------------------------------------------------------------
        // Portrait, shop and slot-selector natives are accepted and do nothing.
        foreach (string name in new[]
        {
            "NetManager_CollectBodyPics", "NetManager_CollectFacePics", "NetManager_SetFace",
            "NetManager_SetModel", "Netshop_Activate", "Netshop_SetInventoryText",
            "RadioCom_Activate", "SlotSelector_Deactivate", "SlotSelector_ItemClicked",
            "SlotSelector_SetActiveCategory", "SlotSelector_SetSlotCategoryName", "SlotSelector_SetSlotText",
        })
        {
            // Void-style inert natives return the zero value.
            Column(name, _ => QvmValue.Zero);
        }

        foreach (string name in new[]
        {
            "NetManager_GetActiveBody", "NetManager_GetActiveFace", "NetManager_IsModelSelect",
            "SlotSelector_isCategoryEmpty", "SlotSelector_isCategorySelected", "SlotSelector_isSlotEnabled",
            "SlotSelector_isSlotVisible", "SlotSelector_isThisCategorySelected",
        })
        {
            // Query-style inert natives answer integer 0, which scripts read as false or the first
            // entry.
            Column(name, _ => QvmValue.FromInt32(0));
        }
    }
}
