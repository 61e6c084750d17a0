using System;
using System.Collections.Generic;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The IGI-2 native-function family that builds a soldier's weapon loadout.
/// </summary>
/// <remarks>
/// <para>
/// The Human section's <c>Weapons</c> scripts call three natives:
/// </para>
/// <list type="bullet">
/// <item><c>Human_AddWeapon("TYPE_M1")</c> &#8212; enables the weapon type on the
/// inventory;</item>
/// <item><c>Human_AddAmmo("AMMO_9X19", rounds)</c> &#8212; tops up the pool of that ammo
/// type;</item>
/// <item><c>Human_AddAmmoForWeapon("TYPE_M16", magazines, spare)</c> &#8212; tops up the
/// ammo type of one of the weapon's fire types.</item>
/// </list>
/// <para>
/// The effect of each lands on an <see cref="Igi2Inventory"/>.
/// </para>
/// </remarks>
public sealed class Igi2HumanWeapons
{
    /// <summary>The native behind <c>Human_AddWeapon("TYPE_M1")</c>.</summary>
    public const string AddWeaponNative = "Human_AddWeapon";

    /// <summary>The native behind <c>Human_AddAmmo("AMMO_9X19", rounds)</c>.</summary>
    public const string AddAmmoNative = "Human_AddAmmo";

    /// <summary>The native behind <c>Human_AddAmmoForWeapon("TYPE_M16", magazines, spare)</c>.</summary>
    public const string AddAmmoForWeaponNative = "Human_AddAmmoForWeapon";

    private readonly NativeRegistry _natives;
    private readonly Igi2ScriptFunctions _functions;
    private readonly Igi2WeaponTables _tables;

    /// <summary>Creates the weapon natives over an existing table set.</summary>
    /// <param name="natives">The registry the weapon natives join (and where the fire-mode
    /// task types are found).</param>
    /// <param name="functions">The shared script-function registry.</param>
    /// <param name="tables">The loaded weapon tables.</param>
    public Igi2HumanWeapons(NativeRegistry natives, Igi2ScriptFunctions functions, Igi2WeaponTables tables)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        ArgumentNullException.ThrowIfNull(tables);

        _natives = natives;
        _functions = functions;
        _tables = tables;
        // Each constant resolves once, here, from the registry as it stands; a TASKTYPE_* constant
        // added to the registry after construction is not seen, and a missing one becomes 512.
        FireTaskTypes = new Igi2FireTaskTypes(
            TaskTypeConstant(natives, "TASKTYPE_GUN"),
            TaskTypeConstant(natives, "TASKTYPE_ZOOM"),
            TaskTypeConstant(natives, "TASKTYPE_MISSILE"),
            TaskTypeConstant(natives, "TASKTYPE_GUNSHOT"),
            TaskTypeConstant(natives, "TASKTYPE_GRENADE"),
            TaskTypeConstant(natives, "TASKTYPE_IMPACTGRENADE"));

        // The last argument is the argument count each native is registered with: one token, a
        // token and a round count, and a token with magazines and an optional spare flag.
        functions.Register(natives, AddWeaponNative, AddWeapon, 1);
        functions.Register(natives, AddAmmoNative, AddAmmo, 2);
        functions.Register(natives, AddAmmoForWeaponNative, AddAmmoForWeapon, 3);
    }

    /// <summary>The native ids of the combat-script task families, the masks an exclude-bit
    /// test separates them by.</summary>
    public Igi2FireTaskTypes FireTaskTypes { get; }

    /// <summary>The loaded weapon tables, so callers outside the combat pipeline resolve
    /// "TYPE" tokens without holding them.</summary>
    public Igi2WeaponTables Tables => _tables;

    /// <summary>Creates an empty inventory engaged with the native ammo limits.</summary>
    /// <param name="ammoLimits">The limits <c>AccessAmmo</c> registered from the model
    /// script.</param>
    public Igi2Inventory CreateInventory(IEnumerable<Igi2AmmoLimit> ammoLimits)
    {
        // The limits go on before any script runs, so every top-up the script makes is already
        // clamped.
        Igi2Inventory inventory = new Igi2Inventory(_tables);
        inventory.ApplyAmmoLimits(ammoLimits);

        return inventory;
    }

    /// <summary>
    /// Runs a model's <c>Weapons</c> script against <paramref name="inventory"/>, so
    /// <c>Human_AddWeapon</c> and <c>Human_AddAmmoForWeapon</c> load it.
    /// </summary>
    /// <param name="inventory">The inventory the natives act on.</param>
    /// <param name="script">The script text; an empty script is a no-op.</param>
    /// <remarks>
    /// The inventory is the context of the three weapon natives only while the script
    /// runs.
    /// </remarks>
    public void RunWeaponScript(Igi2Inventory inventory, string script)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        if (string.IsNullOrEmpty(script))
            return;

        // Every native gets the inventory as its context before the script runs, since the script
        // may call any of them in any order.
        foreach (string name in Natives)
            _natives.SetSymbolContext(name, inventory);

        try
        {
            // Evaluation may throw; the finally still detaches the inventory, so a failed script
            // leaves no native bound to it.
            Igi2LineScript.Evaluate(script, _natives, _functions);
        }
        finally
        {
            // Clear, so the inventory is not reachable through a symbol once the script is done.
            foreach (string name in Natives)
                _natives.SetSymbolContext(name, null);
        }
    }

    /// <summary>
    /// Looks up a weapon-task type constant the combat script masks tasks by; when the
    /// registry does not define it, the constant is the no-bits sentinel 512, so no task
    /// is misclassified.
    /// </summary>
    private static int TaskTypeConstant(NativeRegistry natives, string name)
        => natives.TryResolve(name, out QvmSymbol symbol) ? symbol.Read().ToInt32() : 512;

    private static QvmValue AddWeapon(Igi2ScriptCall call)
    {
        // Outside RunWeaponScript the context is null, so the call is ignored but still answers 1;
        // an empty token is ignored the same way.
        if (call.Context is Igi2Inventory inventory)
        {
            string name = call.GetText(0);

            if (name.Length > 0)
                inventory.EnableWeaponType(name, true);
        }

        // The native answers 1.
        return QvmValue.FromInt32(1);
    }

    private static QvmValue AddAmmo(Igi2ScriptCall call)
    {
        // Without an inventory the native still answers 2, as on success; only a call with other
        // than exactly two arguments answers zero.
        if (call.Context is not Igi2Inventory inventory)
            return QvmValue.FromInt32(2);

        if (call.Count != 2)
            return QvmValue.Zero;

        // The top-up, within the limit the model's AccessAmmo registered.
        inventory.AddAmmo(call.GetText(0), call.GetInt32(1));

        return QvmValue.FromInt32(2);
    }

    private QvmValue AddAmmoForWeapon(Igi2ScriptCall call)
    {
        if (call.Count >= 2 && call.Context is Igi2Inventory inventory)
        {
            string name = call.GetText(0);
            int magazines = call.GetInt32(1);
            // Any positive third argument selects fire type 1 and zero, a negative or no third
            // argument selects fire type 0, so the flag is never used as a count.
            int spare = call.Count > 2 && call.GetInt32(2) > 0 ? 1 : 0;

            // The weapon's fire type (the second when the script asked for spares) names the
            // ammo type the rounds go to. The inventory does the resolving and the top-up.
            var full = Igi2LineScript.Evaluate(name, _natives, _functions);

            // An unknown weapon or a fire type with no ammo type adds nothing; the native answers
            // zero in every case.
            if (_tables.Weapon(full) is { } weaponType)
            {
                Igi2AmmoTypeTask? ammoType = weaponType.AmmoInfo(spare, _tables).AmmoType;

                if (ammoType is not null)
                    inventory.AddAmmo(ammoType.AmmoId, magazines);
            }
        }

        return QvmValue.Zero;
    }

    private static readonly string[] Natives = { AddWeaponNative, AddAmmoNative, AddAmmoForWeaponNative };
}
